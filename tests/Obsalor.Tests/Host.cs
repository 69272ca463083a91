using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Obsalor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Does the game's part for the tests: a fresh game folder and database, the editor, parts and clicks.
static class Host
{
    public const string P = "#LOC_Obsalor_";
    public static string Root;

    // The plug-in and both mods are loaded before anything looks them up.
    static Host()
    {
        foreach (Type t in new[] { typeof(ModuleObsalorBurn), typeof(Atmosphere.CloudsManager), typeof(AblatorDecals.ModuleAblativeDecal) })
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(t.Assembly));
    }

    /// <summary>A fresh game folder whose GameData holds these configs, and the editor entered from the space centre.</summary>
    public static void Editor(params string[] configs)
    {
        Root = Path.Combine(Path.GetTempPath(), "obsalor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "GameData"));
        File.WriteAllText(Path.Combine(Root, "GameData", "test.cfg"), "Localization\n{\nen-us\n{\n" + P + "Vessel_Current = <<1>> (<<2>> parts)\n"
            + P + "Vessel_Applied = <<1>> applied to <<2>>\n" + P + "Preview_Parts = <<1>> shown\n" + P + "Preview_Skipped = <<1>> skipped\n}\n}\n"
            + string.Join("\n", configs));
        KSPUtil.ApplicationRootPath = Root;
        GameDatabase.Instance.Load();
        ObsalorUserPresets.Load();
        Input.mousePosition = Vector3.zero;
        Scene(GameScenes.SPACECENTER);
        Scene(GameScenes.EDITOR);
    }

    public static void Scene(GameScenes scene)
    {
        HighLogic.LoadScene(scene);
        PlayerLoop.Frame();
    }

    /// <summary>A part with these MODULE bodies, put on the ship as the editor does.</summary>
    public static Part Add(params string[] modules)
    {
        Part part = new GameObject("part").AddComponent<Part>();
        part.partInfo.name = "part" + EditorLogic.fetch.ship.parts.Count;
        foreach (string m in modules) part.AddModule(ConfigNode.Parse("MODULE\n{\n" + m + "\n}"));
        EditorLogic.fetch.ship.parts.Add(part);
        GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartCreated, part);
        return part;
    }

    /// <summary>A part with a burn module having these extra field lines.</summary>
    public static ModuleObsalorBurn Part(string fields = "") =>
        Add("name = ModuleObsalorBurn\n" + fields).FindModuleImplementing<ModuleObsalorBurn>();

    /// <summary>A renderer under the part whose mesh spans min to max.</summary>
    public static Mesh Box(Component part, Vector3 min, Vector3 max)
    {
        var go = new GameObject("box");
        go.transform.parent = part.transform;
        Mesh mesh = go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { min, max } };
        go.AddComponent<MeshRenderer>();
        return mesh;
    }

    /// <summary>Presses the part menu button with this #LOC key, as the editor shows it.</summary>
    public static void Menu(Part part, string key)
    {
        foreach (PartModule m in part.Modules)
            foreach (MethodInfo method in m.GetType().GetMethods())
                if (method.GetCustomAttribute<KSPEvent>() is KSPEvent e && e.guiActiveEditor && e.guiName == P + key) method.Invoke(m, null);
        PlayerLoop.Frame();
    }

    /// <summary>What the window with this title key showed on the last frame, one line each, or null.</summary>
    public static string Screen(string title) =>
        PlayerLoop.Windows.Where(w => w.Title == P + title).Select(w => string.Join("\n", w.Lines)).FirstOrDefault();

    public static void Click(string text)
    {
        PlayerLoop.Click(text);
        PlayerLoop.Frame();
        Assert.True(PlayerLoop.LastClickHit, "no control " + text);
    }

    public static void Mouse(float x, float guiY)
    {
        Input.mousePosition = new Vector3(x, UnityEngine.Screen.height - guiY, 0f);
        PlayerLoop.Frame();
    }
}
