// The example host: does the game's part for the mod and no more. It loads the mod's GameData,
// builds a flight scene on a plain Kerbin (sea to the west, a coast, grassland rising to mountains
// to the east) and lets the stand-in game create the mod's own addons and scenarios.
using System;
using System.IO;
using UnityEngine;

namespace KerbinFauna.Example
{
    public static class Host
    {
        static bool loaded;

        /// <summary>The GameData folder beside the project, found upwards from the program.</summary>
        public static string GameData()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "GameData"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "GameData");
        }

        /// <summary>The game's loading screen: config files and the mod's assembly, once.</summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            GameDatabase.Instance.LoadDirectory(GameData());
            HighLogic.AddMod(typeof(FaunaWorld).Assembly);
            HighLogic.SceneLoading += s => { if (s == GameScenes.FLIGHT) BuildFlight(); };
        }

        /// <summary>Height above sea level: 2 km a degree of longitude from a coast at 0.025° east, 3 km at most.</summary>
        public static double Terrain(double lat, double lon) => Math.Max(-400, Math.Min(3000, 2000 * lon - 50));

        public static string Biome(double lat, double lon)
        {
            double h = Terrain(lat, lon);
            return h < 0 ? "Water" : Math.Abs(lat) > 60 ? "Tundra" : h < 40 ? "Shores"
                : lat > 10 && lat < 20 ? "Deserts" : h < 900 ? "Grasslands" : h < 1600 ? "Highlands" : "Mountains";
        }

        public static CelestialBody Kerbin { get; private set; }
        public static Vessel Craft { get; private set; }
        public static double Lat = 0, Lon = 0.2;

        /// <summary>What the game builds for a flight: the bodies, the sun, the craft landed at Lat/Lon and its camera.</summary>
        static void BuildFlight()
        {
            FlightGlobals.Bodies.Clear();
            FlightGlobals.VesselsLoaded.Clear();
            Kerbin = new GameObject("Kerbin").AddComponent<CelestialBody>();
            Kerbin.bodyName = Kerbin.displayName = "Kerbin";
            Kerbin.ocean = true;
            Kerbin.Terrain = Terrain;
            Kerbin.BiomeAt = Biome;
            CelestialBody sun = new GameObject("Sun").AddComponent<CelestialBody>();
            sun.bodyName = "Sun";
            sun.transform.position = new Vector3(1.36e10f, 0, 0);   // noon over longitude 0
            FlightGlobals.Bodies.Add(Kerbin);
            FlightGlobals.Bodies.Add(sun);
            Planetarium.fetch = new GameObject("Planetarium").AddComponent<Planetarium>();
            Planetarium.fetch.Sun = sun;
            PartLoader.Instance = new GameObject("PartLoader").AddComponent<PartLoader>();

            Craft = new GameObject("Craft").AddComponent<Vessel>();
            Craft.vesselName = "Example";
            Craft.Land(Kerbin, Lat, Lon);
            FlightGlobals.SetActiveVessel(Craft);
            FlightCamera.fetch = new GameObject("FlightCamera").AddComponent<FlightCamera>();
            FlightCamera.fetch.mainCamera = Camera.main = FlightCamera.fetch.gameObject.AddComponent<Camera>();
            FlightCamera.fetch.transform.position = Craft.transform.position + Craft.transform.up * 3 - Craft.transform.forward * 10;
        }

        /// <summary>Starts a new game straight into a flight at a point, and returns the mod's live world.</summary>
        public static FaunaWorld Fly(double lat, double lon)
        {
            Load();
            Lat = lat; Lon = lon;
            Game g = GamePersistence.CreateNewGame("example", Game.Modes.SANDBOX, null, "", GameScenes.FLIGHT, EditorFacility.None);
            g.Start();
            Frames(1);
            return FaunaWorld.Instance;
        }

        /// <summary>Steps the engine for a number of seconds of 0.02 s frames.</summary>
        public static void Frames(double seconds)
        {
            for (int i = 0; i < seconds / 0.02; i++) EngineLoop.Step(0.02f);
        }
    }
}
