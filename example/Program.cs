// Plays the loader's part (config folder, creating the plug-in, Load) and the game's part
// (localization loads, items in the managed data registry), then prints what the game's lookups return.
// Usage: example [config folder] [client language]
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BranoRex;
using ProjectM;
using Stunlock.Core;
using Stunlock.Localization;

var language = args.Length > 1 ? args[1] : "English";
Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(RepoRoot(), "config"));
new Plugin().Load();

Localization.Initialize(new LocalizationSettings());
Localization.LoadLanguage(language);

// Prefab guid, name key, description key, vanilla name, vanilla description.
var items = new (int Prefab, string NameKey, string DescriptionKey, string Name, string Description)[]
{
    (-774462329, "8c3b5d1e-2f4a-4b6c-9d7e-1a2b3c4d5e6f", "5a6b7c8d-9e0f-4a1b-8c2d-3e4f5a6b7c8d", "Iron Sword", "A sturdy iron blade."),
    (1887724512, "0f1e2d3c-4b5a-4697-8877-665544332211", "7d6c5b4a-3f2e-4d1c-8b0a-998877665544", "Iron Axe", "Cleaves through armour."),
    (-1531666018, "11223344-5566-4778-899a-abbccddeeff0", "22334455-6677-4889-9aab-bccddeeff001", "Blood Rose", "A flower of the night."),
};
var registry = new ManagedDataRegistry();
foreach (var item in items)
{
    Localization.Texts[AssetGuidOf(item.NameKey)] = item.Name;
    Localization.Texts[AssetGuidOf(item.DescriptionKey)] = item.Description;
    registry.Add(new PrefabGUID(item.Prefab), new ManagedItemData
    {
        Description = new LocalizedText { Key = new LocalizationKey { Key = AssetGuidOf(item.DescriptionKey) } },
    });
}
new ManagedDataSystem_Base(registry).OnCreate();

TouchEclipse();
Localization.LoadLanguage(language);

foreach (var item in items)
{
    var name = AssetGuidOf(item.NameKey);
    Console.WriteLine($"{item.Prefab}: name by key = {Localization.Get(new LocalizationKey { Key = name }, true)}");
    Console.WriteLine($"{item.Prefab}: name by guid = {Localization.Get(name, true)}");
    Console.WriteLine($"{item.Prefab}: description = " +
                      Localization.Get(new LocalizationKey { Key = AssetGuidOf(item.DescriptionKey) }, true));
}
PrintEclipse();

// The game keeps a key guid as System.Guid's 16 bytes read as four ints.
static AssetGuid AssetGuidOf(string key)
{
    var bytes = Guid.Parse(key).ToByteArray();
    return new AssetGuid
    {
        _a = BitConverter.ToInt32(bytes, 0), _b = BitConverter.ToInt32(bytes, 4),
        _c = BitConverter.ToInt32(bytes, 8), _d = BitConverter.ToInt32(bytes, 12),
    };
}

static string RepoRoot([CallerFilePath] string source = "") => Path.GetDirectoryName(Path.GetDirectoryName(source))!;

// Eclipse's assembly is loaded only here, after the plug-in, as it may be in the game.
[MethodImpl(MethodImplOptions.NoInlining)]
static void TouchEclipse() => RuntimeHelpers.RunClassConstructor(typeof(Eclipse.Services.LocalizationService).TypeHandle);

[MethodImpl(MethodImplOptions.NoInlining)]
static void PrintEclipse()
{
    foreach (var (key, name) in Eclipse.Services.LocalizationService._guidStringsToLocalizedNames)
        Console.WriteLine($"Eclipse key -> name: {key} -> {name}");
    foreach (var (name, key) in Eclipse.Services.LocalizationService._localizedNamesToGuidStrings)
        Console.WriteLine($"Eclipse name -> key: {name} -> {key}");
}
