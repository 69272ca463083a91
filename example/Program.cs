// The game's part for a run of the plug-in: loads GameData and the example's configs, registers
// the plug-in and the stand-in mods, starts the addons by scene, builds an editor ship from PART
// nodes and takes typed commands, one a line (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.Localization;
using Obsalor;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Points the game at a folder, fills GameDatabase from its GameData and then from the .cfg files
/// beside this program, and registers three assemblies so scenes can start their KSPAddon classes
/// and parts can find their module types. It loads MAINMENU and then EDITOR, then reads standard
/// input one line at a time and sends each line to Run by its first word. An exception from a
/// command is printed, and reading goes on. Parts live in EditorLogic.fetch.ship.parts and are
/// given by 1-based numbers. Most commands that act run PlayerLoop.Frame before printing, so the
/// addons and windows have reacted to the input.
/// </summary>
static class Program
{
    /// <summary>
    /// One DecalState per part, created on the first drive command for that part and passed again
    /// on every later one; entries are never removed.
    /// </summary>
    static readonly Dictionary<Part, ObsalorTiledShield.DecalState> decals = new Dictionary<Part, ObsalorTiledShield.DecalState>();
    /// <summary>
    /// Invariant culture, so numbers read and print with a dot as the decimal sign on any machine.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static void Main(string[] args)
    {
        // A first argument chooses the game folder; with no argument, RepoRoot searches upward
        // from this program.
        string root = args.Length > 0 ? args[0] : RepoRoot();
        KSPUtil.ApplicationRootPath = Path.GetFullPath(root);
        GameDatabase.Instance.Load();
        // These nodes are added after GameData's, so they come later in GetConfigNodes. If both
        // define a PART of the same name, AddPart's FirstOrDefault picks the GameData one.
        foreach (string cfg in Directory.GetFiles(AppContext.BaseDirectory, "*.cfg"))
            foreach (ConfigNode node in ConfigNode.Load(cfg).GetNodes()) GameDatabase.Instance.Add(node);
        // HighLogic.LoadScene looks for addons only in loadedAssemblies, and Part.AddModule looks
        // for module types there, so an assembly not listed here can do neither.
        foreach (Type t in new[] { typeof(ObsalorBootstrap), typeof(Atmosphere.CloudsManager), typeof(AblatorDecals.ModuleAblativeDecal) })
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(t.Assembly));
        Console.WriteLine("game folder: " + KSPUtil.ApplicationRootPath);
        // MAINMENU is loaded first, so its addons start and get one frame before EDITOR loads and
        // destroys them.
        Load("MAINMENU");
        Load("EDITOR");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped, so a command script can hold
            // comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // rest keeps everything after the first word, with its inner spaces; for example
            // "click Apply all" gives "Apply all".
            string rest = line.Substring(w[0].Length).Trim();
            // A bad number, a missing argument (index out of range) or a failing command throws,
            // and the loop reports it and reads the next line.
            try { Run(w, rest); }
            catch (Exception e) { Console.WriteLine("can't do that: " + e.Message); }
        }
    }

    static void Run(string[] w, string rest)
    {
        switch (w[0])
        {
            case "part": AddPart(rest); break;
            // The words after the part number are joined with single spaces, so the text is
            // compared after runs of spaces have become one.
            case "menu": Menu(PartAt(w[1]), string.Join(" ", w.Skip(2))); break;
            case "click":
                PlayerLoop.Click(rest);
                PlayerLoop.Frame();
                // LastClickHit tells whether anything on screen took the queued click during that
                // frame.
                Console.WriteLine(PlayerLoop.LastClickHit ? "clicked " + rest : "no button, cell or grid cell '" + rest + "' on screen");
                break;
            case "pad":
                PlayerLoop.Press(new Vector2(Number(w[1]), Number(w[2])));
                PlayerLoop.Frame();
                break;
            case "slider":
                // w[1] is an integer and w[2] the value, given to the window whose title is the
                // localized preview title.
                PlayerLoop.Slide(Localizer.Format("#LOC_Obsalor_Preview_Title"), int.Parse(w[1]), Number(w[2]));
                PlayerLoop.Frame();
                break;
            case "mouse":
                // Mouse y counts up from the bottom of the screen; Screen prints each window's
                // range in these coordinates.
                Input.mousePosition = new Vector3(Number(w[1]), Number(w[2]), 0f);
                PlayerLoop.Frame();
                break;
            case "wait":
                // Frames of 0.02 s until the time is used up, so the wait is rounded up to a whole
                // frame. "wait 0.05" runs frames at t = 0.05, 0.03 and 0.01, which is three frames
                // or 0.06 s. Zero or a negative value runs no frame.
                for (float t = Number(w[1]); t > 0f; t -= 0.02f) PlayerLoop.Frame(0.02f);
                break;
            case "screen":
                PlayerLoop.Frame();
                Screen();
                break;
            case "parts": Parts(); break;
            case "scene": Load(w[1]); break;
            case "storm":
                // Each storm command makes a new body object named by the word; bodies are not
                // reused.
                CelestialBody body = new GameObject(w[1]).AddComponent<CelestialBody>();
                body.bodyName = w[1];
                Console.WriteLine("storm visibility: " + ObsalorStorms.Intensity(body, new Vector3(Number(w[2]), Number(w[3]), Number(w[4]))).ToString("0.###", Inv));
                break;
            case "tiles": Tiles(PartAt(w[1])); break;
            // Any word other than "on" passes false.
            case "drive": Drive(PartAt(w[1]), w[2] == "on"); break;
            default: Console.WriteLine("unknown command '" + w[0] + "': part, menu, click, pad, slider, mouse, wait, screen, parts, scene, storm, tiles, drive"); break;
        }
    }

    static void Load(string scene)
    {
        // Scene names are parsed without regard to case, so "editor" works; an unknown name throws
        // and Main reports it.
        HighLogic.LoadScene((GameScenes)Enum.Parse(typeof(GameScenes), scene, true));
        PlayerLoop.Frame();
        Console.WriteLine("scene " + HighLogic.LoadedScene);
    }

    // The part from its PART node, a placeholder box for its model, stacked under the ship's last
    // part, and put on the ship as the editor does.
    static void AddPart(string name)
    {
        // Only the EDITOR scene sets EditorLogic.fetch, and the ship lives on it.
        if (EditorLogic.fetch == null) throw new InvalidOperationException("not in the editor");
        ConfigNode node = GameDatabase.Instance.GetConfigNodes("PART").FirstOrDefault(n => n.GetValue("name") == name)
            ?? throw new ArgumentException("no PART named " + name);
        List<Part> ship = EditorLogic.fetch.ship.parts;
        Part part = new GameObject(name).AddComponent<Part>();
        part.partInfo.name = name;
        // MODEL's scale "x, y, z" is the box size; with no MODEL node or no scale value, the box
        // is 1 by 1 by 1.
        string[] s = (node.GetNode("MODEL")?.GetValue("scale") ?? "1, 1, 1").Split(',');
        Vector3 size = new Vector3(Number(s[0]), Number(s[1]), Number(s[2]));
        // New parts stack downward. A first part 2 high gets top = 1 and a centre at 0, spanning
        // -1..1. A next part 0.5 high gets top = -1 (the lowest bound so far) and a centre at
        // -1.25, spanning -1.5..-1.
        float top = ship.Count == 0 ? size.y / 2f : ship.Min(p => PartGeometryUtil.GetPartRendererBound(p).min.y);
        part.transform.position = new Vector3(0f, top - size.y / 2f, 0f);
        var model = new GameObject("model");
        model.transform.parent = part.transform;
        model.transform.localPosition = Vector3.zero;
        model.AddComponent<MeshFilter>().sharedMesh = Box(size);
        model.AddComponent<MeshRenderer>();
        // Modules are created after the box model, so it already exists when each module is added
        // and loaded.
        foreach (ConfigNode module in node.GetNodes("MODULE")) part.AddModule(module);
        // The part joins ship.parts before the events fire, so handlers find it there; Created
        // comes before Attached.
        ship.Add(part);
        GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartCreated, part);
        GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartAttached, part);
        PlayerLoop.Frame();
        ModuleObsalorBurn burn = part.FindModuleImplementing<ModuleObsalorBurn>();
        Console.WriteLine("part " + ship.Count + ": " + name + (burn != null ? ", preset " + burn.presetName : ""));
    }

    static Mesh Box(Vector3 size)
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        return new Mesh { name = "box", vertices = v, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
    }

    static Part PartAt(string number)
    {
        List<Part> parts = EditorLogic.fetch != null ? EditorLogic.fetch.ship.parts : new List<Part>();
        // Numbers are 1-based. Outside the editor the list is empty, so every number throws, with
        // "the ship has 0".
        int i = int.Parse(number) - 1;
        if (i < 0 || i >= parts.Count) throw new ArgumentException("no part " + number + " (the ship has " + parts.Count + ")");
        return parts[i];
    }

    // Presses the part menu button whose localized name is text: a KSPEvent shown in the editor.
    static void Menu(Part part, string text)
    {
        var buttons = new List<string>();
        // Public methods only, in module order. The first exact match is called, and the search
        // stops; labels that don't match are collected only for the message.
        foreach (PartModule m in part.Modules)
            foreach (MethodInfo method in m.GetType().GetMethods())
            {
                KSPEvent e = method.GetCustomAttribute<KSPEvent>();
                if (e == null || !e.guiActiveEditor) continue;
                string label = Localizer.Format(e.guiName);
                if (label != text) { buttons.Add(label); continue; }
                // Called with no arguments, so an event method that takes parameters throws here
                // and Main reports it.
                method.Invoke(m, null);
                PlayerLoop.Frame();
                Console.WriteLine("pressed '" + text + "' in the menu of " + part.partInfo.name);
                return;
            }
        Console.WriteLine("no button '" + text + "' in the menu of " + part.partInfo.name + "; it has: " + string.Join(", ", buttons));
    }

    static void Screen()
    {
        if (PlayerLoop.Windows.Count == 0) Console.WriteLine("(no window)");
        foreach (PlayerLoop.WindowShot shot in PlayerLoop.Windows)
        {
            Rect r = shot.Rect;
            // GUI rects count y down from the top, and mouse y counts up from the bottom. On a
            // 1080-high screen, a window at y 100 and 200 high covers mouse y 780..980.
            Console.WriteLine("== " + shot.Title + " == at " + r.x + "," + r.y + " size " + r.width + "x" + r.height
                + " (mouse " + r.x + ".." + (r.x + r.width) + ", " + (UnityEngine.Screen.height - r.y - r.height) + ".." + (UnityEngine.Screen.height - r.y) + ")");
            foreach (string text in shot.Lines) Console.WriteLine("  " + text);
        }
        Console.WriteLine("input locks: " + (InputLockManager.lockStack.Count == 0 ? "none"
            : string.Join(", ", InputLockManager.lockStack.Select(l => l.Key + " (" + l.Value + ")"))));
    }

    static void Parts()
    {
        List<Part> parts = EditorLogic.fetch != null ? EditorLogic.fetch.ship.parts : new List<Part>();
        if (parts.Count == 0) Console.WriteLine("(no part)");
        for (int i = 0; i < parts.Count; i++)
        {
            ModuleObsalorBurn m = parts[i].FindModuleImplementing<ModuleObsalorBurn>();
            // Parts without the burn module print only their number and name; the numbers are the
            // ones PartAt takes.
            if (m == null) { Console.WriteLine((i + 1) + " " + parts[i].partInfo.name); continue; }
            Console.WriteLine((i + 1) + " " + parts[i].partInfo.name + ": preset " + m.presetName + ", shield " + m.tileShield
                + ", trigger " + m.affectedBy + (m.BurnEnabled ? "" : " (no burn)"));
            Console.WriteLine("    soot " + F(m.sootR, m.sootG, m.sootB) + " temper " + F(m.temperIntensity) + " sharpness " + F(m.sharpness)
                + " streak " + F(m.streak) + " noise " + F(m.noiseScale) + " pattern " + F(m.pattern) + " bleach " + F(m.bleach) + " matte " + m.matte);
            Console.WriteLine("    tiles size " + F(m.tileSize) + " leak " + F(m.tileLeak) + " broken " + F(m.tileBroken) + " length " + F(m.tileLength)
                + " fan " + F(m.tileFan) + " edge wear " + F(m.tileEdgeWear) + " style " + F(m.tileStyle));
        }
    }

    static void Tiles(Part part)
    {
        PartModule decal = ObsalorTiledShield.DecalOf(part);
        if (decal == null) { Console.WriteLine(part.partInfo.name + " has no tile decal (or Procedural Tiled Heatshield is absent)"); return; }
        var tiles = new List<Renderer>();
        ObsalorTiledShield.CollectTiles(decal, tiles);
        Console.WriteLine(tiles.Count + " tile renderers on " + part.partInfo.name);
        foreach (Renderer r in tiles)
            Console.WriteLine("  " + r.name + ": " + r.GetComponent<MeshFilter>().sharedMesh.vertexCount / 4 + " tiles, tile renderer "
                + ObsalorTiledShield.IsTileRenderer(r) + ", colour " + r.sharedMaterials[0].GetColor("_Color")
                + ", streaks " + (r.transform.Find("AblativeDecalStreaks").GetComponent<Renderer>().forceRenderingOff ? "hidden" : "shown"));
    }

    static void Drive(Part part, bool suppress)
    {
        PartModule decal = ObsalorTiledShield.DecalOf(part) ?? throw new ArgumentException(part.partInfo.name + " has no tile decal");
        // The same state object goes to every Drive call for this part, so on and off act on one
        // shared state.
        if (!decals.TryGetValue(part, out ObsalorTiledShield.DecalState state)) decals[part] = state = new ObsalorTiledShield.DecalState();
        ObsalorTiledShield.Drive(decal, state, suppress);
        Console.WriteLine("burn of Procedural Tiled Heatshield " + (state.Suppressed ? "cut" : "restored") + ", weathering field "
            + (decal.Fields["weathering"].guiActiveEditor ? "shown" : "hidden"));
        Tiles(part);
    }

    /// <summary>
    /// Each value has at most three decimals, joined by slashes: F(0.1f, 0.25f, 1f) gives
    /// "0.1/0.25/1".
    /// </summary>
    static string F(params float[] values) => string.Join("/", values.Select(v => v.ToString("0.###", Inv)));
    static float Number(string text) => float.Parse(text, Inv);

    // The folder above this program's that holds GameData/Obsalor: the repo root.
    static string RepoRoot()
    {
        for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "GameData", "Obsalor"))) return d.FullName;
        // If no folder above this program holds GameData/Obsalor, the current directory is used.
        return Directory.GetCurrentDirectory();
    }
}
