// Stand-in for the game's scene, save and settings API (attributes, HighLogic, Game,
// GameParameters, GamePersistence, ScenarioModule, GameEvents, KSPUtil and the other static
// services that src/ calls), written for this project from what src/ calls; not the game's code.
// A scene change destroys the scene's objects and creates the [KSPAddon] classes of the new scene.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// The host must call HighLogic.AddMod first. Until then, addons, scenarios and custom parameter
/// nodes are not found by the reflection scans in RunAddons, LoadScenarios and
/// GameParameters(ConfigNode). LoadScene runs in this order: it saves the live scenarios into their
/// ProtoScenarioModules, clears the scene, fires SceneLoading, reloads the scenarios for the new
/// scene, then creates its addons. A game's state reaches a .sfs file through Game.ToNode, which
/// refreshes the scenarios first. Reading it back through FromNode leaves the scenarios as bare
/// ConfigNodes until a scene load attaches modules to them.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, MainMenu = 2, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, EveryScene = 12 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName = "", guiUnits = "", guiFormat = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveEditor, guiActiveUnfocused, externalToEVAOnly, active = true;
    public float unfocusedRange = 2f;
    public string guiName = "";
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public enum KSPActionType { Activate, Deactivate }
public class KSPActionParam
{
    public KSPActionType type;
    public KSPActionParam(KSPActionType type) { this.type = type; }
}

public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8 }
public enum ScenarioCreationOptions { None = 0, AddToAllGames = 0x7FE }

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions options, params GameScenes[] scenes) { createOptions = options; tgtScenes = scenes; }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public class ProtoScenarioModule
{
    public string moduleName;
    public ConfigNode moduleValues = new ConfigNode("SCENARIO");
    public List<GameScenes> targetScenes = new List<GameScenes>();
    public ScenarioModule moduleRef;
    public ConfigNode GetData() => moduleRef != null ? Game.Save(this) : moduleValues;
}

public enum EditorFacility { None, VAB, SPH }

public enum SaveMode { OVERWRITE, APPEND, ABORT }

public class GameParameters
{
    public enum GameMode { ANY = 0, SANDBOX = 1, CAREER = 2, SCIENCE = 4 }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomParameterUI : Attribute
    {
        public string title, toolTip = "";
        public CustomParameterUI(string title) { this.title = title; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomFloatParameterUI : CustomParameterUI
    {
        public float minValue, maxValue;
        public int stepCount;
        public string displayFormat = "N1";
        public CustomFloatParameterUI(string title) : base(title) { }
    }

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string DisplaySection { get; }
        public abstract string Section { get; }
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }

        IEnumerable<FieldInfo> Options => GetType().GetFields().Where(f => f.GetCustomAttribute<CustomParameterUI>() != null);

        public void Save(ConfigNode node)
        {
            foreach (FieldInfo f in Options) node.AddValue(f.Name, f.GetValue(this));
        }

        public void Load(ConfigNode node)
        {
            foreach (FieldInfo f in Options)
            {
                string v = node.GetValue(f.Name);
                if (v == null) continue;
                object value = f.FieldType.IsEnum ? Enum.Parse(f.FieldType, v) : Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture);
                f.SetValue(this, value);
            }
        }
    }

    public class CareerParams { public float ScienceGainMultiplier = 1f; }

    public CareerParams Career = new CareerParams();
    readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();

    public T CustomParams<T>() where T : CustomParameterNode, new()
    {
        if (!custom.TryGetValue(typeof(T), out CustomParameterNode n)) custom[typeof(T)] = n = new T();
        return (T)n;
    }

    public void Save(ConfigNode node)
    {
        node.AddNode("CAREER").AddValue("ScienceGainMultiplier", Career.ScienceGainMultiplier);
        foreach (var kv in custom) kv.Value.Save(node.AddNode(kv.Key.Name));
    }

    public GameParameters() { }

    public GameParameters(ConfigNode node)
    {
        string g = node.GetNode("CAREER")?.GetValue("ScienceGainMultiplier");
        if (g != null) Career.ScienceGainMultiplier = float.Parse(g, CultureInfo.InvariantCulture);
        foreach (Type t in HighLogic.ModTypes().Where(t => typeof(CustomParameterNode).IsAssignableFrom(t) && !t.IsAbstract))
        {
            ConfigNode n = node.GetNode(t.Name);
            if (n == null) continue;
            var p = (CustomParameterNode)Activator.CreateInstance(t);
            p.Load(n);
            custom[t] = p;
        }
    }
}

public class KerbalRoster
{
    public readonly List<ProtoCrewMember> Crew = new List<ProtoCrewMember> { new ProtoCrewMember { name = "Jebediah Kerman" } };
    /// <summary>
    /// The craft is ignored, and the result is at most one kerbal: the first one on the roster. The
    /// game fills the craft's crew seats from the available crew.
    /// </summary>
    public VesselCrewManifest DefaultCrewForVessel(ConfigNode craft) => new VesselCrewManifest { crew = Crew.Take(1).ToList() };
}

public class ProtoCrewMember { public string name; public override string ToString() => name; }
public class VesselCrewManifest { public List<ProtoCrewMember> crew = new List<ProtoCrewMember>(); }

public class Game
{
    public enum Modes { SANDBOX = 0, CAREER = 1, SCIENCE_SANDBOX = 2 }
    public string Title = "";
    public Modes Mode;
    public GameParameters Parameters = new GameParameters();
    public KerbalRoster CrewRoster = new KerbalRoster();
    public List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
    public GameScenes startScene = GameScenes.SPACECENTER;

    /// <summary>Saves every live scenario's state into its ProtoScenarioModule.</summary>
    public Game Updated()
    {
        foreach (ProtoScenarioModule p in scenarios)
            if (p.moduleRef != null) p.moduleValues = Save(p);
        return this;
    }

    /// <summary>Loads the game into its start scene.</summary>
    public void Start() { HighLogic.CurrentGame = this; HighLogic.LoadScene(startScene); }

    internal static ConfigNode Save(ProtoScenarioModule p)
    {
        var n = new ConfigNode("SCENARIO");
        n.AddValue("name", p.moduleName);
        p.moduleRef.OnSave(n);
        return n;
    }

    public ConfigNode ToNode()
    {
        Updated();
        var game = new ConfigNode("GAME");
        game.AddValue("Title", Title);
        game.AddValue("Mode", Mode);
        Parameters.Save(game.AddNode("PARAMETERS"));
        foreach (ProtoScenarioModule p in scenarios) game.AddNode(p.moduleValues.CreateCopy()).name = "SCENARIO";
        return game;
    }

    public static Game FromNode(ConfigNode game)
    {
        var g = new Game { Title = game.GetValue("Title") ?? "", Mode = (Modes)Enum.Parse(typeof(Modes), game.GetValue("Mode") ?? "SANDBOX") };
        ConfigNode pars = game.GetNode("PARAMETERS");
        if (pars != null) g.Parameters = new GameParameters(pars);
        foreach (ConfigNode s in game.GetNodes("SCENARIO"))
            g.scenarios.Add(new ProtoScenarioModule { moduleName = s.GetValue("name"), moduleValues = s });
        return g;
    }
}

public static class GamePersistence
{
    public static Game CreateNewGame(string name, Game.Modes mode, GameParameters pars, string flag, GameScenes start, EditorFacility editor)
        => new Game { Title = name, Mode = mode, Parameters = pars ?? new GameParameters(), startScene = start };

    /// <summary>Writes saves/&lt;folder&gt;/&lt;name&gt;.sfs under the game folder.</summary>
    public static string SaveGame(Game g, string name, string folder, SaveMode mode)
    {
        string dir = Path.Combine(KSPUtil.ApplicationRootPath, "saves", folder);
        Directory.CreateDirectory(dir);
        var root = new ConfigNode();
        root.AddNode(g.ToNode());
        string path = Path.Combine(dir, name + ".sfs");
        // The mode argument is ignored, so an existing save with this name is always replaced. In
        // the game, ABORT leaves an existing save untouched.
        root.Save(path);
        return name;
    }

    public static Game LoadGame(string name, string folder)
    {
        ConfigNode root = ConfigNode.Load(Path.Combine(KSPUtil.ApplicationRootPath, "saves", folder, name + ".sfs"));
        ConfigNode game = root?.GetNode("GAME");
        return game != null ? Game.FromNode(game) : null;
    }
}

/// <summary>The game's scene manager. StartGame and the scene loads create each scene's addons and scenarios.</summary>
public static class HighLogic
{
    public static Game CurrentGame { get; set; }
    public static string SaveFolder { get; set; } = "";
    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static GUISkin UISkin { get; } = new GUISkin();

    static readonly HashSet<Type> startedOnce = new HashSet<Type>();
    static readonly List<Assembly> mods = new List<Assembly>();

    /// <summary>Called by the host with the mod assemblies it loaded.</summary>
    public static void AddMod(Assembly a) { if (!mods.Contains(a)) mods.Add(a); }
    internal static IEnumerable<Type> ModTypes() => mods.SelectMany(a => a.GetTypes());

    /// <summary>Host side: the Instantly step of loading, before the main menu.</summary>
    public static void StartInstantly() => RunAddons(KSPAddon.Startup.Instantly);

    /// <summary>The scene is loaded at once; the host's own setup for it runs in SceneLoading before the addons start.</summary>
    public static event Action<GameScenes> SceneLoading;

    public static void LoadScene(GameScenes scene)
    {
        if (LoadedScene != GameScenes.LOADING)
        {
            SaveScenarios();
            EngineLoop.ClearScene();
        }
        LoadedScene = scene;
        SceneLoading?.Invoke(scene);
        if (CurrentGame != null) LoadScenarios(scene);
        RunAddons(scene == GameScenes.MAINMENU ? KSPAddon.Startup.MainMenu
            : scene == GameScenes.SPACECENTER ? KSPAddon.Startup.SpaceCentre
            : scene == GameScenes.EDITOR ? KSPAddon.Startup.EditorAny
            : scene == GameScenes.FLIGHT ? KSPAddon.Startup.Flight
            : KSPAddon.Startup.TrackingStation);
    }

    static void RunAddons(KSPAddon.Startup step)
    {
        foreach (Type t in ModTypes())
        {
            KSPAddon a = t.GetCustomAttribute<KSPAddon>();
            if (a == null || (a.startup != step && a.startup != KSPAddon.Startup.EveryScene)) continue;
            if (a.once && !startedOnce.Add(t)) continue;
            new GameObject(t.Name).AddComponent(t);
        }
    }

    static void SaveScenarios() => CurrentGame?.Updated();

    static void LoadScenarios(GameScenes scene)
    {
        foreach (Type t in ModTypes())
        {
            KSPScenario s = t.GetCustomAttribute<KSPScenario>();
            if (s == null || !s.tgtScenes.Contains(scene)) continue;
            ProtoScenarioModule p = CurrentGame.scenarios.Find(m => m.moduleName == t.Name);
            if (p == null) CurrentGame.scenarios.Add(p = new ProtoScenarioModule { moduleName = t.Name, targetScenes = s.tgtScenes.ToList() });
            var m = (ScenarioModule)new GameObject(t.Name).AddComponent(t);
            p.moduleRef = m;
            m.OnLoad(p.moduleValues);
        }
    }
}

public class EventVoid
{
    readonly List<Action> handlers = new List<Action>();
    public void Add(Action a) => handlers.Add(a);
    public void Remove(Action a) => handlers.Remove(a);
    public void Fire() { foreach (Action a in handlers.ToList()) a(); }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIRnDComplexSpawn = new EventVoid();
    public static readonly EventVoid onGUIRnDComplexDespawn = new EventVoid();
    public static readonly EventVoid onHideUI = new EventVoid();
    public static readonly EventVoid onShowUI = new EventVoid();
}

public class KSPDateTimeFormatter { public int Year = 426 * 6 * 3600; public int Day = 6 * 3600; }

public static class KSPUtil
{
    /// <summary>The game's folder; the host sets it (it holds GameData/ and saves/).</summary>
    public static string ApplicationRootPath { get; set; } = AppContext.BaseDirectory;
    public static KSPDateTimeFormatter dateTimeFormatter { get; } = new KSPDateTimeFormatter();
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    /// <summary>Messages posted, newest last, for the host to read.</summary>
    public static readonly List<string> Posted = new List<string>();
    /// <summary>
    /// Duration and style are ignored, and nothing is drawn; the text is only kept in Posted and
    /// logged. The game shows the message on screen, at the style's position, for the given time.
    /// </summary>
    public static void PostScreenMessage(string text, float duration, ScreenMessageStyle style) { Posted.Add(text); Debug.Log("[screen] " + text); }
}

/// <summary>
/// This always returns false here, whatever the binding. The game reports whether the bound key is
/// held.
/// </summary>
public class KeyBinding { public bool GetKey() => false; }
public class AxisBinding { public float GetAxis() => Input.GetAxis("Mouse ScrollWheel"); }
public static class GameSettings { public static AxisBinding AXIS_MOUSEWHEEL = new AxisBinding(); }

public static class MapView { public static bool MapIsEnabled { get; set; } }

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance { get; set; }
    public CameraMode currentCameraMode = CameraMode.Flight;
}

public class FloatingOrigin : MonoBehaviour
{
    public static FloatingOrigin fetch { get; set; }
    public float thresholdSqr = 36e6f;
}
