/*
 * Stores named burn-style presets as one config file each and keeps an in-memory list of them.
 * ObsalorBurnStyle copies wear and tile settings to and from a ModuleObsalorBurn and a config
 * node, supplying defaults for absent values. ObsalorUserPresets loads the folder on first access,
 * keeps the list sorted by name ignoring case and raises Changed after each load, save or delete.
 * Names are stripped of invalid file-name characters and matched ignoring case. Each loaded or
 * saved preset remembers its file, so later saves and deletes hit that same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Preregle personnel de brulure, enregistre dans
    /// GameData/Obsalor/PluginData/Presets/&lt;nom&gt;.cfg.
    /// </summary>
    public class ObsalorBurnStyle
    {
        /// <summary>Nom du noeud dans le fichier .cfg.</summary>
        public const string NodeName = "OBSALOR_BURN_PRESET";

        /// <summary>Les reglages d'usure, tels qu'exposes par ModuleObsalorBurn.</summary>
        public float sootR, sootG, sootB, temperIntensity, sharpness, streak;
        public float noiseScale, pattern, bleach;
        public bool matte;

        /// <summary>Les reglages des tuiles de la decal ablative.</summary>
        public float tileSize, tileLeak, tileBroken, tileLength, tileFan, tileEdgeWear, tileStyle;

        public string name = "";

        /// <summary>The file the preset was loaded from or saved to; null until then.</summary>
        internal string file;

        /// <summary>
        /// Copies every wear and tile setting but not the module's preset name or shield; file
        /// stays null until the style is saved.
        /// </summary>
        public static ObsalorBurnStyle From(ModuleObsalorBurn m, string name)
        {
            return new ObsalorBurnStyle
            {
                name = name,
                sootR = m.sootR, sootG = m.sootG, sootB = m.sootB,
                temperIntensity = m.temperIntensity, sharpness = m.sharpness, streak = m.streak,
                noiseScale = m.noiseScale, pattern = m.pattern, bleach = m.bleach, matte = m.matte,
                tileSize = m.tileSize, tileLeak = m.tileLeak, tileBroken = m.tileBroken,
                tileLength = m.tileLength, tileFan = m.tileFan, tileEdgeWear = m.tileEdgeWear,
                tileStyle = m.tileStyle,
            };
        }

        /// <summary>
        /// Writes the same settings back; name and file are not used, so any style can be applied
        /// however it was made.
        /// </summary>
        public void ApplyTo(ModuleObsalorBurn m)
        {
            m.sootR = sootR; m.sootG = sootG; m.sootB = sootB;
            m.temperIntensity = temperIntensity; m.sharpness = sharpness; m.streak = streak;
            m.noiseScale = noiseScale; m.pattern = pattern; m.bleach = bleach; m.matte = matte;
            m.tileSize = tileSize; m.tileLeak = tileLeak; m.tileBroken = tileBroken;
            m.tileLength = tileLength; m.tileFan = tileFan; m.tileEdgeWear = tileEdgeWear;
            m.tileStyle = tileStyle;
        }

        /// <summary>
        /// The file path is not written, so a node read back by FromNode has no file until Load or
        /// Save sets one.
        /// </summary>
        public ConfigNode ToNode()
        {
            ConfigNode node = new ConfigNode(NodeName);
            node.AddValue("name", name);
            node.AddValue("sootR", sootR);
            node.AddValue("sootG", sootG);
            node.AddValue("sootB", sootB);
            node.AddValue("temperIntensity", temperIntensity);
            node.AddValue("sharpness", sharpness);
            node.AddValue("streak", streak);
            node.AddValue("noiseScale", noiseScale);
            node.AddValue("pattern", pattern);
            node.AddValue("bleach", bleach);
            node.AddValue("matte", matte);
            node.AddValue("tileSize", tileSize);
            node.AddValue("tileLeak", tileLeak);
            node.AddValue("tileBroken", tileBroken);
            node.AddValue("tileLength", tileLength);
            node.AddValue("tileFan", tileFan);
            node.AddValue("tileEdgeWear", tileEdgeWear);
            node.AddValue("tileStyle", tileStyle);
            return node;
        }

        public static ObsalorBurnStyle FromNode(ConfigNode n)
        {
            // A null node, as from a file without the preset node, yields null, which Load reports
            // as ignored.
            if (n == null) return null;
            // Valeurs par defaut : un nombre absent ne rate pas le preregle.
            ObsalorBurnStyle s = new ObsalorBurnStyle
            {
                sootR = 0.05f, sootG = 0.048f, sootB = 0.045f,
                temperIntensity = 0.15f, sharpness = 1.3f, streak = 1f,
                noiseScale = 3f, matte = true, tileSize = 0.25f, tileLeak = 0.16f,
                tileBroken = 0.01f, tileLength = 1.5f, tileFan = 6f, tileEdgeWear = 1f,
            };
            // Cleaned the same way Save cleans names, so a name made only of invalid characters or
            // spaces becomes empty.
            s.name = ObsalorUserPresets.CleanName(n.GetValue("name"));
            if (string.IsNullOrEmpty(s.name)) return null; // preregle sans nom, inutilisable
            // Each TryGetValue keeps the default when its key is absent; pattern, bleach and
            // tileStyle are not in the initializer, so they fall back to 0.
            n.TryGetValue("sootR", ref s.sootR);
            n.TryGetValue("sootG", ref s.sootG);
            n.TryGetValue("sootB", ref s.sootB);
            n.TryGetValue("temperIntensity", ref s.temperIntensity);
            n.TryGetValue("sharpness", ref s.sharpness);
            n.TryGetValue("streak", ref s.streak);
            n.TryGetValue("noiseScale", ref s.noiseScale);
            n.TryGetValue("pattern", ref s.pattern);
            n.TryGetValue("bleach", ref s.bleach);
            n.TryGetValue("matte", ref s.matte);
            n.TryGetValue("tileSize", ref s.tileSize);
            n.TryGetValue("tileLeak", ref s.tileLeak);
            n.TryGetValue("tileBroken", ref s.tileBroken);
            n.TryGetValue("tileLength", ref s.tileLength);
            n.TryGetValue("tileFan", ref s.tileFan);
            n.TryGetValue("tileEdgeWear", ref s.tileEdgeWear);
            n.TryGetValue("tileStyle", ref s.tileStyle);
            return s;
        }
    }

    /// <summary>
    /// Les preregles eux-memes : un .cfg par preregle dans PluginData/Presets.
    /// </summary>
    public static class ObsalorUserPresets
    {
        /// <summary>Dossier des preregles, relatif a la racine du jeu.</summary>
        public const string Folder = "GameData/Obsalor/PluginData/Presets/";

        /// <summary>
        /// Null until the first All access or Load; Save and Delete reach it through Find, which
        /// loads it first.
        /// </summary>
        static List<ObsalorBurnStyle> presets;

        /// <summary>Appele quand la liste a change (enregistrement, suppression, relecture).</summary>
        public static event Action Changed;

        public static string Directory
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, Folder); }
        }

        /// <summary>
        /// Loads on first access and returns the live cache, not a copy.
        /// </summary>
        public static IList<ObsalorBurnStyle> All
        {
            get
            {
                if (presets == null) Load();
                return presets;
            }
        }

        /// <summary>
        /// Names come out in the list's sorted order.
        /// </summary>
        public static List<string> Names()
        {
            IList<ObsalorBurnStyle> all = All;
            List<string> names = new List<string>(all.Count);
            for (int i = 0; i < all.Count; i++) names.Add(all[i].name);
            return names;
        }

        /// <summary>
        /// Matching ignores case, so "Foo" finds a preset stored as "foo"; stored names are never
        /// empty, so null or empty matches nothing.
        /// </summary>
        public static ObsalorBurnStyle Find(string name)
        {
            IList<ObsalorBurnStyle> all = All;
            for (int i = 0; i < all.Count; i++)
                if (string.Equals(all[i].name, name, StringComparison.OrdinalIgnoreCase)) return all[i];
            return null;
        }

        /// <summary>
        /// Rebuilds the list from scratch and replaces the cache; a missing folder gives an empty
        /// list, and Changed fires in every case.
        /// </summary>
        public static void Load()
        {
            List<ObsalorBurnStyle> loaded = new List<ObsalorBurnStyle>();
            string dir = Directory;
            if (System.IO.Directory.Exists(dir))
            {
                string[] files = System.IO.Directory.GetFiles(dir, "*.cfg");
                // Sorting the paths fixes the load order, so when two files share a name ignoring
                // case, the first path in this order is kept.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string f in files)
                {
                    try
                    {
                        // Errors in one file are logged and that file is skipped, so one bad
                        // preset does not stop the rest.
                        ConfigNode root = ConfigNode.Load(f);
                        ObsalorBurnStyle style = ObsalorBurnStyle.FromNode(root != null
                            ? root.GetNode(ObsalorBurnStyle.NodeName) : null);
                        if (style == null)
                        {
                            ObsalorBootstrap.Log("Preregle ignore (pas de noeud " + ObsalorBurnStyle.NodeName
                                + " ou pas de nom) : " + f);
                            continue;
                        }
                        if (loaded.Exists(p => string.Equals(p.name, style.name, StringComparison.OrdinalIgnoreCase)))
                        {
                            ObsalorBootstrap.Log("Preregle en double ignore : " + f);
                            continue;
                        }
                        // Recording the source path lets Save overwrite and Delete remove this
                        // exact file even when its file name differs from the preset name.
                        style.file = f;
                        loaded.Add(style);
                    }
                    catch (Exception e)
                    {
                        ObsalorBootstrap.Log("Preregle illisible " + f + " : " + e.Message);
                    }
                }
            }
            presets = loaded;
            SortAndNotify();
        }

        public static bool Save(ObsalorBurnStyle style)
        {
            // Cleans the caller's own object in place, so after a save style.name holds the stored
            // spelling.
            style.name = CleanName(style.name);
            if (string.IsNullOrEmpty(style.name)) return false;
            // Matched ignoring case, so saving "Foo" over "foo" replaces the entry and takes the
            // new spelling; the existing preset's own file is rewritten, whatever its name.
            ObsalorBurnStyle existing = Find(style.name);
            string path = existing != null ? existing.file : FileFor(style.name);
            try
            {
                // The folder is created on demand before the write.
                System.IO.Directory.CreateDirectory(Directory);
                ConfigNode root = new ConfigNode();
                root.AddNode(style.ToNode());
                // A failed write returns false without logging and leaves the list unchanged.
                if (!root.Save(path, "Preregle de brulure Obsalor")) return false;
            }
            catch (Exception e)
            {
                ObsalorBootstrap.Log("Enregistrement du preregle '" + style.name + "' impossible : " + e.Message);
                return false;
            }
            // The list changes only after the file is written; the old entry is removed first, so
            // each name has a single entry before re-sorting.
            style.file = path;
            if (existing != null) presets.Remove(existing);
            presets.Add(style);
            SortAndNotify();
            return true;
        }

        public static bool Delete(string name)
        {
            ObsalorBurnStyle style = Find(name);
            if (style == null) return false;
            try
            {
                // A preset whose file is already gone, or was never recorded, is still removed
                // from the list, since File.Exists returns false for both.
                string path = style.file;
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e)
            {
                ObsalorBootstrap.Log("Suppression du preregle '" + name + "' impossible : " + e.Message);
                return false;
            }
            presets.Remove(style);
            SortAndNotify();
            return true;
        }

        /// <summary>Enleve les caracteres interdits dans un nom de fichier et coupe a 40 caracteres.</summary>
        public static string CleanName(string raw)
        {
            // Null becomes empty, which callers treat as no usable name.
            if (raw == null) return "";
            char[] bad = Path.GetInvalidFileNameChars();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(raw.Length);
            foreach (char c in raw)
                if (Array.IndexOf(bad, c) < 0 && !char.IsControl(c)) sb.Append(c);
            string cleaned = sb.ToString().Trim();
            // Trimmed again after the cut, so a prefix ending in spaces comes out shorter.
            // Example: 38 letters, two spaces and more text yield the 38 letters.
            if (cleaned.Length > 40) cleaned = cleaned.Substring(0, 40).Trim();
            return cleaned;
        }

        static string FileFor(string name)
        {
            // Expects a cleaned name, which has no path separators, so the file lands directly in
            // the presets folder.
            return Path.Combine(Directory, name + ".cfg");
        }

        static void SortAndNotify()
        {
            // Sorts before notifying so handlers always see the ordered list; the handler is
            // copied to a local before the null test.
            presets.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            Action handler = Changed;
            if (handler != null) handler();
        }

        public static void CopyToClipboard(ObsalorBurnStyle style)
        {
            // The clipboard gets the same node text a file would hold, without the file path.
            GUIUtility.systemCopyBuffer = style.ToNode().ToString();
        }

        /// <summary>Le preregle dans le presse-papiers, ou null.</summary>
        public static ObsalorBurnStyle FromClipboard()
        {
            string text = GUIUtility.systemCopyBuffer;
            // A plain text check rejects clipboard contents that cannot hold a preset before any
            // parsing.
            if (string.IsNullOrEmpty(text) || text.IndexOf(ObsalorBurnStyle.NodeName, StringComparison.Ordinal) < 0)
                return null;
            try
            {
                ConfigNode root = ConfigNode.Parse(text);
                if (root == null) return null;
                // The parsed root may be the preset node itself or a wrapper containing it, so
                // both shapes are accepted; a missing node or name gives null.
                return ObsalorBurnStyle.FromNode(root.name == ObsalorBurnStyle.NodeName
                    ? root : root.GetNode(ObsalorBurnStyle.NodeName));
            }
            catch (Exception e)
            {
                ObsalorBootstrap.Log("Presse-papiers illisible : " + e.Message);
                return null;
            }
        }

        public static void OpenFolder()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                // Backslashes become forward slashes to build a file URL from the full path.
                string full = Path.GetFullPath(Directory).Replace('\\', '/');
                Application.OpenURL("file:///" + full);
            }
            catch (Exception e)
            {
                ObsalorBootstrap.Log("Ouverture du dossier des preregles impossible : " + e.Message);
            }
        }
    }
}
