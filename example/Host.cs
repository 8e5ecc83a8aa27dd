// The example host: does the game's part for the mod and no more. It loads the mod's GameData
// and parts, builds a plain Kerbin (a continent from longitude 0 to 180 with a coast at each end,
// grassland rising to mountains, sea elsewhere), launches craft the way the game does and lets the
// stand-in game create the mod's own addons and scenarios.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KerbinFauna.Example
{
    public static class Host
    {
        static bool loaded;
        static string craftFile;

        /// <summary>The GameData folder beside the project, found upwards from the program.</summary>
        public static string GameData()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "GameData"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "GameData");
        }

        /// <summary>Height above sea level: 2 km a degree inland from either coast, 3 km at most, 400 m deep sea.</summary>
        public static double Terrain(double lat, double lon)
        {
            lon = ((lon % 360) + 540) % 360 - 180;
            return Math.Max(-400, Math.Min(3000, 2000 * Math.Min(lon, 180 - lon) - 50));
        }

        public static string Biome(double lat, double lon)
        {
            double h = Terrain(lat, lon);
            return h < 0 ? "Water" : Math.Abs(lat) > 60 ? "Tundra" : h < 40 ? "Shores"
                : lat > 10 && lat < 20 ? "Deserts" : h < 900 ? "Grasslands" : h < 1600 ? "Highlands" : "Mountains";
        }

        public static CelestialBody Kerbin { get; private set; }
        public static Vessel Craft { get; private set; }
        public static double Lat, Lon;
        /// <summary>The parts of the next craft that Fly puts down (the command pod first).</summary>
        static string[] flyParts = new string[0];

        /// <summary>The game's loading screen, once: config files, parts, the mod's assembly, the bodies and the space centre.</summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            GameDatabase.Instance.LoadDirectory(GameData());
            HighLogic.AddMod(typeof(FaunaWorld).Assembly);
            HighLogic.SceneLoading += s =>
            {
                // Research runs in games with science, in every scene.
                ResearchAndDevelopment.Instance = HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX ? null
                    : ResearchAndDevelopment.Instance ?? Kept("R&D").AddComponent<ResearchAndDevelopment>();
                if (s == GameScenes.FLIGHT) BuildFlight();
                if (s == GameScenes.SPACECENTER) new GameObject("R&D building").AddComponent<RnDBuilding>();
                if (s == GameScenes.EDITOR) (KSP.UI.Screens.EditorPartList.Instance = new GameObject("part list").AddComponent<KSP.UI.Screens.EditorPartList>()).Refresh();
            };
            FlightDriver.Launch = (craft, flag, site, crew) => { craftFile = craft; HighLogic.LoadScene(GameScenes.FLIGHT); };

            PartLoader.Instance = Kept("PartLoader").AddComponent<PartLoader>();
            foreach (ConfigNode p in GameDatabase.Instance.GetConfigNodes("PART"))
            {
                var info = new AvailablePart { name = p.GetValue("name"), title = p.GetValue("title"), category = p.GetValue("category"), partConfig = p };
                PartLoader.Instance.loadedParts.Add(info);
                info.partPrefab = MakePart(info.name, null);        // the prefab: built once, never live
                info.partPrefab.gameObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(info.partPrefab.gameObject);
            }

            Kerbin = Kept("Kerbin").AddComponent<CelestialBody>();
            Kerbin.bodyName = Kerbin.displayName = "Kerbin";
            Kerbin.ocean = true;
            Kerbin.Terrain = Terrain;
            Kerbin.BiomeAt = Biome;
            // The terrain's quad tree as the game has it before any quad is built: six root faces.
            Kerbin.pqsController = Kerbin.gameObject.AddComponent<PQS>();
            Kerbin.pqsController.quads = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }.Select(face =>
            {
                PQ q = new GameObject("root").AddComponent<PQ>();
                q.transform.SetParent(Kerbin.transform, false);
                q.sphereRoot = Kerbin.pqsController;
                q.positionPlanePosition = q.positionPlanetRelative = face;
                q.positionPlanet = (Vector3d)face * Kerbin.Radius;
                return q;
            }).ToArray();
            CelestialBody sun = Kept("Sun").AddComponent<CelestialBody>();
            sun.bodyName = "Sun";
            sun.transform.position = new Vector3(1.36e10f, 0, 0);   // noon over longitude 0
            FlightGlobals.Bodies.Add(Kerbin);
            FlightGlobals.Bodies.Add(sun);
            Planetarium.fetch = Kept("Planetarium").AddComponent<Planetarium>();
            Planetarium.fetch.Sun = sun;
            SpaceCenter.Instance = Kept("SpaceCenter").AddComponent<SpaceCenter>();
            SpaceCenter.Instance.cb = Kerbin;
            SpaceCenter.Instance.Latitude = -0.1;
            SpaceCenter.Instance.Longitude = 0.06;
        }

        static GameObject Kept(string name)
        {
            var g = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(g);
            return g;
        }

        /// <summary>A part as the game builds it from its config: a blank placeholder model and its modules.</summary>
        public static Part MakePart(string name, Vessel v)
        {
            AvailablePart info = PartLoader.getPartInfoByName(name) ?? new AvailablePart { name = name, title = name };
            Part p = new GameObject(name).AddComponent<Part>();
            p.partInfo = info;
            if (float.TryParse(info.partConfig?.GetValue("mass"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float mass)) p.mass = mass;
            p.attachRules.srfAttach = info.partConfig?.GetValue("attachRules")?.Split(',').ElementAtOrDefault(1)?.Trim() == "1";
            p.vessel = v;
            if (v != null) p.transform.SetParent(v.transform, false);
            Transform model = new GameObject("model", typeof(MeshFilter), typeof(MeshRenderer)).transform;   // blank art
            model.SetParent(p.transform, false);
            // The head's two joints side by side: the camera module turns the tilt joint by the pan too.
            new GameObject("pan").transform.SetParent(model, false);
            new GameObject("tilt").transform.SetParent(model, false);
            // A stock part that this GameData does not hold is the command pod: its hatch, pockets and antenna.
            if (info.partConfig == null)
            {
                p.airlock = p.transform;
                foreach (Type t in new[] { typeof(ModuleScienceContainer), typeof(ModuleDataTransmitter) }) AddModule(p, t, null);
            }
            foreach (ConfigNode m in info.partConfig?.GetNodes("MODULE") ?? new ConfigNode[0])
            {
                Type t = typeof(FaunaWorld).Assembly.GetType("KerbinFauna." + m.GetValue("name")) ?? typeof(PartModule).Assembly.GetType(m.GetValue("name"));
                if (t != null) AddModule(p, t, m);   // another mod's module is not here
            }
            v?.parts.Add(p);
            return p;
        }

        static PartModule AddModule(Part p, Type t, ConfigNode config)
        {
            var pm = (PartModule)p.gameObject.AddComponent(t);
            pm.part = p;
            p.Modules.Add(pm);
            if (config != null) pm.Load(config);
            return pm;
        }

        /// <summary>A kerbal out of the hatch: his own vessel, with the modules the game and the mod's patch give him.</summary>
        static KerbalEVA GoEVA(ProtoCrewMember crew, Part from, Transform airlock)
        {
            Vessel eva = new GameObject(crew.name).AddComponent<Vessel>();
            eva.vesselName = crew.name;
            eva.isEVA = true;
            eva.vesselType = VesselType.EVA;
            Vessel ship = from.vessel;
            eva.Land(ship.mainBody, ship.latitude, ship.longitude + 2 / ship.mainBody.Radius * 180 / Math.PI);
            Part p = MakePart("kerbalEVA", eva);
            eva.rootPart = p;
            var kerbal = (KerbalEVA)AddModule(p, typeof(KerbalEVA), null);
            eva.evaController = kerbal;
            AddModule(p, typeof(ModuleInventoryPart), null);
            AddModule(p, typeof(ModuleScienceContainer), null);
            foreach (ConfigNode patch in GameDatabase.Instance.root.Where(u => u.type.StartsWith("@PART[kerbalEVA")).Select(u => u.config))
                foreach (ConfigNode m in patch.GetNodes("MODULE"))
                    AddModule(p, typeof(FaunaWorld).Assembly.GetType("KerbinFauna." + m.GetValue("name")), m);
            ship.crew.Remove(crew);
            eva.crew.Add(crew);
            foreach (PartModule m in p.Modules) m.OnStart(StartState.Landed);
            FlightGlobals.SetActiveVessel(eva);
            return kerbal;
        }

        /// <summary>Boarding: the kerbal's science goes into the part's container, and the part's vessel is active again.</summary>
        static bool Board(KerbalEVA kerbal, Part into)
        {
            Vessel eva = kerbal.vessel;
            ModuleScienceContainer pockets = eva.rootPart.FindModuleImplementing<ModuleScienceContainer>(), pod = into.FindModuleImplementing<ModuleScienceContainer>();
            if (pod != null && pockets != null) { pod.stored.AddRange(pockets.stored); pockets.stored.Clear(); }
            into.vessel.crew.AddRange(eva.crew);
            FlightGlobals.VesselsLoaded.Remove(eva);
            FlightGlobals.SetActiveVessel(into.vessel);
            UnityEngine.Object.Destroy(eva.gameObject);
            return true;
        }

        /// <summary>What the game builds for a flight: the launched craft (or a bare one) landed at Lat/Lon, and its camera.</summary>
        static void BuildFlight()
        {
            FlightGlobals.VesselsLoaded.Clear();
            Craft = new GameObject("Craft").AddComponent<Vessel>();
            Craft.vesselName = "Example";
            if (craftFile != null)
            {
                Lat = SpaceCenter.Instance.Latitude; Lon = SpaceCenter.Instance.Longitude;
                ConfigNode craft = ConfigNode.Load(craftFile);
                Craft.vesselName = craft.GetValue("ship") ?? "Craft";
                foreach (ConfigNode p in craft.GetNodes("PART"))
                {
                    string n = p.GetValue("part");
                    MakePart(n.Contains('_') ? n.Substring(0, n.LastIndexOf('_')) : n, Craft);
                }
                craftFile = null;
            }
            else foreach (string n in flyParts) MakePart(n, Craft);
            Craft.crew.AddRange(HighLogic.CurrentGame.CrewRoster.Crew.Take(1));
            Craft.rootPart = Craft.parts.FirstOrDefault();
            Craft.Land(Kerbin, Lat, Lon);
            FlightGlobals.SetActiveVessel(Craft);
            FlightCamera.fetch = new GameObject("FlightCamera").AddComponent<FlightCamera>();
            FlightCamera.fetch.mainCamera = Camera.main = FlightCamera.fetch.gameObject.AddComponent<Camera>();
            CameraManager.Instance = FlightCamera.fetch.gameObject.AddComponent<CameraManager>();
            FloatingOrigin.fetch = FlightCamera.fetch.gameObject.AddComponent<FloatingOrigin>();
            FlightEVA.fetch = FlightCamera.fetch.gameObject.AddComponent<FlightEVA>();
            FlightEVA.fetch.Spawn = GoEVA;
            KerbalEVA.Board = Board;
            foreach (Part p in Craft.parts) foreach (PartModule m in p.Modules) m.OnStart(StartState.Landed);
            FlightGlobals.ready = true;
        }

        /// <summary>Starts a new science game straight into a flight at a point, with a craft of those parts, and returns the mod's live world.</summary>
        public static FaunaWorld Fly(double lat, double lon, params string[] parts)
        {
            Load();
            Lat = lat; Lon = lon;
            flyParts = parts;
            Game g = GamePersistence.CreateNewGame("example", Game.Modes.SCIENCE_SANDBOX, null, "", GameScenes.FLIGHT, EditorFacility.None);
            g.Start();
            Frames(1);
            return FaunaWorld.Instance;
        }

        /// <summary>Steps the engine for a number of seconds of 0.02 s frames.</summary>
        public static void Frames(double seconds)
        {
            for (int i = 0; i < seconds / 0.02; i++) EngineLoop.Step(0.02f);
        }

        /// <summary>The player drags with the right button until the head points at the target.</summary>
        public static void Aim(ModuleFaunaCamera cam, Vector3d at)
        {
            Input.MouseButtons[1] = true;
            for (int k = 0; k < 150; k++)
            {
                Vector3 local = cam.part.transform.InverseTransformDirection((Vector3)(at - (Vector3d)cam.part.transform.position));
                float s = cam.mouseDegrees * cam.Zoom.Fov / cam.Zoom.Fovs[0];
                Input.Axes["Mouse X"] = (Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg - cam.Pan.Target) / s;
                Input.Axes["Mouse Y"] = (Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg - cam.Tilt.Target) / s;
                Host.Frames(0.02);
            }
            Input.MouseButtons[1] = false;
            Input.Axes["Mouse X"] = Input.Axes["Mouse Y"] = 0;
        }

        /// <summary>
        /// A game folder as the scripted session finds it: the mod's GameData with the flag file
        /// naming outDir (when given) and the scenes, and a stock one-part craft.
        /// </summary>
        public static void GameFolder(string game, string outDir, string scenes)
        {
            Load();
            Directory.CreateDirectory(Path.Combine(game, "Ships", "VAB"));
            foreach (string f in Directory.GetFiles(GameData(), "*.cfg", SearchOption.AllDirectories))
            {
                string to = Path.Combine(game, "GameData", Path.GetRelativePath(GameData(), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
            File.WriteAllText(Path.Combine(game, "Ships", "VAB", "Kerbal 1.craft"),
                "ship = Kerbal 1\ntype = VAB\nPART\n{\n\tpart = pod_1\n\tpos = 0,15,0\n}\n");
            var flag = new ConfigNode();
            if (outDir != null) flag.AddValue("outDir", outDir);
            if (scenes != null) flag.AddValue("scenes", scenes);
            flag.Save(Path.Combine(game, "GameData", "KerbinFauna", "kftest.flag"));
            KSPUtil.ApplicationRootPath = game;
            Application.QuitCalled = false;
        }

        /// <summary>The game's own start over that folder, from the Instantly step and the main menu, stepped until it quits.</summary>
        public static void Session(string game, string outDir, string scenes)
        {
            GameFolder(game, outDir, scenes);
            HighLogic.StartInstantly();
            HighLogic.LoadScene(GameScenes.MAINMENU);
            Run(3600);
        }

        /// <summary>Steps until the game quits or the time is up; quitting ends the objects that outlive scenes.</summary>
        public static void Run(double maxSeconds)
        {
            for (double t = 0; t < maxSeconds && !Application.QuitCalled; t += 0.02) EngineLoop.Step(0.02f);
            foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                if (b.gameObject.name == "KF_TestDriver") UnityEngine.Object.Destroy(b.gameObject);
        }
    }
}
