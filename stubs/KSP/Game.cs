// Stand-in for the game's scenes, events, editor, input locks, database and localization: what the
// plug-in and its host call, doing the real bookkeeping and drawing nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Only two startups exist here; KSP's KSPAddon.Startup has more, such as Instantly,
    /// SpaceCentre and Flight.
    /// </summary>
    public enum Startup { MainMenu, EditorAny }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum ConstructionEventType { PartCreated, PartAttached, PartDetached, PartDeleted }

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) => handlers.Add(handler);
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data1, T2 data2);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) => handlers.Add(handler);
    public void Remove(OnEvent handler) => handlers.Remove(handler);
    public void Fire(T1 data1, T2 data2) { foreach (OnEvent h in handlers.ToArray()) h(data1, data2); }
}

public static class GameEvents
{
    public static readonly EventData<ConstructionEventType, Part> onEditorPartEvent = new EventData<ConstructionEventType, Part>();
    public static readonly EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

public static class HighLogic
{
    static readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();
    static readonly HashSet<Type> startedOnce = new HashSet<Type>();

    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static GUISkin Skin { get; } = new GUISkin { name = "KSP window" };

    /// <summary>Announces the scene, destroys the previous scene's addons, then starts the KSPAddon classes of the loaded assemblies for the new one.</summary>
    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        foreach (MonoBehaviour addon in addons) Object.DestroyImmediate(addon.gameObject);
        addons.Clear();
        LoadedScene = scene;
        EditorLogic.fetch = scene == GameScenes.EDITOR ? new EditorLogic() : null;
        foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
            foreach (Type t in a.assembly.GetTypes())
            {
                KSPAddon addon = t.GetCustomAttribute<KSPAddon>();
                if (addon == null || SceneOf(addon.startup) != scene || (addon.once && !startedOnce.Add(t))) continue;
                addons.Add((MonoBehaviour)new GameObject(t.Name).AddComponent(t));
            }
    }

    static GameScenes SceneOf(KSPAddon.Startup startup) =>
        startup == KSPAddon.Startup.MainMenu ? GameScenes.MAINMENU : GameScenes.EDITOR;
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public class EditorLogic
{
    public static EditorLogic fetch;
    public ShipConstruct ship = new ShipConstruct();
    public static Part RootPart => fetch != null && fetch.ship.parts.Count > 0 ? fetch.ship.parts[0] : null;
}

public static class PartGeometryUtil
{
    /// <summary>The world box around the part's active renderers.</summary>
    public static Bounds GetPartRendererBound(Part part)
    {
        Renderer[] renderers = part.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return new Bounds(part.transform.position, Vector3.zero);
        Bounds b = renderers[0].bounds;
        foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
        return b;
    }
}

[Flags]
public enum ControlTypes : ulong { EDITOR_UI = 1, EDITOR_LOCK = 2 }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) => lockStack[lockID] = locks;
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
}

public static class MonoUtilities
{
    // The part action window is not drawn here, so there is nothing to refresh.
    public static void RefreshPartContextWindow(Part part) { }
}

public static class KSPUtil
{
    /// <summary>The game folder, set by the host.</summary>
    public static string ApplicationRootPath { get; set; } = "";
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public readonly Assembly assembly;
        public LoadedAssembly(Assembly assembly) { this.assembly = assembly; }
    }
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    /// <summary>Reads the top-level nodes of every .cfg under the game's GameData.</summary>
    public void Load()
    {
        nodes.Clear();
        string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (!Directory.Exists(gameData)) return;
        string[] files = Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string f in files)
            foreach (ConfigNode n in ConfigNode.Load(f).GetNodes()) Add(n);
    }

    /// <summary>Adds one top-level node, as if read from a file.</summary>
    public void Add(ConfigNode node)
    {
        nodes.Add(node);
        KSP.Localization.Localizer.table = null;
    }

    public ConfigNode[] GetConfigNodes(string typeName) => nodes.FindAll(n => n.name == typeName).ToArray();
}

namespace KSP.Localization
{
    public static class Localizer
    {
        internal static Dictionary<string, string> table;

        /// <summary>The en-us text of a #LOC key with &lt;&lt;1&gt;&gt;, &lt;&lt;2&gt;&gt;... filled in; an unknown key comes back as it is.</summary>
        public static string Format(string template, params object[] args)
        {
            if (table == null)
            {
                table = new Dictionary<string, string>();
                foreach (ConfigNode loc in GameDatabase.Instance.GetConfigNodes("Localization"))
                    foreach (ConfigNode lang in loc.GetNodes("en-us"))
                        foreach (ConfigNode.Value v in lang.values)
                            table[v.name] = v.value.Replace("\\n", "\n");
            }
            string text = table.TryGetValue(template, out string found) ? found : template;
            for (int i = 0; i < args.Length; i++) text = text.Replace("<<" + (i + 1) + ">>", Convert.ToString(args[i]));
            return text;
        }
    }
}
