using System;
using System.Collections.Generic;
using Stunlock.Core;

namespace BranoRex.Core
{
    /// <summary>Файл таблицы имён оружия.</summary>
    internal sealed class NameFile
    {
        /// <summary>
        /// Defaults to 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<NameEntry> Weapons { get; set; } = new();
    }

    internal sealed class NameEntry
    {
        /// <summary>
        /// Signed PrefabGUID value.
        /// </summary>
        public int Guid { get; set; }  // PrefabGUID
        public string Key { get; set; }
        /// <summary>
        /// Defaults to true, so only an explicit false turns an entry off.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string Ru { get; set; }  // результат для русского клиента
        public string En { get; set; }  // результат для английского клиента
    }

    /// <summary>Активная запись для рантайм-лукапа.</summary>
    internal sealed class ActiveName
    {
        /// <summary>
        /// Same signed int that DescriptionResolver.TryResolve takes.
        /// </summary>
        internal int                PrefabGuid;
        internal AssetGuid          Key;         // guid of the tooltip LocalizationData asset
        internal string             KeyString;   // string key used in Eclipse dictionaries
        internal string             Ru;          // → Russian UI
        internal string             En;          // → every other UI language

        // --- Weapon description override ---
        /// <summary>true if a description key is resolved for this entry.</summary>
        internal bool               HasDescription;
        /// <summary>AssetGuid of the localization key that Description resolves to.</summary>
        internal AssetGuid          DescriptionKey;

        /// <summary>
        /// Returns the text for the requested language and falls back to the other one when it is
        /// null or empty.
        /// </summary>
        internal string             For(bool russian)
        {
            var s = russian ? Ru : En;
            // Example: with Ru "X" and En empty, an English client still gets "X". The result is
            // null or empty only if both texts are.
            return string.IsNullOrEmpty(s) ? (russian ? En : Ru) : s;
        }
    }
}
