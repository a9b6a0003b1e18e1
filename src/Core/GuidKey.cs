/*
 * Turns an AssetGuid into a dictionary key by copying its four fields into ints, so equality is a
 * field-by-field comparison and hashing folds the fields with a multiply-by-397 and XOR step, with
 * ToAssetGuid rebuilding the same guid.
 */
using System;
using Stunlock.Core;

namespace BranoRex.Core
{
    /// <summary>
    /// Словарный ключ для AssetGuid: сравнение по четырём полям без строковых аллокаций.
    /// </summary>
    internal readonly struct GuidKey : IEquatable<GuidKey>
    {
        private readonly int _a, _b, _c, _d;

        internal GuidKey(AssetGuid guid)
        {
            _a = guid._a; _b = guid._b; _c = guid._c; _d = guid._d;
        }

        public bool Equals(GuidKey other) => _a == other._a && _b == other._b && _c == other._c && _d == other._d;
        public override bool Equals(object obj) => obj is GuidKey k && Equals(k);
        public override int GetHashCode() => (((_a * 397) ^ _b) * 397 ^ _c) * 397 ^ _d;

        internal AssetGuid ToAssetGuid() => new AssetGuid { _a = _a, _b = _b, _c = _c, _d = _d };
    }
}
