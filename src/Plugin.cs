/*
 * BepInEx plugin entry point: Load binds every config entry, initialises NameTable from the config
 * folder, applies the Harmony patches one type at a time and then calls
 * EclipseBridge.RequestApply. Instance and the static ConfigEntry fields are the state that other
 * classes read. Failures are contained at two levels: PatchOne logs and skips a patch type that
 * fails to apply, and Load logs any other exception instead of throwing it to the loader.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using BranoRex.Core;
using BranoRex.Eclipse;

namespace BranoRex
{
    /// <summary>
    /// BepInProcess limits loading to the named game executable.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("VRising.exe")]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// PluginGuid also serves as the Harmony instance id in ApplyPatches.
        /// </summary>
        public const string PluginGuid = "bloodlust.weaponnames";
        public const string PluginVersion = "1.1.0";
        public const string PluginName = "BranoRex";

        /// <summary>
        /// Other classes log through Plugin.Instance?.Log, so they tolerate a null Instance or a
        /// null Log.
        /// </summary>
        internal static Plugin      Instance;
        internal static ConfigEntry<bool>   Enabled;
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<bool>   ColorizeNames;
        internal static ConfigEntry<string> NameColor;
        internal static ConfigEntry<bool>   Debug;
        internal static ConfigEntry<bool>   EclipseIntegration;
        internal static ConfigEntry<bool>   DescriptionEnabled;
        internal static ConfigEntry<string> Description;
        internal static ConfigEntry<string> DescriptionEn;

        public override void Load()
        {
            // Instance is set before the try block, so it is assigned even if a later step throws.
            Instance = this;
            try
            {
                // With SaveOnConfigSet on, setting any bound entry writes the config file right
                // away.
                Config.SaveOnConfigSet = true;
                Enabled             = Config.Bind("01 General", "Enabled", true,
                    "Подменять ванильные названия оружия в интерфейсе игры (тултип, инвентарь, крафт).");
                Language            = Config.Bind("01 General", "Language", "auto",
                    "auto | ru | en. auto — язык клиента игры; uk/be тоже получают ru.");
                ColorizeNames       = Config.Bind("01 General", "ColorizeNames", true,
                    "Красить названия оружия из таблицы (rich-text тег <color>).");
                NameColor           = Config.Bind("01 General", "NameColor", "#FF0000",
                    "Цвет названий в формате #RRGGBB (или RRGGBB). Красный по умолчанию.");
                Debug               = Config.Bind("02 Diagnostics", "Debug", false,
                    "Подробный лог (какие ключи найдены и применены).");
                EclipseIntegration  = Config.Bind("03 Integration", "EclipseIntegration", true,
                    "Дописывать имена в сервис локализации Eclipse, если мод Eclipse загружен (мягкая интеграция).");
                DescriptionEnabled  = Config.Bind("04 Description", "DescriptionEnabled", true,
                    "Подменять описание оружия из таблицы (блок «атрибуты» в тултипе).");
                // In the help text, "\\n" in source becomes a literal backslash-n, the form users
                // type for a line break.
                Description         = Config.Bind("04 Description", "Description",
                    "Все подробности об оружии в нашем дискорде - https://community.example/invite",
                    "Текст описания (RU и все остальные языки). Переносы строк можно писать как \\n.");
                DescriptionEn       = Config.Bind("04 Description", "DescriptionEn", "",
                    "Текст описания для английского клиента. Пусто — используется Description.");

                // NameTable is initialised before patches are applied, because the Get postfixes
                // call NameTable.TryGet as soon as they are installed.
                NameTable.Init(Paths.ConfigPath, Log);
                ApplyPatches();
                Log.LogInfo($"[BranoRex] v{PluginVersion} loaded: {NameTable.Count} name(s), " +
                            $"table='{NameTable.Path}'");

                // Мягкая интеграция с Eclipse, если он уже загружен
                EclipseBridge.RequestApply();
            }
            catch (Exception ex)
            {
                // ex.ToString() logs the full exception, stack trace included, and Load then
                // returns normally so the loader continues.
                Log.LogError($"[BranoRex] load failed: {ex}");
            }
        }

        /// <summary>
        /// Точечные патчи: каждый патч — отдельный PatchAll(type), сбой одного не мешает остальным.
        /// </summary>
        private void ApplyPatches()
        {
            // A single Harmony instance owns all the patches under the PluginGuid id.
            var harmony = new Harmony(PluginGuid);

            // Each patch class gets its own PatchAll call, so a target that cannot be found fails
            // only its own patch. The name string is a label for the log and nothing else.
            PatchOne(harmony, typeof(Patches.GetByLocalizationKeyPatch), "Localization.Get(LocalizationKey,bool)");
            PatchOne(harmony, typeof(Patches.GetByAssetGuidPatch),       "Localization.Get(AssetGuid,bool)");
            PatchOne(harmony, typeof(Patches.LoadLanguagePatch),         "Localization.LoadLanguage(string)");
            PatchOne(harmony, typeof(Patches.LoadDefaultLanguagePatch),  "Localization.LoadDefaultLanguage()");
            PatchOne(harmony, typeof(Patches.LoadLanguagesPatch),        "Localization.LoadLanguages(List<string>)");
            PatchOne(harmony, typeof(Patches.InitializePatch),           "Localization.Initialize(LocalizationSettings)");
            // Both the registry getter and OnCreate feed DescriptionResolver, and their order does
            // not matter because Capture accepts only the first non-null registry.
            PatchOne(harmony, typeof(Patches.ManagedDataRegistryPatch),  "ManagedDataSystem_Base.ManagedDataRegistry (get)");
            PatchOne(harmony, typeof(Patches.ManagedDataSystemCreatePatch), "ManagedDataSystem_Base.OnCreate");
        }

        private void PatchOne(Harmony harmony, Type type, string name)
        {
            try
            {
                // PatchAll(type) applies only the HarmonyPatch attributes declared on that one
                // class.
                harmony.PatchAll(type);
                Log.LogInfo($"[BranoRex] patch ok: {name}");
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the stack trace, and the remaining patches
                // still run.
                Log.LogError($"[BranoRex] patch failed: {name}: {ex.Message}");
            }
        }
    }
}
