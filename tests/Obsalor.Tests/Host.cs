using System;
using System.IO;
using Obsalor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Does the game's part for the tests: a fresh game folder and database, the editor, and parts.
static class Host
{
    public static string Root;

    public static void Editor(params string[] configs)
    {
        Root = Path.Combine(Path.GetTempPath(), "obsalor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "GameData"));
        KSPUtil.ApplicationRootPath = Root;
        if (AssemblyLoader.loadedAssemblies.Count == 0)
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(ModuleObsalorBurn).Assembly));
        GameDatabase.Instance.Load();
        foreach (string c in configs) GameDatabase.Instance.Add(ConfigNode.Parse(c));
        ObsalorUserPresets.Load();
        HighLogic.LoadScene(GameScenes.EDITOR);
        PlayerLoop.Frame();
    }

    /// <summary>A part with a burn module built from the given MODULE text, put on the ship as the editor does.</summary>
    public static ModuleObsalorBurn Part(string module = "MODULE { name = ModuleObsalorBurn }")
    {
        Part part = new GameObject("part").AddComponent<Part>();
        part.partInfo.name = "part" + EditorLogic.fetch.ship.parts.Count;
        part.AddModule(ConfigNode.Parse(module));
        EditorLogic.fetch.ship.parts.Add(part);
        GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartCreated, part);
        return part.FindModuleImplementing<ModuleObsalorBurn>();
    }
}
