using System;
using System.Collections.Generic;
using System.Reflection;
using Stunlock.Core;

namespace BranoRex.Core
{
    /// <summary>
    /// Resolves the localization key of a WEAPON'S DESCRIPTION, not of its name.
    ///
    /// The item data type and the registry lookup method are located by REFLECTION with a
    /// soft failure mode: if anything is missing, this class disables itself and the mod
    /// keeps working on names only.
    /// </summary>
    internal static class DescriptionResolver
    {
        private const string LogPrefix = "[BranoRex]";

        private static readonly object Sync = new();
        /// <summary>
        /// Only lookups that reach a key are cached, empty guids included. A null item, description
        /// or key is not cached and is looked up again on every call.
        /// </summary>
        private static readonly Dictionary<int, AssetGuid> Cache = new();
        // PrefabGUID (int) -> AssetGuid of its Description localization key.

        private static object _registry;            // captured ManagedDataRegistry instance
        private static MethodInfo _getOrDefault;     // closed MakeGenericMethod(ManagedItemData)
        private static Type _itemType;
        private static bool _failed;

        internal static bool Ready
        {
            // Ready needs all three: no failure, a held registry and a closed lookup method.
            get { lock (Sync) return !_failed && _registry != null && _getOrDefault != null; }
        }

        internal static bool Failed
        {
            get { lock (Sync) return _failed; }
        }

        /// <summary>Called from Harmony postfixes on ManagedDataSystem_Base.ManagedDataRegistry
        /// and ManagedDataSystem_Base.OnCreate.</summary>
        internal static void Capture(object registry)
        {
            if (registry == null) return;
            lock (Sync)
            {
                // The first non-null registry wins and later ones are ignored. After a failure
                // nothing is retried.
                if (_failed || _registry != null) return;
                try
                {
                    var itemType = FindItemDataType();
                    if (itemType == null) { Fail("ProjectM.ManagedItemData not found"); return; }

                    // The non-logging variant is preferred, with plain GetOrDefault as the
                    // fallback. Either must be a generic method definition so it can be closed
                    // over the item type.
                    var generic = registry.GetType().GetMethod("GetOrDefaultWithoutLogging",
                                    BindingFlags.Public | BindingFlags.Instance)
                               ?? registry.GetType().GetMethod("GetOrDefault",
                                    BindingFlags.Public | BindingFlags.Instance);
                    if (generic == null || !generic.IsGenericMethodDefinition)
                    { Fail("ManagedDataRegistry.GetOrDefault not found"); return; }

                    // These fields are set only after MakeGenericMethod succeeds, so a throw
                    // leaves _registry null.
                    _itemType = itemType;
                    _getOrDefault = generic.MakeGenericMethod(itemType);
                    _registry = registry;
                    Plugin.Instance?.Log?.LogDebug($"{LogPrefix} managed data registry captured for description lookup");
                }
                catch (Exception ex) { Fail(ex.Message); }
            }
        }

        /// <summary>
        /// PrefabGUID (signed int) -> AssetGuid of the Description localization key.
        /// Resolved keys are cached; an empty guid means "no description for this prefab".
        /// </summary>
        internal static bool TryResolve(int prefabGuid, out AssetGuid descriptionKey)
        {
            descriptionKey = default;
            lock (Sync)
            {
                if (Cache.TryGetValue(prefabGuid, out var cached))
                {
                    descriptionKey = cached;
                    return !cached.IsEmpty;
                }
                if (_failed || _registry == null || _getOrDefault == null) return false;

                try
                {
                    // Two argument slots: the PrefabGUID built from the signed int, and null for
                    // the second parameter.
                    var args = new object[] { new PrefabGUID(prefabGuid), null };
                    var item = _getOrDefault.Invoke(_registry, args);
                    if (item == null) return false;

                    var description = _itemType.GetProperty("Description",
                                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                                      ?.GetValue(item);
                    if (description == null) return false;

                    // Key is read as a field, not a property
                    var key = description.GetType().GetField("Key",
                                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                              ?.GetValue(description);
                    if (key == null) return false;

                    // LocalizationKey.Key == the AssetGuid Localization.Get resolves
                    var keyField = key.GetType().GetField("Key",
                                     BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (keyField == null) { return false; }
                    // The unboxing cast throws if the field is not an AssetGuid, and that disables
                    // the whole resolver.
                    var assetGuid = (AssetGuid)keyField.GetValue(key);

                    Cache[prefabGuid] = assetGuid;
                    descriptionKey = assetGuid;
                    return !assetGuid.IsEmpty;
                }
                catch (Exception ex)
                {
                    // One failed lookup disables description lookup for every prefab.
                    // GetBaseException unwraps the TargetInvocationException that Invoke raises.
                    Fail(ex.GetBaseException().Message);
                    return false;
                }
            }
        }

        private static Type FindItemDataType()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                // Scans every loaded assembly and takes the first match. Assemblies that throw are
                // skipped.
                try { t = asm.GetType("ProjectM.ManagedItemData", throwOnError: false); }
                catch { continue; }
                if (t != null) return t;
            }
            return null;
        }

        private static void Fail(string reason)
        {
            // The warning is logged once. Callers hold Sync.
            if (_failed) return;
            _failed = true;
            Plugin.Instance?.Log?.LogWarning($"{LogPrefix} description lookup disabled: {reason} " +
                                             "(names are still replaced, descriptions stay vanilla)");
        }
    }
}
