using System.Collections.Generic;

namespace Obsalor
{
    /// <summary>
    /// Le module de brulure d'une piece : reglages d'usure persistants, preregle applique,
    /// blindage des tuiles et declencheur.
    /// </summary>
    public class ModuleObsalorBurn : PartModule
    {
        [KSPField(isPersistant = true)] public float sootR = 0.05f;
        [KSPField(isPersistant = true)] public float sootG = 0.048f;
        [KSPField(isPersistant = true)] public float sootB = 0.045f;
        [KSPField(isPersistant = true)] public float temperIntensity = 0.15f;
        [KSPField(isPersistant = true)] public float sharpness = 1.3f;
        [KSPField(isPersistant = true)] public float streak = 1f;
        [KSPField(isPersistant = true)] public float noiseScale = 3f;
        [KSPField(isPersistant = true)] public float pattern;
        [KSPField(isPersistant = true)] public float bleach;
        [KSPField(isPersistant = true)] public bool matte = true;
        [KSPField(isPersistant = true)] public float tileSize = 0.25f;
        [KSPField(isPersistant = true)] public float tileLeak = 0.16f;
        [KSPField(isPersistant = true)] public float tileBroken = 0.01f;
        [KSPField(isPersistant = true)] public float tileLength = 1.5f;
        [KSPField(isPersistant = true)] public float tileFan = 6f;
        [KSPField(isPersistant = true)] public float tileEdgeWear = 1f;
        [KSPField(isPersistant = true)] public float tileStyle;

        [KSPField(isPersistant = true)] public string presetName = "";
        [KSPField(isPersistant = true)] public string tileShield = "Flight15";
        [KSPField(isPersistant = true)] public string affectedBy = "Reentry";

        /// <summary>Le preregle du concepteur de la piece, applique a sa creation dans l'editeur.</summary>
        [KSPField] public string defaultPreset = "Ablator";

        public bool BurnEnabled => affectedBy != "None";

        // Les preregles integres : suie (r, g, b), revenu, nettete, trainees, bruit, motif,
        // blanchiment, mat. Les reglages des tuiles gardent leurs valeurs par defaut.
        private static readonly Dictionary<string, ObsalorBurnStyle> builtIn = new Dictionary<string, ObsalorBurnStyle>
        {
            { "Ablator", Style(0.05f, 0.048f, 0.045f, 0.15f, 1.3f, 1f, 3f, 0f, 0f, true) },
            { "Metal", Style(0.09f, 0.08f, 0.07f, 0.6f, 1.8f, 0.6f, 4f, 0f, 0.1f, false) },
            { "Paint", Style(0.07f, 0.06f, 0.05f, 0.05f, 1.1f, 1.4f, 2.5f, 0f, 0.45f, true) },
            { "Ceramic", Style(0.16f, 0.15f, 0.14f, 0.1f, 1.5f, 0.8f, 3.5f, 0f, 0.25f, true) },
            { "Foil", Style(0.12f, 0.1f, 0.06f, 0.8f, 2.2f, 0.4f, 6f, 0f, 0.2f, false) },
            { "Composite", Style(0.04f, 0.04f, 0.04f, 0.08f, 1.2f, 1.2f, 2f, 0f, 0f, true) },
            { "Tiles", Style(0.05f, 0.048f, 0.045f, 0.15f, 1.6f, 1f, 3f, 1f, 0f, true) },
        };

        // Usure des tuiles selon le blindage : fuite, casse, usure des aretes.
        private static readonly Dictionary<string, float[]> shieldWear = new Dictionary<string, float[]>
        {
            { "New", new[] { 0.04f, 0f, 0.3f } },
            { "Flight15", new[] { 0.16f, 0.01f, 1f } },
            { "Flight50", new[] { 0.35f, 0.05f, 1.8f } },
        };

        private static ObsalorBurnStyle Style(float r, float g, float b, float temper, float sharp, float streaks,
            float noise, float motif, float bleached, bool mat) => new ObsalorBurnStyle
        {
            sootR = r, sootG = g, sootB = b, temperIntensity = temper, sharpness = sharp, streak = streaks,
            noiseScale = noise, pattern = motif, bleach = bleached, matte = mat,
            tileSize = 0.25f, tileLeak = 0.16f, tileBroken = 0.01f, tileLength = 1.5f, tileFan = 6f, tileEdgeWear = 1f,
        };

        [KSPEvent(guiActiveEditor = true, guiName = "#LOC_Obsalor_OpenVesselWindow")]
        public void OpenVesselWindow() => ObsalorVesselWindow.Toggle();

        /// <summary>
        /// Applies a built-in key or a user preset key, then remembers the key. An unknown key
        /// changes nothing.
        /// </summary>
        public void ApplyPreset(string key)
        {
            string user = ObsalorKeys.UserPresetName(key);
            ObsalorBurnStyle style = null;
            if (user != null) style = ObsalorUserPresets.Find(user);
            else if (key != null) builtIn.TryGetValue(key, out style);
            if (style == null)
            {
                ObsalorBootstrap.Log("preregle inconnu ignore : " + key);
                return;
            }
            style.ApplyTo(this);
            // The tiles wear with the shield: New least, Flight50 most.
            if (key == "Tiles" && shieldWear.TryGetValue(tileShield, out float[] wear))
            {
                tileLeak = wear[0];
                tileBroken = wear[1];
                tileEdgeWear = wear[2];
            }
            presetName = key;
        }

        public void ApplyDefaultPreset() => ApplyPreset(defaultPreset);
    }
}
