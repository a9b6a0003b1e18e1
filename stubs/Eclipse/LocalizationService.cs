// Stand-in for the Eclipse mod's localization service: only the two static dictionaries that
// EclipseBridge writes the names into.
using System.Collections.Generic;

namespace Eclipse.Services
{
    public static class LocalizationService
    {
        public static readonly Dictionary<string, string> _guidStringsToLocalizedNames = new();
        public static readonly Dictionary<string, string> _localizedNamesToGuidStrings = new();
    }
}
