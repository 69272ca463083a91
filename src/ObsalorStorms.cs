using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Nuages de poussiere (passerelle Volumetric Clouds).
    /// SampleCoverage est le seul signal de couverture lu ici (zero hors des couches).
    /// </summary>
    public static class ObsalorStorms
    {
        public static bool Enabled = true;
        public static string LayerKeyword = "dust";   // lower-case; compared case-insensitively against the layer name
        public static float CoverageMin = 0.2f;       // coverage below which the visibility is 0
        public static float CoverageMax = 0.75f;      // coverage above which the visibility is 1
        public static float DustTime = 7200f;         // seconds for the visibility to build (set-and-forget weather)

        // Weight per storm layer name. Layers without an entry are standard (1). A layer whose name matches
        // NO listed entry is NOT stopped: Volumetric Clouds lets mods add layers through its API (layers the
        // config never names), and we cannot know what they contain, so cutting them would be as arbitrary
        // as keeping them. The knob therefore covers the layers the configuration knows and leaves the rest alone.
        private static readonly Dictionary<string, float> layerWeights =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        internal static void LoadConfig(ConfigNode node)
        {
            // TryGetValue leaves the current value in place when the key is missing, so defaults
            // survive.
            node.TryGetValue("stormDust", ref Enabled);
            string keyword = node.GetValue("stormLayerKeyword");
            if (!string.IsNullOrEmpty(keyword))
                LayerKeyword = keyword;
            node.TryGetValue("stormCoverageMin", ref CoverageMin);
            node.TryGetValue("stormCoverageMax", ref CoverageMax);
            node.TryGetValue("stormDustTime", ref DustTime);
            // A zero or negative build time would divide by zero in the accumulation.
            DustTime = Mathf.Max(DustTime, 1f);
        }

        /// <summary>
        /// One node per storm layer: <c>OBSALOR_STORM_LAYER { name = Dust weight = 1.0 }</c>. The name is the
        /// layer's, the weight 0 fully cuts its contribution even when the layer is actually blowing.
        /// </summary>
        internal static void LoadLayers()
        {
            // Cleared so that a reload does not keep weights from nodes that have since been
            // removed.
            layerWeights.Clear();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("OBSALOR_STORM_LAYER"))
            {
                string name = node.GetValue("name");
                float weight = 1f;
                bool weightRead = node.TryGetValue("weight", ref weight);

                // Legacy form: "Dust weight = 1.0" written as one single line.
                string legacyName, value;
                // The one-line form is only tried when no weight key exists at all. A weight that
                // is present but unparsable is reported as incomplete below.
                if (!weightRead && !node.HasValue("weight") &&
                    ObsalorBootstrap.SplitLegacyPair(name, "weight", out legacyName, out value))
                {
                    name = legacyName;
                    weightRead = float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out weight);
                    ObsalorBootstrap.Log("noeud OBSALOR_STORM_LAYER a l'ancien format (une ligne) reconnu : " + name);
                }

                // A name with no weight is a half-filled node: ignoring it would leave the layer standard
                // while the player believes they cut it, so it is reported rather than passed over silently.
                if (string.IsNullOrEmpty(name) || !weightRead)
                {
                    ObsalorBootstrap.LogWarning("noeud OBSALOR_STORM_LAYER incomplet ignore (name=" + name + ")");
                    continue;
                }
                // Names match case-insensitively, and a later node with the same name replaces the
                // earlier one.
                layerWeights[name] = Mathf.Max(0f, weight); // a negative weight only happens by mistake: nothing is brought
            }
            if (layerWeights.Count > 0)
                ObsalorBootstrap.Log("tempetes : " + layerWeights.Count + " poids de couche(s)");
        }
        /// <summary>
        /// A layer with no name, or one not listed, keeps the standard weight.
        /// </summary>
        private static float LayerWeight(string name) =>
            name != null && layerWeights.TryGetValue(name, out float weight) ? weight : 1f;

        /// <summary> Strongest storm visibility at <paramref name="worldPos"/> (0 with EVE absent or nothing to see). </summary>
        public static float Intensity(CelestialBody body, Vector3 worldPos)
        {
            if (!Enabled || body == null || !Resolve())
                return 0f;
            try
            {
                // The layer list is read through the static GetObjectList() accessor.
                if (!(getObjectList.Invoke(null, null) is IEnumerable layers))
                    return 0f;

                float best = 0f;
                // Overlapping layers do not add up: the strongest one wins. With no storm layer
                // the result stays 0.
                foreach (object layer in layers)
                {
                    // Null slots are skipped.
                    if (layer != null && IsStormLayer(layer, body))
                    {
                        // The weight is read before the volume so that cut layers are never
                        // sampled.
                        float weight = LayerWeight(nameProp.GetValue(layer, null) as string);
                        if (weight <= 0f)
                            continue; // couche coupee : rien a echantillonner
                        object volume = volumeProp.GetValue(layer, null);
                        if (volume == null || !(bool)volumeEnabled.GetValue(volume, null))
                            continue;
                        sampleArgs[0] = worldPos;
                        // Reset on each call because the previous Invoke may have left its by-ref
                        // result here.
                        sampleArgs[1] = 0f;
                        sampleArgs[2] = false; // no erosion noise
                        // The unboxing cast holds because Resolve checked that the return type is
                        // float.
                        float coverage = (float)sampleCoverage.Invoke(volume, sampleArgs);
                        // Example with the defaults: coverage 0.475 gives (0.475 - 0.2) / 0.55 =
                        // 0.5, times the weight. The 0.001 floor keeps the division finite when
                        // CoverageMax <= CoverageMin, which turns the ramp into a near step.
                        best = Mathf.Max(best, weight * Mathf.Clamp01((coverage - CoverageMin) /
                            Mathf.Max(CoverageMax - CoverageMin, 0.001f)));
                    }
                }
                return best;
            }
            catch (Exception e)
            {
                // Any failure, including one thrown inside the add-on (wrapped by reflection,
                // hence InnerException), switches the feature off for the rest of the session.
                Disable("lecture des tempetes impossible (" +
                    e.GetType().Name + " : " + (e.InnerException ?? e).Message + ")");
                return 0f;
            }
        }

        // ----- resolution -----

        private enum State { Unknown, Ready, Off }
        private static State state = State.Unknown;
        private static MethodInfo getObjectList;
        private static PropertyInfo nameProp, bodyProp, volumeProp;
        private static MethodInfo sampleCoverage;
        private static PropertyInfo volumeEnabled;
        /// <summary>
        /// Reused by every call to avoid allocating, so Intensity must not run on two threads at
        /// once. Slot 1 is the by-ref float, which Invoke writes back into the array.
        /// </summary>
        private static readonly object[] sampleArgs = new object[3];

        private static bool IsStormLayer(object obj, CelestialBody body)
        {
            // The body name is compared exactly, with case.
            if (bodyProp.GetValue(obj, null) as string != body.bodyName)
                return false;
            string name = nameProp.GetValue(obj, null) as string;
            return name != null && name.IndexOf(LayerKeyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool Resolve()
        {
            if (state != State.Unknown)
                return state == State.Ready;
            // Off is set before anything is looked up, so every early return below leaves the
            // feature off. Resolution runs only once per session, and a failure is never retried.
            state = State.Off;

            Type managerType = null, layerType = null;
            foreach (AssemblyLoader.LoadedAssembly asm in AssemblyLoader.loadedAssemblies)
            {
                if (asm.assembly == null)
                    continue;
                // The first loaded assembly that defines CloudsManager is used, and the layer type
                // is taken from that same assembly.
                managerType = asm.assembly.GetType("Atmosphere.CloudsManager");
                if (managerType != null)
                {
                    layerType = asm.assembly.GetType("Atmosphere.CloudsObject");
                    break;
                }
            }
            if (managerType == null || layerType == null)
            {
                ObsalorBootstrap.Log("tempetes : EVE absent, fonction inactive");
                return false;
            }

            // GetObjectList() may be declared on a base class of CloudsManager, so the hierarchy is walked:
            // GetMethod(DeclaredOnly) on CloudsManager alone would not see it.
            for (Type t = managerType; t != null && getObjectList == null; t = t.BaseType)
                getObjectList = t.GetMethod("GetObjectList",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly, null,
                    Type.EmptyTypes, null);
            nameProp = layerType.GetProperty("Name");
            bodyProp = layerType.GetProperty("Body");
            volumeProp = layerType.GetProperty("LayerRaymarchedVolume");
            if (getObjectList == null || nameProp == null || bodyProp == null)
            {
                Disable("EVE present mais sa structure a change (liste des couches introuvable)");
                return false;
            }
            // A missing raymarched volume is a supported setup rather than a break, so it is
            // logged and not warned. State is already Off.
            if (volumeProp == null)
            {
                ObsalorBootstrap.Log("tempetes : EVE sans nuages volumetriques, fonction inactive");
                return false;
            }

            Type volumeType = volumeProp.PropertyType;
            sampleCoverage = volumeType.GetMethod("SampleCoverage",
                BindingFlags.Public | BindingFlags.Instance, null,
                new Type[] { typeof(Vector3), typeof(float).MakeByRefType(), typeof(bool) }, null);
            volumeEnabled = volumeType.GetProperty("enabled", BindingFlags.Public | BindingFlags.Instance);
            if (sampleCoverage == null || sampleCoverage.ReturnType != typeof(float) ||
                volumeEnabled == null || volumeEnabled.PropertyType != typeof(bool))
            {
                Disable("Volumetric Clouds present mais SampleCoverage ou enabled introuvable");
                return false;
            }
            state = State.Ready;
            ObsalorBootstrap.Log("tempetes : Volumetric Clouds detecte (" + managerType.Assembly.GetName().Version +
                "), couches dont le nom contient \"" + LayerKeyword + "\"");
            return true;
        }

        private static void Disable(string reason)
        {
            state = State.Off;
            ObsalorBootstrap.LogWarning("tempetes : " + reason + " - fonction coupee");
        }
    }
}
