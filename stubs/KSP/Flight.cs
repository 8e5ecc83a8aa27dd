// Stand-in for the game's flight API (CelestialBody, Vessel, Part, PartModule, FlightGlobals,
// Planetarium, PQS, FlightCamera, TimeWarp and the space centre), written for this project from
// what src/ calls; not the game's code. A body is a sphere whose terrain height and biomes the
// host hands in; a vessel sits where its transform is.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Game behaviour is only imitated here. Terrain, biome, boarding, EVA spawn and launch come from
/// delegates that the host sets. The static fetch and Instance fields stay null until the host
/// fills them. PartModule uses reflection in two ways: its constructor turns [KSPEvent] and
/// [KSPAction] methods into Events and Actions, and Load and Save copy [KSPField] fields to and
/// from a MODULE node. Lat, lon and altitude are always worked out from the transform through
/// mainBody, not stored.
/// </summary>
public class CelestialBody : MonoBehaviour
{
    public string bodyName = "";
    public string displayName = "";
    public double Radius = 600000;
    public bool ocean;
    public float oceanAlbedoDistanceScalar, oceanAlphaDistanceScalar, oceanMaxAlbedoFog, oceanMinAlphaFogDistance;
    public PQS pqsController;
    public CelestialBodyScienceParams scienceValues = new CelestialBodyScienceParams();
    public List<string> Biomes = new List<string>();

    /// <summary>Set by the host: the terrain height above sea level at a latitude and longitude (degrees).</summary>
    public Func<double, double, double> Terrain = (lat, lon) => 0;
    /// <summary>Set by the host: the biome's name at a latitude and longitude (degrees).</summary>
    public Func<double, double, string> BiomeAt = (lat, lon) => "";

    public Vector3d position => transform.position;
    public Transform bodyTransform => transform;

    // Surface direction in the body's own frame: y to the north pole, longitude 0 on +x.
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return transform.rotation * new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo));
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) => position + GetSurfaceNVector(lat, lon) * (Radius + alt);
    public double GetAltitude(Vector3d p) => (p - position).magnitude - Radius;

    Vector3d Local(Vector3d p) => Quaternion.Inverse(transform.rotation) * (p - position);
    public double GetLatitude(Vector3d p, bool worldSpace = false) { Vector3d l = Local(p).normalized; return Math.Asin(Math.Max(-1, Math.Min(1, l.y))) * 180 / Math.PI; }
    public double GetLongitude(Vector3d p, bool worldSpace = false) { Vector3d l = Local(p); return Math.Atan2(l.z, l.x) * 180 / Math.PI; }

    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        double h = Terrain(lat, lon);
        return !allowNegative && ocean && h < 0 ? 0 : h;
    }

    public override string ToString() => bodyName;
}

public class CelestialBodyScienceParams { public float LandedDataValue = 1f, SplashedDataValue = 1f; }

/// <summary>The terrain's quad tree. The stand-in builds none: quads is null.</summary>
public class PQS : MonoBehaviour
{
    public static int cacheSideVertCount = 15;
    public PQ[] quads;
    public int maxLevel;
    public double radius = 600000;
}

public class PQ : MonoBehaviour
{
    public PQS sphereRoot;
    public PQ north, south, east, west;
    public PQ[] subNodes;
    public int subdivision;
    public bool isVisible, isSubdivided, isBuilt;
    public Vector3[] verts;
    public Vector3d positionPlanet, positionPlanetRelative, positionPlanePosition;
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32 }
    public string vesselName = "";
    public VesselType vesselType = VesselType.Ship;
    public Situations situation = Situations.LANDED;
    public CelestialBody mainBody;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool isEVA, packed;
    public Vector3 vesselSize = new Vector3(2, 3, 2);
    public double srfSpeed, staticPressurekPa = 101.325, dynamicPressurekPa, geeForce = 1, heightFromTerrain;
    public Quaternion srfRelRotation = Quaternion.identity;
    public KerbalEVA evaController;
    public List<ProtoCrewMember> crew = new List<ProtoCrewMember>();

    public bool Landed, Splashed;
    public Vector3d srf_velocity;
    public Vector3d GetWorldPos3D() => transform.position;
    // Setting one of the three moves the vessel there on its body.
    public double latitude { get => mainBody != null ? mainBody.GetLatitude(GetWorldPos3D()) : 0; set => Place(value, longitude, altitude); }
    public double longitude { get => mainBody != null ? mainBody.GetLongitude(GetWorldPos3D()) : 0; set => Place(latitude, value, altitude); }
    public double altitude { get => mainBody != null ? mainBody.GetAltitude(GetWorldPos3D()) : 0; set => Place(latitude, longitude, value); }
    void Place(double lat, double lon, double alt) { if (mainBody != null) transform.position = (Vector3)mainBody.GetWorldSurfacePosition(lat, lon, alt); }
    public List<ProtoCrewMember> GetVesselCrew() => crew;
    /// <summary>
    /// In this stub it only sets packed. The game's GoOnRails also packs the vessel's parts and
    /// takes them out of the physics simulation.
    /// </summary>
    public void GoOnRails() { packed = true; }
    public void GoOffRails() { packed = false; }

    public T FindPartModuleImplementing<T>() where T : class => FindPartModulesImplementing<T>().FirstOrDefault();
    public List<T> FindPartModulesImplementing<T>() where T : class => parts.SelectMany(p => p.Modules).OfType<T>().ToList();

    /// <summary>Host side: puts the vessel landed at a point of a body's surface.</summary>
    public void Land(CelestialBody body, double lat, double lon)
    {
        mainBody = body;
        double alt = Math.Max(body.TerrainAltitude(lat, lon, true), body.ocean ? 0 : double.MinValue);
        situation = body.ocean && body.TerrainAltitude(lat, lon, true) < 0 ? Situations.SPLASHED : Situations.LANDED;
        Landed = situation == Situations.LANDED; Splashed = !Landed;
        Vector3d at = body.GetWorldSurfacePosition(lat, lon, alt);
        Vector3d up = (at - body.position).normalized;
        transform.SetPositionAndRotation((Vector3)at, Quaternion.FromToRotation(Vector3.up, (Vector3)up));
        heightFromTerrain = 0;
    }
}

public class AvailablePart
{
    public string name = "", title = "", category = "";
    public Part partPrefab;
    public ConfigNode partConfig;
}

public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public Vessel vessel;
    public uint flightID;
    public Transform airlock;
    public bool ShieldedFromAirstream;
    public float mass = 0.1f;
    public AttachRules attachRules = new AttachRules();
    public readonly List<PartModule> Modules = new List<PartModule>();

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();
    public List<T> FindModulesImplementing<T>() where T : class => Modules.OfType<T>().ToList();
    public Transform FindModelTransform(string name) => transform.Find("model/" + name) ?? FindDeep(transform, name);
    static Transform FindDeep(Transform t, string name)
    {
        foreach (Transform c in t) { if (c.name == name) return c; Transform d = FindDeep(c, name); if (d != null) return d; }
        return null;
    }
}

public class AttachRules { public bool stack, srfAttach, allowStack, allowSrfAttach; }

public class BaseEvent
{
    public string guiName;
    public bool active = true, guiActive;
    internal Action invoke;
    public void Invoke() => invoke();
}

public class BaseEventList
{
    readonly Dictionary<string, BaseEvent> events = new Dictionary<string, BaseEvent>();
    public BaseEvent this[string name] { get => events.TryGetValue(name, out BaseEvent e) ? e : null; set => events[name] = value; }
    public IEnumerable<BaseEvent> All => events.Values;
}

public class BaseAction { public string guiName; internal Action<KSPActionParam> invoke; public void Invoke(KSPActionParam p) => invoke(p); }

public class BaseActionList
{
    readonly Dictionary<string, BaseAction> actions = new Dictionary<string, BaseAction>();
    public BaseAction this[string name] { get => actions.TryGetValue(name, out BaseAction a) ? a : null; set => actions[name] = value; }
}

public class BaseFieldList
{
    readonly object host;
    public BaseFieldList(object host) { this.host = host; }
    public object GetValue(string name) => host.GetType().GetField(name)?.GetValue(host);
    readonly Dictionary<string, BaseField> fields = new Dictionary<string, BaseField>();
    public BaseField this[string name] => fields.TryGetValue(name, out BaseField f) ? f : fields[name] = new BaseField { name = name };
}

public class BaseField { public string name; public bool guiActive = true, guiActiveEditor = true; }

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel => part != null ? part.vessel : null;
    public string moduleName => GetType().Name;
    public readonly BaseEventList Events = new BaseEventList();
    public readonly BaseActionList Actions = new BaseActionList();
    BaseFieldList fields;
    public BaseFieldList Fields => fields ??= new BaseFieldList(this);

    public PartModule()
    {
        foreach (var m in GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            var ev = (KSPEvent)Attribute.GetCustomAttribute(m, typeof(KSPEvent));
            if (ev != null && m.GetParameters().Length == 0) { var mm = m; Events[m.Name] = new BaseEvent { guiName = ev.guiName, active = ev.active, guiActive = ev.guiActive, invoke = () => mm.Invoke(this, null) }; }
            var ac = (KSPAction)Attribute.GetCustomAttribute(m, typeof(KSPAction));
            if (ac != null) { var mm = m; Actions[m.Name] = new BaseAction { guiName = ac.guiName, invoke = p => mm.Invoke(this, new object[] { p }) }; }
        }
    }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual string GetInfo() => "";

    /// <summary>Host side: sets the module's [KSPField]s from a MODULE node, then OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (Attribute.GetCustomAttribute(f, typeof(KSPField)) == null) continue;
            string v = node.GetValue(f.Name);
            if (v == null) continue;
            f.SetValue(this, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, v)
                : Convert.ChangeType(v, f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
        }
        OnLoad(node);
    }

    /// <summary>Host side: writes the module's persistent [KSPField]s, then OnSave.</summary>
    public void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName);
        foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            if (Attribute.GetCustomAttribute(f, typeof(KSPField)) is KSPField k && k.isPersistant) node.AddValue(f.Name, f.GetValue(this));
        OnSave(node);
    }
}

public class KerbalEVA : PartModule
{
    public Transform helmetTransform;
    /// <summary>Set by the host: takes the kerbal back into a part and makes that vessel active.</summary>
    public static Func<KerbalEVA, Part, bool> Board;
    public bool BoardPart(Part p) => Board != null && Board(this, p);
}

public class FlightEVA : MonoBehaviour
{
    public static FlightEVA fetch { get; set; }
    /// <summary>Set by the host: makes the EVA kerbal's vessel and switches to it.</summary>
    public Func<ProtoCrewMember, Part, Transform, KerbalEVA> Spawn;
    /// <summary>
    /// In this stub tryAllHatches is ignored, and the host's Spawn alone picks the exit. The result
    /// is null when Spawn is unset. In the game the flag lets the kerbal use another hatch when the
    /// given airlock is blocked.
    /// </summary>
    public KerbalEVA spawnEVA(ProtoCrewMember crew, Part from, Transform airlock, bool tryAllHatches) => Spawn?.Invoke(crew, from, airlock);
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies { get; } = new List<CelestialBody>();
    public static List<Vessel> VesselsLoaded { get; } = new List<Vessel>();
    public static Vessel ActiveVessel { get; set; }
    public static bool ready { get; set; }
    public static CelestialBody currentMainBody => ActiveVessel != null ? ActiveVessel.mainBody : GetHomeBody();
    public static CelestialBody GetHomeBody() => Bodies.FirstOrDefault(b => b.bodyName == "Kerbin") ?? Bodies.FirstOrDefault();
    public static void SetActiveVessel(Vessel v) { ActiveVessel = v; if (!VesselsLoaded.Contains(v)) VesselsLoaded.Add(v); }
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch { get; set; }
    public CelestialBody Sun;
    /// <summary>The universal clock: the game's time since the save began, which follows Time.</summary>
    public static double StartUT;
    /// <summary>
    /// This follows Time.time only, so raising TimeWarp.CurrentRate does not make it run faster.
    /// The game's universal time advances faster under time warp.
    /// </summary>
    public static double GetUniversalTime() => StartUT + Time.time;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; set; }
    public Camera mainCamera;
    public float cameraAlt;
    public float FieldOfView = 60f;
    public bool updateActive = true;
    public void SetFoV(float fov) { FieldOfView = fov; if (mainCamera != null) mainCamera.fieldOfView = fov; }
    public void DeactivateUpdate() => updateActive = false;
    public void ActivateUpdate() => updateActive = true;

    /// <summary>While its own update runs, it stays behind and above the active vessel.</summary>
    void LateUpdate()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (!updateActive || v == null || v.mainBody == null) return;
        Vector3 up = (Vector3)(v.GetWorldPos3D() - v.mainBody.position).normalized;
        transform.position = (Vector3)v.GetWorldPos3D() + up * 3 - Vector3.ProjectOnPlane(v.transform.forward, up).normalized * 10;
        transform.rotation = Quaternion.LookRotation((Vector3)v.GetWorldPos3D() - transform.position, up);
    }
}

public static class FlightDriver
{
    public static bool Pause { get; set; }
    /// <summary>Set by the host: builds the flight scene for a craft file and loads it.</summary>
    public static Action<string, string, string, VesselCrewManifest> Launch;
    public static void StartWithNewLaunch(string craftPath, string flag, string site, VesselCrewManifest crew)
    {
        Launch?.Invoke(craftPath, flag, site, crew);
    }
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static float CurrentRate { get; set; } = 1f;
    public static Modes WarpMode { get; set; } = Modes.HIGH;
    public static float deltaTime => Time.deltaTime * CurrentRate;
}

public class PartLoader : MonoBehaviour
{
    public static PartLoader Instance { get; set; }
    public readonly List<AvailablePart> loadedParts = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) => Instance?.loadedParts.FirstOrDefault(p => p.name == name);
}

public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance { get; set; }
    public double Latitude, Longitude;
    public float AreaRadius = 500f;
    public CelestialBody cb;
}

public class LaunchSite
{
    public string name;
    public CelestialBody Body;
    public SpawnPoint[] spawnPoints = new SpawnPoint[0];
    public class SpawnPoint { public string name; public double latitude, longitude, altitude; public bool latlonaltSet; }
}

/// <summary>
/// The body is empty, so nothing is held back. In the game this keeps loaded vessels packed for the
/// given number of frames.
/// </summary>
public static class OrbitPhysicsManager { public static void HoldVesselUnpack(int frames) { } }

public class PSystemSetup : MonoBehaviour
{
    public static PSystemSetup Instance { get; set; }
    public List<LaunchSite> LaunchSites = new List<LaunchSite>();
}

public enum EngineType { Generic, SolidBooster, LiquidFuel, Piston, Turbine, ScramJet, Electric, Nuclear, MonoProp }

public class ModuleEngines : PartModule { public bool EngineIgnited; public float finalThrust; public EngineType engineType; }
public class ModuleWheelBase : PartModule { }

/// <summary>A kerbal's inventory: the names of the parts it holds, by slot.</summary>
public class ModuleInventoryPart : PartModule
{
    public readonly Dictionary<int, string> slots = new Dictionary<int, string>();
    public bool StoreCargoPartAtSlot(string partName, int slot)
    {
        if (PartLoader.getPartInfoByName(partName) == null || slots.ContainsKey(slot)) return false;
        slots[slot] = partName;
        return true;
    }
    public bool ContainsPart(string partName) => slots.ContainsValue(partName);
}

namespace Expansions.Serenity
{
    public class ModuleRoboticServoRotor : PartModule { public float currentRPM; }
}
