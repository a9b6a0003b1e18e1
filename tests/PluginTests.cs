/*
 * xUnit tests that write a settings file and a name table into a new temporary folder, run
 * Plugin.Load and then look keys up through Localization.Get. The static constructor gives every
 * key a "vanilla" text, so an unreplaced lookup is easy to recognise, and registers a description
 * for prefab 10. Each test calls Load again, which replaces the table and settings, while the
 * Harmony patches and the captured registry persist across tests.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx;
using BranoRex.Core;
using Eclipse.Services;
using ProjectM;
using Stunlock.Core;
using Stunlock.Localization;
using Xunit;

namespace BranoRex.Tests
{
    /// <summary>
    /// Loads the plug-in through Plugin.Load and asks the patched stand-in Localization, as the game
    /// does. Harmony's patches and the captured registry stay for the whole process.
    /// </summary>
    public class PluginTests
    {
        private const string SwordKey = "8c3b5d1e-2f4a-4b6c-9d7e-1a2b3c4d5e6f";
        private const string AxeKey = "0f1e2d3c-4b5a-4697-8877-665544332211";
        private const string DisabledKey = "11111111-2222-4333-8444-555555555555";
        private const string NoTextKey = "66666666-7777-4888-8999-aaaaaaaaaaaa";
        private const string OtherKey = "bbbbbbbb-cccc-4ddd-8eee-ffffffffffff";
        private const string SwordDescriptionKey = "5a6b7c8d-9e0f-4a1b-8c2d-3e4f5a6b7c8d";

        /// <summary>
        /// Exercises the lenient JSON options with mixed casing, a comment and trailing commas.
        /// Only guids 10 and 20 survive: 30 is disabled, 40's key fails Guid.TryParse, and 50 has
        /// neither Ru nor En.
        /// </summary>
        private const string Table = @"{ ""Weapons"": [
            // comments and trailing commas are allowed
            { ""guid"": 10, ""key"": """ + SwordKey + @""", ""ru"": ""Меч"", ""en"": ""Sword"" },
            { ""Guid"": 20, ""Key"": """ + AxeKey + @""", ""En"": ""Axe"" },
            { ""Guid"": 30, ""Key"": """ + DisabledKey + @""", ""Enabled"": false, ""Ru"": ""Выкл"" },
            { ""Guid"": 40, ""Key"": ""not-a-guid"", ""Ru"": ""Плохой"" },
            { ""Guid"": 50, ""Key"": """ + NoTextKey + @""" },
        ], }";

        private static readonly ManagedDataRegistry Registry = new();

        static PluginTests()
        {
            // Every key, including ones the table never loads, gets a recognisable text that the
            // assertions expect when no replacement happens.
            foreach (var key in new[] { SwordKey, AxeKey, DisabledKey, NoTextKey, OtherKey, SwordDescriptionKey })
                Localization.Texts[Guid(key)] = "vanilla " + key;
            // Links prefab 10, the sword entry, to SwordDescriptionKey, so resolving descriptions
            // maps that key to the sword entry.
            Registry.Add(new PrefabGUID(10), new ManagedItemData
            {
                Description = new LocalizedText { Key = new LocalizationKey { Key = Guid(SwordDescriptionKey) } },
            });
        }

        /// <summary>
        /// Builds the key with the same byte layout that NameTable.Init uses, so both sides produce
        /// equal AssetGuid values.
        /// </summary>
        private static AssetGuid Guid(string key) => MemoryMarshal.Read<AssetGuid>(System.Guid.Parse(key).ToByteArray());

        /// <summary>
        /// Uses the LocalizationKey overload; the first test also checks the overload that takes an
        /// AssetGuid directly.
        /// </summary>
        private static string Name(string key) => Localization.Get(new LocalizationKey { Key = Guid(key) }, true);

        private static void Load(string settings, string table = Table)
        {
            // A fresh folder per call ensures that a table: null load really finds no name table
            // file.
            var folder = Directory.CreateTempSubdirectory("branorex-").FullName;
            File.WriteAllText(Path.Combine(folder, Plugin.PluginGuid + ".cfg"), settings);
            if (table != null) File.WriteAllText(Path.Combine(folder, Plugin.PluginGuid + ".json"), table);
            Paths.ConfigPath = folder;
            new Plugin().Load();
        }

        [Fact]
        public void LoadedPluginReplacesTableNamesInBothLookups()
        {
            Load("[01 General]\nLanguage = en\nColorizeNames = false\n");

            Assert.Equal("Sword", Name(SwordKey));
            Assert.Equal("Sword", Localization.Get(Guid(SwordKey), true));
            Assert.Equal("vanilla " + OtherKey, Name(OtherKey));
            Assert.Equal("vanilla " + OtherKey, Localization.Get(Guid(OtherKey), true));

            // Settings are read on every lookup, so turning Enabled off takes effect without
            // reloading.
            Plugin.Enabled.Value = false;
            Assert.Equal("vanilla " + SwordKey, Name(SwordKey));
        }

        [Fact]
        public void LanguageSettingClientLanguageAndColour()
        {
            Load("[01 General]\nLanguage = ru\nColorizeNames = false\n");
            Assert.Equal("Меч", Name(SwordKey));
            // Axe has only En text, yet a Russian lookup still returns it.
            Assert.Equal("Axe", Name(AxeKey));

            Plugin.Language.Value = "en";
            Assert.Equal("Sword", Name(SwordKey));

            Plugin.Language.Value = "auto";
            // With auto, the client language decides, and Ukrainian maps to ru. After
            // LoadDefaultLanguage the earlier client language is kept.
            Localization.LoadLanguage("Ukrainian");
            Assert.Equal("Меч", Name(SwordKey));
            Localization.LoadDefaultLanguage();
            Assert.Equal("Меч", Name(SwordKey));
            Localization.LoadLanguage("English");
            Assert.Equal("Sword", Name(SwordKey));

            Plugin.ColorizeNames.Value = true;
            Plugin.NameColor.Value = "00FF00";
            Assert.Equal("<color=#00FF00>Sword</color>", Name(SwordKey));
        }

        [Fact]
        public void DescriptionFromRegistryFollowsLanguage()
        {
            // The verbatim-escaped \\n writes a literal backslash-n into the cfg, which TryGet
            // turns into a real newline.
            Load("[01 General]\nLanguage = ru\n[04 Description]\nDescription = Line one\\nLine two\nDescriptionEn = In English\n");
            var system = new ManagedDataSystem_Base(Registry);
            system.OnCreate();
            // This read of the registry property is the getter hit that lets the sword's
            // description key resolve.
            _ = system.ManagedDataRegistry;

            Assert.Equal("Line one\nLine two", Name(SwordDescriptionKey));
            Plugin.Language.Value = "en";
            Assert.Equal("In English", Name(SwordDescriptionKey));
            Plugin.DescriptionEnabled.Value = false;
            Assert.Equal("vanilla " + SwordDescriptionKey, Name(SwordDescriptionKey));
        }

        [Fact]
        public void EclipseGetsNamesAndKeepsExistingReverseMapping()
        {
            // Seeded before Load to check that an existing reverse mapping for Sword is not
            // overwritten.
            LocalizationService._localizedNamesToGuidStrings["Sword"] = "eclipse-own-key";
            Load("[01 General]\nLanguage = en\n");
            Localization.LoadLanguage("English");

            Assert.Equal("Sword", LocalizationService._guidStringsToLocalizedNames[SwordKey]);
            Assert.Equal("Axe", LocalizationService._guidStringsToLocalizedNames[AxeKey]);
            Assert.Equal("eclipse-own-key", LocalizationService._localizedNamesToGuidStrings["Sword"]);
            Assert.Equal(AxeKey, LocalizationService._localizedNamesToGuidStrings["Axe"]);
        }

        [Fact]
        public void TableLeavesOutDisabledBadAndEmptyEntriesAndMissingFileGivesNoNames()
        {
            Load("[01 General]\nColorizeNames = false\n");
            // Two entries remain, for guids 10 and 20.
            Assert.Equal(2, NameTable.Count);
            Assert.Equal("vanilla " + DisabledKey, Name(DisabledKey));
            Assert.Equal("vanilla " + NoTextKey, Name(NoTextKey));

            // With no table file, Init logs a warning and leaves the table empty, so every key
            // shows its vanilla text.
            Load("", table: null);
            Assert.Equal(0, NameTable.Count);
            Assert.Equal("vanilla " + SwordKey, Name(SwordKey));
        }
    }
}
