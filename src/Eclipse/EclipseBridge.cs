/*
 * Writes the weapon names from NameTable into the two static dictionaries of a LocalizationService
 * type found by reflection, so that service maps each entry's KeyString to the name for the
 * current language and the name back to the key. RequestApply is the entry point: it checks the
 * config switch, runs Apply, and turns any exception into a permanent disable. Apply finds the
 * type by assembly name, reads two static IDictionary fields and writes the entries under Sync.
 * _disabled, set by Disable or by a caught exception, stops every later call, while _initialised
 * and _reportedMissing only shape logging.
 */
using System;
using System.Reflection;
using Stunlock.Core;
using BranoRex.Core;

namespace BranoRex.Eclipse
{
    /// <summary>
    /// Мягкая интеграция с Eclipse: если сборка модификации загружена — дописать
    /// имена в её сервис локализации. Через reflection, без жёсткой зависимости;
    /// управляется параметром конфига EclipseIntegration. Любой сбой выключает интеграцию, патчи остаются.
    /// </summary>
    internal static class EclipseBridge
    {
        private const string LogPrefix = "[BranoRex]";

        private const string EclipseAssemblyName         = "Eclipse";
        private const string LocalizationServiceTypeName = "Eclipse.Services.LocalizationService";

        private static readonly object Sync = new();
        private static bool   _initialised;
        private static bool   _disabled;
        private static bool   _reportedMissing;
        private static string _lastSignature;

        /// <summary>
        /// Вызывается из Load(): если Eclipse загружен, имена дописываются в его словари.
        /// </summary>
        internal static void RequestApply()
        {
            try
            {
                // Nothing here clears _disabled, so once set the integration stays off for the
                // rest of the process.
                if (_disabled) return;
                // A null config entry counts as enabled, so only an explicit false skips the work.
                if (!(Plugin.EclipseIntegration?.Value ?? true)) return; // интеграция отключена в конфиге
                Apply();
            }
            catch (Exception ex)
            {
                _disabled = true;
                Plugin.Instance?.Log?.LogWarning($"{LogPrefix} Eclipse integration disabled after an error: {ex.Message}");
            }
        }

        private static void Apply()
        {
            var serviceType = FindLocalizationService();
            // A null result when the assembly is not loaded leaves the integration enabled, so a
            // later RequestApply can retry; a loaded assembly without the type has already
            // disabled it.
            if (serviceType is null) return;

            var active = NameTable.Snapshot();
            // An empty snapshot writes nothing and leaves _initialised unchanged.
            if (active.Length == 0) return;

            // Забираем существующие статические словари Eclipse и дописываем туда
            var keyToNameField = FindField(serviceType, "_guidStringsToLocalizedNames");
            var nameToKeyField = FindField(serviceType, "_localizedNamesToGuidStrings");
            // A missing field means the expected layout is gone, which disables the integration
            // for good.
            if (keyToNameField is null || nameToKeyField is null)
            {
                Disable("Eclipse.LocalizationService layout changed - custom names stay in the game UI only");
                return;
            }

            var keyToName = keyToNameField.GetValue(null) as System.Collections.IDictionary;
            var nameToKey = nameToKeyField.GetValue(null) as System.Collections.IDictionary;
            // Fields that exist but hold null or a non-IDictionary value return without disabling,
            // so a later call may still succeed.
            if (keyToName is null || nameToKey is null) return;

            var russian = NameTable.IsRussian;
            int written = 0;
            // Sync keeps concurrent Apply calls from interleaving their writes to the two
            // dictionaries.
            lock (Sync)
            {
                foreach (var item in active)
                {
                    if (string.IsNullOrEmpty(item.KeyString)) continue;
                    var text = item.For(russian);
                    if (string.IsNullOrEmpty(text)) continue;

                    // The forward map is overwritten, so the custom name replaces any text the
                    // service already held for this key.
                    keyToName[item.KeyString] = text;
                    // The reverse map keeps whatever is already there: if two entries both render
                    // "X", X keeps pointing at the first entry's KeyString. written still counts
                    // the second entry.
                    if (!nameToKey.Contains(text)) nameToKey[text] = item.KeyString; // первая запись побеждает
                    written++;
                }
            }

            // The summary is logged only when language, count or resolved language changes, so
            // repeated runs with the same result stay silent.
            var signature = $"{russian}|{written}|{NameTable.ResolvedLanguage}";
            if (signature != _lastSignature)
            {
                _lastSignature = signature;
                Plugin.Instance?.Log?.LogInfo($"{LogPrefix} Eclipse integration: {written} name(s) written into " +
                                              $"Eclipse.LocalizationService (language={NameTable.ResolvedLanguage})");
            }

            _initialised = true;
        }

        private static Type FindLocalizationService()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                try { name = asm.GetName().Name; }
                catch { continue; }
                // The assembly simple name must match exactly, case included.
                if (!string.Equals(name, EclipseAssemblyName, StringComparison.Ordinal)) continue;
                var type = asm.GetType(LocalizationServiceTypeName, throwOnError: false);
                if (type is not null) return type;

                // The first assembly with the matching name decides the outcome; if it lacks the
                // type, the integration is disabled without checking other assemblies.
                Disable("Eclipse is loaded but Eclipse.LocalizationService was not found - running standalone");
                return null;
            }

            // The "not loaded" message is considered once per process, and is printed only if an
            // earlier Apply succeeded or Debug is on.
            if (!_reportedMissing)
            {
                _reportedMissing = true;
                if (_initialised || (Plugin.Debug?.Value ?? false))
                {
                    Plugin.Instance?.Log?.LogDebug($"{LogPrefix} Eclipse is not loaded yet - standalone mode " +
                                                   "(vanilla UI names are still replaced)");
                }
            }
            return null;
        }

        private static FieldInfo FindField(Type type, string fieldName)
        {
            // Both dictionaries are static, so the lookup covers public and non-public static
            // fields only.
            return type.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        private static void Disable(string reason)
        {
            if (_disabled) return;
            _disabled = true;
            Plugin.Instance?.Log?.LogWarning($"{LogPrefix} {reason}");
        }
    }
}
