using System.Text.RegularExpressions;
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Demarrage du plug-in au menu principal : reglages, tempetes, et journal du jeu.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class ObsalorBootstrap : MonoBehaviour
    {
        private void Start()
        {
            // Only the first OBSALOR_SETTINGS node counts; without one every setting keeps its
            // default.
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("OBSALOR_SETTINGS");
            ConfigNode settings = nodes.Length > 0 ? nodes[0] : new ConfigNode("OBSALOR_SETTINGS");
            ObsalorSettings.Load(settings);
            ObsalorStorms.LoadConfig(settings);
            ObsalorStorms.LoadLayers();
            // The optional mods are looked up now, so the log tells at once what was found.
            ObsalorStorms.Resolve();
            Log("demarre, Procedural Tiled Heatshield " + (ObsalorTiledShield.Installed ? "present" : "absent"));
        }

        public static void Log(string message) => Debug.Log("[Obsalor] " + message);
        public static void LogWarning(string message) => Debug.LogWarning("[Obsalor] " + message);
        public static void LogError(string message) => Debug.LogError("[Obsalor] " + message);

        /// <summary>
        /// Splits the one-line form "Dust weight = 1.0" at the word key: name "Dust", value "1.0".
        /// False when the key, the name or the value is missing.
        /// </summary>
        public static bool SplitLegacyPair(string text, string key, out string name, out string value)
        {
            Match m = Regex.Match(text ?? "", @"^\s*(\S.*?)\s+" + Regex.Escape(key) + @"\s*=\s*(\S.*?)\s*$");
            name = m.Success ? m.Groups[1].Value : null;
            value = m.Success ? m.Groups[2].Value : null;
            return m.Success;
        }
    }

    /// <summary>Les reglages du noeud OBSALOR_SETTINGS.</summary>
    public static class ObsalorSettings
    {
        private static bool tiledShield = true;

        internal static void Load(ConfigNode node)
        {
            tiledShield = true;
            node.TryGetValue("tiledShield", ref tiledShield);
        }

        /// <summary>Obsalor drives the tiles of Procedural Tiled Heatshield; true when not set.</summary>
        public static bool TiledShield() => tiledShield;
    }
}
