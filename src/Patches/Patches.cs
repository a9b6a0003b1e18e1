/*
 * Harmony postfixes that route the game's localization lookups through NameTable and pass the
 * managed data registry to DescriptionResolver. The two Localization.Get postfixes replace the
 * returned string whenever NameTable has text for the guid. The four load and initialize postfixes
 * tell NameTable that localization data was loaded, and only LoadLanguage passes a language. The
 * registry getter and OnCreate postfixes both call Capture and then OnRegistryAvailable. Every
 * postfix catches its own exceptions and hands them to NameTable.ReportPatchError instead of
 * rethrowing into the game's method.
 */
using System;
using HarmonyLib;
using Stunlock.Core;
using Stunlock.Localization;
using BranoRex.Core;

namespace BranoRex.Patches
{
    /// <summary>Горячий путь: LocalizationKey по ключу. Покрывает почти всё UI, в т.ч. тултипы.</summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.Get), typeof(LocalizationKey), typeof(bool))]
    internal static class GetByLocalizationKeyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(LocalizationKey key, ref string __result)
        {
            try
            {
                // key.Key is the AssetGuid inside the LocalizationKey, so both Get overloads use
                // the same NameTable lookup; when TryGet fails, the game's original __result is
                // left as it was.
                if (NameTable.TryGet(key.Key, out var text))
                    __result = text;
            }
            catch (Exception ex)
            {
                NameTable.ReportPatchError(ex);
            }
        }
    }

    /// <summary>Альтернативная перегрузка по AssetGuid.</summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.Get), typeof(AssetGuid), typeof(bool))]
    internal static class GetByAssetGuidPatch
    {
        [HarmonyPostfix]
        private static void Postfix(AssetGuid guid, ref string __result)
        {
            try
            {
                // Same replacement as the LocalizationKey overload, applied to callers that pass
                // the guid directly.
                if (NameTable.TryGet(guid, out var text))
                    __result = text;
            }
            catch (Exception ex)
            {
                NameTable.ReportPatchError(ex);
            }
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.LoadLanguage))]
    internal static class LoadLanguagePatch
    {
        [HarmonyPostfix]
        private static void Postfix(string language)
        {
            try { NameTable.OnLocalizationLoaded(language); }
            catch (Exception ex) { NameTable.ReportPatchError(ex); }
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.LoadDefaultLanguage))]
    internal static class LoadDefaultLanguagePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // This method has no language parameter, so null is passed and NameTable receives no
            // language name from this path.
            try { NameTable.OnLocalizationLoaded(null); }
            catch (Exception ex) { NameTable.ReportPatchError(ex); }
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.LoadLanguages))]
    internal static class LoadLanguagesPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { NameTable.OnLocalizationLoaded(null); }
            catch (Exception ex) { NameTable.ReportPatchError(ex); }
        }
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.Initialize))]
    internal static class InitializePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { NameTable.OnLocalizationLoaded(null); }
            catch (Exception ex) { NameTable.ReportPatchError(ex); }
        }
    }

    /// <summary>
    /// Зацепка для разрешения ключей описаний: при чтении свойства ManagedDataRegistry
    /// реестр передаётся в DescriptionResolver.
    /// </summary>
    [HarmonyPatch(typeof(ManagedDataSystem_Base), nameof(ManagedDataSystem_Base.ManagedDataRegistry), MethodType.Getter)]
    internal static class ManagedDataRegistryPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ManagedDataRegistry __result)
        {
            // Capture returns early on a null registry and after its first success or failure, so
            // running on every getter call repeats no reflection work.
            try { DescriptionResolver.Capture(__result); NameTable.OnRegistryAvailable(); }
            catch (Exception ex) { NameTable.ReportPatchError(ex); }
        }
    }

    /// <summary>
    /// Подстраховка: OnCreate любой системы, унаследованной от ManagedDataSystem_Base.
    /// </summary>
    [HarmonyPatch(typeof(ManagedDataSystem_Base), nameof(ManagedDataSystem_Base.OnCreate))]
    internal static class ManagedDataSystemCreatePatch
    {
        /// <summary>
        /// _done becomes true once DescriptionResolver is Ready or Failed, or after an exception.
        /// Until then each OnCreate tries again, for example while ManagedDataRegistry is still
        /// null and Capture ignores it.
        /// </summary>
        private static bool _done;

        [HarmonyPostfix]
        private static void Postfix(ManagedDataSystem_Base __instance)
        {
            if (_done) return;
            try
            {
                DescriptionResolver.Capture(__instance.ManagedDataRegistry);
                NameTable.OnRegistryAvailable();
                _done = DescriptionResolver.Ready || DescriptionResolver.Failed;
            }
            catch (Exception ex)
            {
                _done = true;
                NameTable.ReportPatchError(ex);
            }
        }
    }
}
