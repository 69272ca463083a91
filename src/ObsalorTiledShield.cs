/*
 * Drives the tile decals of an optional heat-shield assembly through reflection only, so it builds
 * and runs without that assembly. Resolve scans the loaded assemblies once and caches the module
 * type, the tile marker type, the hosts field, and the host Go and Materials properties.
 * Installed, DecalDriven and Drive each test only the handles they need. CollectTiles reads the
 * live hosts to list tile renderers. Drive is called repeatedly with a caller-owned DecalState: it
 * hides streak children and forces host materials to a reference tint and spec with full
 * smoothness, gloss and metal, and it unhides the streaks when suppression is lifted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Blindage Tuiles et la brulure de Procedural Tiled Heatshield.
    ///
    /// Les tuiles viennent de la ModuleAblativeDecal de la piece : PTH les
    /// deploie sur ses hotes (AblatorDecals.TileHost), et on les lit sur ces
    /// hotes ; leurs maillages portent le marqueur AblativeDecalTilesMarker.
    ///
    /// Tout est via reflexion : aucune dependance dure a PTH.
    /// </summary>
    internal static class ObsalorTiledShield
    {
        /// <summary>
        /// Module name looked up by string in part.Modules, so nothing here needs a compile-time
        /// reference to the decal type.
        /// </summary>
        public const string DecalModule = "ModuleAblativeDecal";
        const string FinishModule = "ModuleAblativeDecalFinish";
        /// <summary>
        /// Names of direct children of each host transform whose renderers Drive turns off;
        /// Transform.Find matches them exactly.
        /// </summary>
        const string StreaksName = "AblativeDecalStreaks";
        const string CrossStreaksName = "AblativeDecalCrossStreaks";

        /// <summary>
        /// Set before the scan starts, so a missing assembly is searched for only once per session
        /// and every later call returns at once.
        /// </summary>
        static bool resolved;
        /// <summary>
        /// Reflection handles filled by Resolve; each stays null when its type, field or property
        /// is absent, and callers check the ones they use.
        /// </summary>
        static Type moduleType;
        static Type markerType;
        static FieldInfo hostsField;
        static PropertyInfo hostGo;
        static PropertyInfo hostMaterials;

        public static bool Installed
        {
            // Only the module type is needed here; the other handles may still be null, which
            // DecalDriven and Drive check separately.
            get { Resolve(); return moduleType != null; }
        }

        /// <summary>Le style Obsalor pilote les tuiles et leur brulure.</summary>
        public static bool Active
        {
            // True only when the assembly is found and the settings toggle is on.
            get { return Installed && ObsalorSettings.TiledShield(); }
        }

        static void Resolve()
        {
            if (resolved) return;
            resolved = true;
            // The first loaded assembly that defines the module type wins; the marker, field and
            // host properties are then taken from that same assembly, and the loop stops.
            foreach (AssemblyLoader.LoadedAssembly entry in AssemblyLoader.loadedAssemblies)
            {
                if (entry.assembly == null) continue;
                Type t = entry.assembly.GetType("AblatorDecals.ModuleAblativeDecal", false);
                if (t == null) continue;
                moduleType = t;
                markerType = entry.assembly.GetType("AblatorDecals.AblativeDecalTilesMarker", false);
                hostsField = t.GetField("hosts",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                Type hostType = entry.assembly.GetType("AblatorDecals.TileHost", false);
                // A missing host type leaves both host properties null instead of throwing.
                hostGo = hostType != null ? hostType.GetProperty("Go",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
                hostMaterials = hostType != null ? hostType.GetProperty("Materials",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
                break;
            }
            // Nothing is logged when the assembly is absent; otherwise the log says which of the
            // two capabilities the resolved handles allow.
            if (moduleType == null) return;
            ObsalorBootstrap.Log("Procedural Tiled Heatshield present : "
                + (DecalDriven
                    ? "ses tuiles sont brulees par leur propre piece"
                    : "maillages de tuiles introuvables (interface changee), elles suivent la piece couverte")
                + ", " + (hostsField != null && hostGo != null && hostMaterials != null
                    ? "sa brulure peut etre remplacee"
                    : "sa brulure ne peut pas etre coupee (interface changee)"));
        }

        /// <summary>Le ModuleAblativeDecal d'une piece (le blindage Tuiles), ou null.</summary>
        public static PartModule DecalOf(Part part)
        {
            // Null when the assembly is absent, the part is null or the part has no decal module,
            // so callers test a single result.
            if (!Installed || part == null || part.Modules == null || !part.Modules.Contains(DecalModule))
                return null;
            return part.Modules[DecalModule];
        }

        /// <summary>Le renderer est un maillage de tuile (marqueur PTH sur son GameObject).</summary>
        public static bool IsTileRenderer(Renderer renderer)
        {
            Resolve();
            return markerType != null && renderer != null
                && renderer.GetComponent(markerType) != null;
        }

        public static bool DecalDriven
        {
            // Reading tiles needs the hosts list and each host's GameObject; Materials is not
            // required here, only by Drive.
            get { Resolve(); return markerType != null && hostsField != null && hostGo != null; }
        }

        /// <summary>Les maillages de tuiles qu'une ModuleAblativeDecal va poser.</summary>
        public static void CollectTiles(PartModule decal, List<Renderer> result)
        {
            // Cleared first, so on any early return the caller gets an empty list rather than
            // stale renderers.
            result.Clear();
            if (decal == null || !DecalDriven) return;
            // Read as a non-generic IList so the host element type never has to be known at
            // compile time.
            IList hosts = hostsField.GetValue(decal) as IList;
            if (hosts == null) return;
            for (int i = 0; i < hosts.Count; i++)
            {
                object host = hosts[i];
                GameObject go = host != null ? hostGo.GetValue(host, null) as GameObject : null;
                // Inactive hosts are skipped; a host counts only if it has both a MeshRenderer and
                // a MeshFilter with a mesh, and the renderer is what is returned.
                if (go == null || !go.activeInHierarchy) continue;
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                MeshFilter mf = go.GetComponent<MeshFilter>();
                if (mr != null && mf != null && mf.sharedMesh != null) result.Add(mr);
            }
        }

        /// <summary>
        /// Property IDs are computed once; every material access below uses them instead of string
        /// names.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int SpecColorId = Shader.PropertyToID("_SpecColor");
        static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        static readonly int GlossMapScaleId = Shader.PropertyToID("_GlossMapScale");
        static readonly int MetalId = Shader.PropertyToID("_Metal");

        /// <summary>
        /// Per-decal memory the caller keeps between Drive calls: the reference tint once found,
        /// the spec captured before the first suppression, whether suppression is in force, a pass
        /// counter and a once-only warning flag.
        /// </summary>
        public sealed class DecalState
        {
            public Color Tint;
            public bool TintKnown;
            public Color Spec;
            public bool Suppressed;
            public int Tick;
            public bool Warned;
        }

        /// <summary>
        /// Coupe, ou retablit, la brulure de la ModuleAblativeDecal : on cache
        /// les streaks posees sur chaque hote de tuile et on retablit les
        /// materiaux de PTH. On reaffirme a chaque passage.
        /// </summary>
        public static void Drive(PartModule decal, DecalState state, bool suppress)
        {
            // All three reflected members are needed, so the decal is left untouched when any is
            // missing.
            if (decal == null || hostsField == null || hostGo == null || hostMaterials == null) return;
            // Releasing a decal that was never suppressed has nothing to restore, so no reflection
            // is done.
            if (!suppress && !state.Suppressed) return;
            try
            {
                IList hosts = hostsField.GetValue(decal) as IList;
                if (hosts == null) return;
                // On capture le spec de la decal AVANT de l'ecraser.
                if (suppress && !state.Suppressed) state.Spec = SpecOf(decal);
                // Child visibility is set on every state change and otherwise on one pass in
                // sixteen; the counter advances only when the state is unchanged, because || stops
                // before it. Example: Tick 0 sweeps, 1 to 15 do not, 16 sweeps again.
                bool sweep = suppress != state.Suppressed || (state.Tick++ & 15) == 0;
                for (int i = 0; i < hosts.Count; i++)
                {
                    object host = hosts[i];
                    GameObject go = host != null ? hostGo.GetValue(host, null) as GameObject : null;
                    if (go == null) continue;
                    if (sweep)
                    {
                        Hide(go.transform, StreaksName, suppress);
                        Hide(go.transform, CrossStreaksName, suppress);
                    }
                    // Materials are rewritten on every suppressing pass, not only on sweeps;
                    // releasing leaves them as they are and only unhides the streaks.
                    if (suppress)
                        ResetTint(decal, hostMaterials.GetValue(host, null) as Material[], state);
                }
                // The flag flips only after the hosts are handled, so the sweep test above saw the
                // transition.
                if (suppress != state.Suppressed)
                {
                    state.Suppressed = suppress;
                    // Masque, ou reaffiche, le champ reglable de brulure de PTH.
                    BaseField weathering = decal.Fields["weathering"];
                    if (weathering != null) weathering.guiActiveEditor = !suppress;
                }
            }
            catch (Exception ex)
            {
                // A failure is reported once per DecalState and silently swallowed on later
                // passes.
                if (!state.Warned)
                {
                    state.Warned = true;
                    ObsalorBootstrap.LogWarning("brulure de Procedural Tiled Heatshield non coupee sur "
                        + (decal.part != null && decal.part.partInfo != null
                            ? decal.part.partInfo.name : "?")
                        + " : " + ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        static void Hide(Transform host, string child, bool hide)
        {
            // Only a direct child with this exact name is found; a missing child or renderer is
            // ignored, and the flag is written only when it differs.
            Transform t = host.Find(child);
            Renderer r = t != null ? t.GetComponent<Renderer>() : null;
            if (r != null && r.forceRenderingOff != hide) r.forceRenderingOff = hide;
        }

        /// <summary>
        /// Retablit la teinte, le spec, la smoothness, le gloss et le metal des
        /// materiaux d'un hote de tuile. Un materiau dont smoothness et gloss
        /// sont deja a 1 donne la teinte de reference.
        /// </summary>
        static void ResetTint(PartModule decal, Material[] materials, DecalState state)
        {
            // With two or fewer materials the loop below does not run.
            if (materials == null) return;
            // Les deux derniers materiaux ne sont pas touches.
            for (int m = 0; m < materials.Length - 2; m++)
            {
                Material material = materials[m];
                if (material == null) continue;
                // A material is the reference when it has smoothness or gloss and each of those it
                // has is above 0.999. Example: smoothness 1 with no gloss passes, smoothness 0.5
                // fails, neither property fails. Reset materials are set to 1 below, so on later
                // passes they meet this test and their color is read back as the tint.
                bool glowdecal = (material.HasProperty(SmoothnessId) || material.HasProperty(GlossMapScaleId))
                    && (!material.HasProperty(SmoothnessId) || material.GetFloat(SmoothnessId) > 0.999f)
                    && (!material.HasProperty(GlossMapScaleId) || material.GetFloat(GlossMapScaleId) > 0.999f);
                if (glowdecal)
                {
                    // The last reference material in the array sets the tint, overwriting any
                    // fallback chosen earlier.
                    if (material.HasProperty(ColorId)) { state.Tint = material.GetColor(ColorId); state.TintKnown = true; }
                }
                else
                {
                    // Before any reference material is seen, the tint comes from FallbackTint for
                    // this material and is then kept in the state.
                    if (!state.TintKnown) { state.Tint = FallbackTint(decal, material); state.TintKnown = true; }
                    // Colors are compared and set only when different, while smoothness and gloss
                    // are set on every pass.
                    if (material.HasProperty(ColorId) && material.GetColor(ColorId) != state.Tint)
                        material.SetColor(ColorId, state.Tint);
                    if (material.HasProperty(SpecColorId) && material.GetColor(SpecColorId) != state.Spec)
                        material.SetColor(SpecColorId, state.Spec);
                    if (material.HasProperty(SmoothnessId)) material.SetFloat(SmoothnessId, 1f);
                    if (material.HasProperty(GlossMapScaleId)) material.SetFloat(GlossMapScaleId, 1f);
                    if (material.HasProperty(MetalId) && material.GetFloat(MetalId) < 0.999f)
                        material.SetFloat(MetalId, 1f);
                }
            }
        }

        static Color SpecOf(PartModule decal)
        {
            // The spec comes from the decal's specColor field when it holds a Vector3; the
            // resulting Color has alpha 1.
            BaseField field = decal.Fields["specColor"];
            object value = field != null ? field.GetValue(decal) : null;
            if (value is Vector3 v)
            {
                return new Color(v.x, v.y, v.z);
            }
            // A missing field or any other value type gives a mid-dark grey.
            return new Color(0.25f, 0.25f, 0.25f);
        }

        /// <summary>
        /// La teinte que PTH donne au materiau visible, d'apres le shader, la
        /// finition et la forme de la decal. Blanc par defaut.
        /// </summary>
        static Color FallbackTint(PartModule decal, Material m)
        {
            // A missing shader gives an empty name, which matches neither prefix and falls through
            // to the finish checks.
            string shader = m.shader != null ? m.shader.name : "";
            if (shader.StartsWith("KSP/Emissive", StringComparison.Ordinal)
                || shader.StartsWith("KSP/Diffuse", StringComparison.Ordinal))
                return Color.white;
            // Finish is read from a separate module on the same part; if that module or field is
            // absent, finish is null and the result is white.
            string finish = Text(decal.part != null && decal.part.Modules.Contains(FinishModule)
                ? decal.part.Modules[FinishModule] : null, "finish");
            if (string.Equals(finish, "Black", StringComparison.OrdinalIgnoreCase))
            {
                // Both tests ignore case: finish "black" with pattern "square" gives (0.56, 0.57,
                // 0.59), any other pattern gives (0.42, 0.43, 0.45).
                bool square = string.Equals(Text(decal, "pattern"), "Square", StringComparison.OrdinalIgnoreCase);
                return square ? new Color(0.56f, 0.57f, 0.59f) : new Color(0.42f, 0.43f, 0.45f);
            }
            return string.Equals(finish, "Ceramic", StringComparison.OrdinalIgnoreCase)
                ? new Color(0.48f, 0.49f, 0.52f) : Color.white;
        }

        static string Text(PartModule module, string fieldName)
        {
            BaseField field = module != null ? module.Fields[fieldName] : null;
            // Null for a missing module or field, or when the value is not a string.
            return field != null ? field.GetValue(module) as string : null;
        }
    }
}
