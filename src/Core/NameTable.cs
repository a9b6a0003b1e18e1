/*
 * Loads a JSON table of weapon entries into an array of ActiveName records and a dictionary keyed
 * by their AssetGuid, then answers text lookups. TryGet gives the table's name for a name key, the
 * configured description for a description key, and false otherwise. Init must run first: it
 * replaces all state under Sync and empties the description map. OnRegistryAvailable later fills
 * that map once by asking DescriptionResolver for each entry's key. OnLocalizationLoaded records
 * the client language, which ResolvedLanguage falls back to, and asks EclipseBridge to apply the
 * names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Logging;
using Stunlock.Core;
using BranoRex.Eclipse;

namespace BranoRex.Core
{
    /// <summary>
    /// Таблица имён оружия: читает файл таблицы, отвечает на лукапы имён и описаний по ключу,
    /// определяет язык и передаёт имена в Eclipse.
    /// </summary>
    internal static class NameTable
    {
        private const string LogPrefix = "[BranoRex]";

        /// <summary>
        /// Lets a hand-edited table mix property casing ("guid" or "Guid") and use // comments and
        /// trailing commas.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>
        /// Guards _active, both dictionaries, _clientLanguage and ReportedErrors; every reader and
        /// writer of them takes this lock.
        /// </summary>
        private static readonly object Sync = new();
        /// <summary>
        /// Name key to entry, rebuilt by Init; if two entries share a key, the later one overwrites
        /// the earlier.
        /// </summary>
        private static readonly Dictionary<GuidKey, ActiveName> Names = new();
        /// <summary>
        /// Description key to entry; empty after Init until OnRegistryAvailable has completed a
        /// pass.
        /// </summary>
        private static readonly Dictionary<GuidKey, ActiveName> Descriptions = new();
        private static readonly HashSet<string> ReportedErrors = new();

        private static ActiveName[] _active = Array.Empty<ActiveName>();
        private static string _clientLanguage;              // code of the language the game last loaded
        /// <summary>
        /// Read without the lock as a fast path in OnRegistryAvailable; volatile makes another
        /// thread's write visible there, and the flag is checked again under Sync.
        /// </summary>
        private static volatile bool _descriptionsResolved;

        internal static string Path { get; private set; }

        internal static int Count
        {
            get { lock (Sync) return _active.Length; }
        }

        /// <summary>ru or en from the Language setting, else the client's language (en until the game reports one).</summary>
        internal static string ResolvedLanguage
        {
            get
            {
                // A missing setting counts as auto, and the value is trimmed and lowercased, so "
                // RU " selects ru.
                switch ((Plugin.Language?.Value ?? "auto").Trim().ToLowerInvariant())
                {
                    case "ru": return "ru";
                    case "en": return "en";
                    // Any other value, such as auto, uses the client language, which may be a
                    // lowercased name other than ru or en passed through by OnLocalizationLoaded.
                    default: lock (Sync) return _clientLanguage ?? "en";
                }
            }
        }

        internal static bool IsRussian => ResolvedLanguage == "ru";

        /// <summary>Reads &lt;configPath&gt;/&lt;PluginGuid&gt;.json; a file that isn't valid JSON throws.</summary>
        internal static void Init(string configPath, ManualLogSource log)
        {
            var path = System.IO.Path.Combine(configPath, Plugin.PluginGuid + ".json");
            var active = new List<ActiveName>();
            if (!File.Exists(path))
            {
                log?.LogWarning($"{LogPrefix} name table not found: '{path}' - no names are replaced");
            }
            else
            {
                // Deserialize throws on invalid JSON before the locked block below runs, so the
                // previously loaded table stays in place.
                var file = JsonSerializer.Deserialize<NameFile>(File.ReadAllText(path), JsonOptions);
                foreach (var entry in file?.Weapons ?? new List<NameEntry>())
                {
                    if (!entry.Enabled) continue;
                    // An entry whose key is not a guid can never match a lookup, so it is dropped
                    // with a warning.
                    if (!System.Guid.TryParse(entry.Key, out var guid))
                    {
                        log?.LogWarning($"{LogPrefix} entry {entry.Guid} skipped: key '{entry.Key}' is not a guid");
                        continue;
                    }
                    // At least one of the two texts must be present for an entry to be kept.
                    if (string.IsNullOrEmpty(entry.Ru) && string.IsNullOrEmpty(entry.En))
                    {
                        log?.LogWarning($"{LogPrefix} entry {entry.Guid} skipped: no Ru or En text");
                        continue;
                    }
                    // The four Int32 fields are read in Guid.ToByteArray byte order, the same
                    // layout the tests get with MemoryMarshal.Read, so lookups built that way hit
                    // this key.
                    var bytes = guid.ToByteArray();
                    active.Add(new ActiveName
                    {
                        PrefabGuid = entry.Guid,
                        KeyString  = entry.Key,
                        Key        = new AssetGuid
                        {
                            _a = BitConverter.ToInt32(bytes, 0), _b = BitConverter.ToInt32(bytes, 4),
                            _c = BitConverter.ToInt32(bytes, 8), _d = BitConverter.ToInt32(bytes, 12),
                        },
                        Ru = entry.Ru,
                        En = entry.En,
                    });
                    if (Plugin.Debug?.Value ?? false)
                        log?.LogDebug($"{LogPrefix} name: guid={entry.Guid} key={entry.Key}");
                }
            }

            // The new table is published in one locked step, so a concurrent lookup sees either
            // the old table or the new one. Resetting _descriptionsResolved lets the next registry
            // hit resolve descriptions for the new entries.
            lock (Sync)
            {
                Path = path;
                _active = active.ToArray();
                Names.Clear();
                foreach (var item in _active) Names[new GuidKey(item.Key)] = item;
                Descriptions.Clear();
                _descriptionsResolved = false;
            }
        }

        /// <summary>The table's name or description for a key; false leaves the game's own text.</summary>
        internal static bool TryGet(AssetGuid guid, out string text)
        {
            text = null;
            var key = new GuidKey(guid);
            lock (Sync)
            {
                // Names are checked before descriptions. Missing settings count as enabled.
                if ((Plugin.Enabled?.Value ?? true) && Names.TryGetValue(key, out var name))
                {
                    text = name.For(IsRussian);
                    if (Plugin.ColorizeNames?.Value ?? true)
                    {
                        var color = Plugin.NameColor?.Value ?? "#FF0000";
                        // A colour without a leading # gets one: 00FF00 gives
                        // <color=#00FF00>Sword</color>.
                        text = $"<color={(color.StartsWith('#') ? color : "#" + color)}>{text}</color>";
                    }
                    return true;
                }
                if ((Plugin.DescriptionEnabled?.Value ?? true) && Descriptions.ContainsKey(key))
                {
                    var english = Plugin.DescriptionEn?.Value;
                    // English text is used only when the resolved language is en and DescriptionEn
                    // is non-empty; otherwise Description, or an empty string if that is unset.
                    text = ResolvedLanguage == "en" && !string.IsNullOrEmpty(english)
                        ? english
                        : Plugin.Description?.Value ?? string.Empty;
                    // Config values carry line breaks as the two characters backslash and n; they
                    // become real newlines here.
                    text = text.Replace("\\n", "\n");
                    return true;
                }
                return false;
            }
        }

        /// <summary>A language from LoadLanguage becomes the client's language; null keeps the last one.</summary>
        internal static void OnLocalizationLoaded(string language)
        {
            if (language != null)
            {
                // Ukrainian and Belarusian map to ru. Any other name is kept in its trimmed
                // lowercase form, which ResolvedLanguage then returns unchanged.
                var code = language.Trim().ToLowerInvariant() switch
                {
                    "russian" or "ru" or "ukrainian" or "uk" or "belarusian" or "be" => "ru",
                    "english" or "en" => "en",
                    var other => other,
                };
                lock (Sync) _clientLanguage = code;
            }
            if (Plugin.Debug?.Value ?? false)
                Plugin.Instance?.Log?.LogDebug($"{LogPrefix} localization loaded, language={ResolvedLanguage}");
            // Runs even when language is null, so names are reapplied to Eclipse after every
            // localization load.
            EclipseBridge.RequestApply();
        }

        /// <summary>
        /// Runs on every hit of the registry getter: one pass resolves the description keys once
        /// the registry is usable, later calls return at once.
        /// </summary>
        internal static void OnRegistryAvailable()
        {
            // Returns without locking if the pass already ran, descriptions are off or the
            // resolver is not ready yet; the flag stays false in the latter cases, so a later call
            // still resolves.
            if (_descriptionsResolved || !(Plugin.DescriptionEnabled?.Value ?? true) || !DescriptionResolver.Ready)
                return;
            lock (Sync)
            {
                // Another thread may have finished the pass between the unlocked check and taking
                // the lock.
                if (_descriptionsResolved) return;
                int resolved = 0;
                foreach (var item in _active)
                {
                    // ActiveName is a class, because its members are assigned through the foreach
                    // variable. These writes are therefore also seen through arrays returned
                    // earlier by Snapshot.
                    item.HasDescription = DescriptionResolver.TryResolve(item.PrefabGuid, out var key);
                    if (!item.HasDescription) continue;
                    item.DescriptionKey = key;
                    Descriptions[new GuidKey(key)] = item;
                    resolved++;
                    if (Plugin.Debug?.Value ?? false)
                        Plugin.Instance?.Log?.LogDebug($"{LogPrefix} description: guid={item.PrefabGuid} " +
                                                       $"key={key._a:x8}-{key._b:x8}-{key._c:x8}-{key._d:x8}");
                }
                _descriptionsResolved = true;
                Plugin.Instance?.Log?.LogInfo($"{LogPrefix} {resolved} of {_active.Length} description(s) resolved");
            }
        }

        internal static ActiveName[] Snapshot()
        {
            // Only the array is copied, so callers can iterate while Init swaps in a new one; the
            // entries are shared.
            lock (Sync) return (ActiveName[])_active.Clone();
        }

        /// <summary>Logs each distinct error message once; never throws.</summary>
        internal static void ReportPatchError(Exception ex)
        {
            try
            {
                lock (Sync)
                {
                    // Errors are deduplicated by message text, so a null exception and an empty
                    // message count as the same error. The log call runs outside the lock.
                    if (!ReportedErrors.Add(ex?.Message ?? string.Empty)) return;
                }
                Plugin.Instance?.Log?.LogError($"{LogPrefix} patch error: {ex}");
            }
            catch
            {
                // A failed report must not reach the game's caller.
            }
        }
    }
}
