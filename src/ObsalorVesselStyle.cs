using System.Collections.Generic;

namespace Obsalor
{
    /// <summary>
    /// Applique un reglage a toutes les pieces Obsalor du vehicule en cours
    /// d'edition : preset de systeme thermique, blindage des tuiles, pieces
    /// affectees (affectedBy), ou copie des reglages d'une piece.
    /// </summary>
    public static class ObsalorVesselStyle
    {
        public static void Collect(List<ModuleObsalorBurn> into)
        {
            into.Clear();
            // Outside the editor or without a ship the list stays empty, so every Apply method
            // returns 0 and Finish does nothing.
            if (!HighLogic.LoadedSceneIsEditor || EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return;
            List<Part> parts = EditorLogic.fetch.ship.parts;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == null) continue;
                // Only the first matching module on each part is styled.
                ModuleObsalorBurn m = parts[i].FindModuleImplementing<ModuleObsalorBurn>();
                if (m != null) into.Add(m);
            }
        }

        /// <summary>Applique un preset a toutes les pieces.</summary>
        public static int ApplyPreset(string key, string shield)
        {
            List<ModuleObsalorBurn> modules = new List<ModuleObsalorBurn>();
            Collect(modules);
            for (int i = 0; i < modules.Count; i++)
            {
                // Le blindage n'a de sens que pour les tuiles.
                if (key == "Tiles") modules[i].tileShield = shield;
                modules[i].ApplyPreset(key);
            }
            Finish(modules);
            return modules.Count;
        }

        /// <summary>Repeint le blindage des pieces Tuiles, en un seul passage.</summary>
        public static int ApplyShield(string shield)
        {
            List<ModuleObsalorBurn> modules = new List<ModuleObsalorBurn>();
            Collect(modules);
            List<ModuleObsalorBurn> tiles = new List<ModuleObsalorBurn>();
            for (int i = 0; i < modules.Count; i++)
            {
                // Exact, case-sensitive match on the preset name.
                if (modules[i].presetName != "Tiles") continue;
                modules[i].tileShield = shield;
                modules[i].ApplyPreset("Tiles");
                tiles.Add(modules[i]);
            }
            Finish(tiles);
            return tiles.Count;
        }

        /// <summary>Regle affectedBy sur toutes les pieces Obsalor.</summary>
        public static int ApplyAffected(string key)
        {
            List<ModuleObsalorBurn> modules = new List<ModuleObsalorBurn>();
            Collect(modules);
            for (int i = 0; i < modules.Count; i++) modules[i].affectedBy = key;
            Finish(modules);
            return modules.Count;
        }

        /// <summary>
        /// Recopie les reglages d'usure, le nom du preset et le blindage d'une
        /// piece sur toutes les autres.
        /// Renvoie le nombre de pieces touchees.
        /// </summary>
        public static int CopyFrom(ModuleObsalorBurn source)
        {
            List<ModuleObsalorBurn> modules = new List<ModuleObsalorBurn>();
            Collect(modules);
            // Removed so the source isn't copied onto itself and isn't counted; if it isn't on the
            // ship, nothing is removed.
            modules.Remove(source);
            // The name is unused here; the style only carries the settings.
            ObsalorBurnStyle s = ObsalorBurnStyle.From(source, "");
            for (int i = 0; i < modules.Count; i++)
            {
                s.ApplyTo(modules[i]);
                modules[i].presetName = source.presetName;
                modules[i].tileShield = source.tileShield;
            }
            Finish(modules);
            return modules.Count;
        }

        static void Finish(List<ModuleObsalorBurn> modules)
        {
            // No refresh or editor event when no part was touched.
            if (modules.Count == 0) return;
            for (int i = 0; i < modules.Count; i++)
                MonoUtilities.RefreshPartContextWindow(modules[i].part);
            // Signale la modification du vaisseau a l'editeur.
            if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }
    }
}
