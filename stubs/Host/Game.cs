// Stand-in for the game's interop assemblies: the guid and key types, the localization lookups and
// the managed data registry that the plug-in patches and reads. The host fills the texts and items.
// Patched methods carry NoInlining, so the JIT cannot inline a call past Harmony's patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Stunlock.Core;
using Stunlock.Localization;

namespace Stunlock.Core
{
    public struct AssetGuid
    {
        public int _a, _b, _c, _d;

        public bool IsEmpty => _a == 0 && _b == 0 && _c == 0 && _d == 0;
    }

    public readonly struct PrefabGUID
    {
        private readonly int _value;

        public PrefabGUID(int value) => _value = value;
    }

    /// <summary>The game's item data by prefab; the host adds the items.</summary>
    public sealed class ManagedDataRegistry
    {
        private readonly Dictionary<PrefabGUID, object> _items = new();

        public void Add(PrefabGUID guid, object item) => _items[guid] = item;

        public T GetOrDefault<T>(PrefabGUID guid, T defaultValue) =>
            _items.TryGetValue(guid, out var item) && item is T found ? found : defaultValue;
    }

    public class ManagedDataSystem_Base
    {
        private readonly ManagedDataRegistry _registry;

        public ManagedDataSystem_Base(ManagedDataRegistry registry) => _registry = registry;

        public ManagedDataRegistry ManagedDataRegistry
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _registry;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCreate() { }
    }
}

namespace Stunlock.Localization
{
    public struct LocalizationKey
    {
        public AssetGuid Key;
    }

    public sealed class LocalizationSettings { }

    public static class Localization
    {
        /// <summary>The game's own texts by key guid, filled by the host.</summary>
        public static readonly Dictionary<AssetGuid, string> Texts = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get(LocalizationKey key, bool warnIfMissing) => Lookup(key.Key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Get(AssetGuid guid, bool warnIfMissing) => Lookup(guid);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLanguage(string language) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadDefaultLanguage() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLanguages(List<string> languages) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize(LocalizationSettings settings) { }

        private static string Lookup(AssetGuid guid) => Texts.TryGetValue(guid, out var text) ? text : string.Empty;
    }
}

namespace ProjectM
{
    /// <summary>An item's data; the plug-in reads Description.Key.Key by reflection.</summary>
    public sealed class ManagedItemData
    {
        public LocalizedText Description { get; set; }
    }

    public struct LocalizedText
    {
        public LocalizationKey Key;
    }
}
