using System;
using KSP.Localization;

namespace Obsalor
{
    /// <summary>
    /// Les cles des preregles, des blindages et des declencheurs, et leurs libelles.
    /// </summary>
    public static class ObsalorKeys
    {
        private const string UserPrefix = "User:";

        public static readonly string[] BuiltInPresets = { "Ablator", "Metal", "Paint", "Ceramic", "Foil", "Composite", "Tiles" };
        public static readonly string[] ShieldOptions = { "New", "Flight15", "Flight50" };
        public static readonly string[] AffectedOptions = { "Reentry", "Engines", "Both", "None" };

        public static string UserPresetKey(string name) => UserPrefix + name;

        /// <summary>The preset name of a user key, null for any other key.</summary>
        public static string UserPresetName(string key) =>
            key != null && key.StartsWith(UserPrefix, StringComparison.Ordinal) ? key.Substring(UserPrefix.Length) : null;

        /// <summary>A user key gives its preset name, a built-in key its localized label, any other key itself.</summary>
        public static string PresetLabel(string key)
        {
            string user = UserPresetName(key);
            if (user != null) return user;
            return Array.IndexOf(BuiltInPresets, key) >= 0 ? Localizer.Format("#LOC_Obsalor_Preset_" + key) : key;
        }

        public static string[] ShieldDisplay() => Labels("#LOC_Obsalor_Shield_", ShieldOptions);

        public static string[] AffectedDisplay() => Labels("#LOC_Obsalor_Affected_", AffectedOptions);

        private static string[] Labels(string prefix, string[] keys) => Array.ConvertAll(keys, k => Localizer.Format(prefix + k));
    }
}
