// Starts the mod the way the game would and prints what it does.
using System;
using System.Linq;
using UnityEngine;

namespace KerbinFauna.Example
{
    /// <summary>
    /// Runs the mod through Host in a fixed order and prints what each stage shows: herds near a
    /// fresh flight and their answer to a jet, a night hunt, the field and helmet cameras, the
    /// public API, a save and reload with the Bestiary, the difficulty settings and the editor's
    /// list, then flocks and schools. Each call to Host.Fly starts a new science game and flight,
    /// and Api has none, so it works in the flight that Cameras leaves behind. Player input is
    /// faked by setting Input's axes and buttons and stepping Host.Frames between changes. With
    /// "session" as the first argument it runs the mod's scripted session instead.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            UnityEngine.Debug.Out = null;
            // The second argument, when given, is the scene list handed to the session. The demos
            // below are then skipped.
            if (args.Length > 0 && args[0] == "session") { Session(args.Length > 1 ? args[1] : null); return; }
            // No parts are named, so the craft is bare. Host.Terrain at longitude 0.2 gives 2000 *
            // 0.2 - 50 = 350 m, which Host.Biome calls Grasslands. Fly already steps one second,
            // which is why the first report says "after 1 s".
            FaunaWorld w = Host.Fly(0, 0.2);
            Console.WriteLine(w.TestCatalogue());
            Herds(w, "after 1 s");
            // Thirty seconds is 1500 engine steps of 0.02 s.
            Host.Frames(30);
            Herds(w, "after 31 s");

            // The craft's jet engine starts: the herds hear it through the mod's own vessel noise.
            Part engine = new GameObject("engine").AddComponent<Part>();
            ModuleEngines jet = engine.gameObject.AddComponent<ModuleEngines>();
            engine.Modules.Add(jet);
            // A thrust of 120 matches the "120 kN" in the report below.
            jet.engineType = EngineType.Turbine; jet.EngineIgnited = true; jet.finalThrust = 120;
            Host.Craft.parts.Add(engine);
            Host.Frames(3);
            Herds(w, "3 s after a 120 kN jet started");
            // The part stays in Craft.parts, so after this only the ignition flag says the engine
            // is silent.
            jet.EngineIgnited = false;
            Host.Frames(120);
            Herds(w, "2 min after the engine stopped");

            // Night on the far side of Kerbin: two hungry filins are set down 40 m from the nearest gloamers, and hunt.
            w = Host.Fly(0, 179.8);
            Host.Frames(3);
            Vector3d gloamers = w.TestNearestAnimal("gloamer", Host.Craft.GetWorldPos3D());
            // Forty metres along the craft's right vector from the nearest gloamer; the last
            // argument asks for two filins.
            w.TestSpawn("filin", gloamers + Host.Craft.transform.right * 40, 2);
            Console.WriteLine("Night, far side: two filins placed 40 m from the gloamers; " + w.TestMakeHungry() + " predator herds made hungry");
            // Ten-second slices, for at most 300 s, ending at the first slice after which any
            // death is recorded.
            for (int s = 0; s < 300 && FaunaScenario.Deaths.Count == 0; s += 10)
            {
                Host.Frames(10);
                Console.WriteLine("  " + (s + 10) + " s: stalking " + w.TestCount(Logic.AnimalState.Stalk) + ", chasing " + w.TestCount(Logic.AnimalState.Chase)
                                  + ", eating " + w.TestCount(Logic.AnimalState.Eat) + "; " + w.TestStates("gloamer", gloamers));
            }
            Console.WriteLine("Deaths recorded: " + string.Join(", ", FaunaScenario.Deaths.Keys));
            // Api must follow Cameras directly, because it starts no flight of its own and uses
            // the craft and world that Cameras left.
            Cameras();
            Api();
            SaveAndBestiary();
            Settings();
            FlocksAndSchools();
        }

        /// <summary>A craft with a field camera beside a herd: the player aims, zooms, shoots, keeps and transmits; then goes out on EVA.</summary>
        static void Cameras()
        {
            FaunaWorld w = Host.Fly(0, 0.5, "pod", "kfFieldCamera");
            Host.Frames(3);
            Vector3d strider = w.TestNearestAnimal("strider", Host.Craft.GetWorldPos3D());
            // The offset from the strider to the craft, with its part along the local vertical at
            // the strider removed. This leaves the level direction from the animal towards the
            // craft.
            Vector3d back = Vector3d.Exclude((strider - Host.Kerbin.position).normalized, Host.Craft.GetWorldPos3D() - strider).normalized;
            // The craft is set down again 35 m from the strider along that direction, on the side
            // where it already was.
            Host.Craft.Land(Host.Kerbin, Host.Kerbin.GetLatitude(strider + back * 35), Host.Kerbin.GetLongitude(strider + back * 35));
            var cam = Host.Craft.FindPartModuleImplementing<ModuleFaunaCamera>();
            Console.WriteLine("\nField camera, 35 m from a strider; \"" + cam.Events["View"].guiName + "\" clicked");
            cam.Events["View"].Invoke();
            Host.Frames(0.1);
            Aim(cam, w.TestNearestAnimal("strider", strider));
            Zoom(2);
            Host.Frames(1);
            // A second drag after zooming: the animal may have moved, and Host.Aim scales each
            // mouse step by the field of view, so the narrower lens needs its own pass.
            Aim(cam, w.TestNearestAnimal("strider", strider));
            Click();
            Console.WriteLine("  shot: " + FieldCameraView.LastLine + ", " + (FieldCameraView.LastShot.HeightFrac * 100).ToString("F0") + " % of the frame at "
                              + FieldCameraView.LastShot.Distance.ToString("F0") + " m, moment " + FieldCameraView.LastMoment);
            // Fly starts a SCIENCE_SANDBOX game, so the scene hook in Host keeps an R&D instance
            // here for Science to read.
            Console.WriteLine("  the camera holds " + Held(cam) + "; R&D has " + ResearchAndDevelopment.Instance.Science.ToString("F1") + " science");
            Dialog("Keep");
            // Review opens the results again after Keep, so Transmit has a dialog to press.
            cam.Events["Review"].Invoke();
            Dialog("Transmit");
            Console.WriteLine("  after transmitting: the camera holds " + Held(cam) + "; R&D has " + ResearchAndDevelopment.Instance.Science.ToString("F1") + " science");
            // Push takes a change from the current target, as the loop below shows by passing
            // differences, so this tilts 90 degrees further up. Four seconds let the head get
            // there.
            cam.Tilt.Push(90);                               // up to the sky
            Host.Frames(4);
            Click();
            Console.WriteLine("  aimed at the sky (EL " + cam.Tilt.Value.ToString("F0") + "): " + FieldCameraView.LastLine);
            cam.Events["View"].Invoke();

            // Jeb goes out with the digital camera in his inventory.
            KerbalEVA kerbal = FlightEVA.fetch.spawnEVA(Host.Craft.GetVesselCrew()[0], Host.Craft.rootPart, Host.Craft.rootPart.airlock, true);
            // The module is looked up after 1.5 s of frames, not at once.
            kerbal.part.FindModuleImplementing<ModuleInventoryPart>().StoreCargoPartAtSlot("kfDigitalCamera", 0);
            Host.Frames(1.5);
            var eye = kerbal.part.FindModuleImplementing<ModuleFaunaEyeCamera>();
            Console.WriteLine("EVA: " + kerbal.vessel.vesselName + " carries the digital camera; \"Camera view\" offered " + eye.Events["View"].active);
            eye.Events["View"].Invoke();
            Host.Frames(0.1);
            Zoom(2);
            // The local vertical at the kerbal, used as the frame for aiming by hand.
            Vector3d up = (kerbal.vessel.GetWorldPos3D() - Host.Kerbin.position).normalized;
            // Two seconds of frames, each steering towards a point 0.9 m above the strider. Pan is
            // the signed angle about the vertical, from north to the target's level direction.
            // Tilt is atan2(height, level distance); for example, 0.5 m up over 10 m gives about
            // 2.9 degrees.
            for (int k = 0; k < 100; k++)
            {
                Vector3 to = (Vector3)(w.TestNearestAnimal("strider", strider) + up * 0.9 - eye.vessel.GetWorldPos3D());
                Vector3 north = Vector3.ProjectOnPlane(Host.Kerbin.transform.up, (Vector3)up);
                // DeltaAngle keeps each pan change between -180 and 180. Going from a target of
                // 170 to -170 is a push of +20, not -340.
                eye.Pan.Push(Mathf.DeltaAngle(eye.Pan.Target, Vector3.SignedAngle(north, Vector3.ProjectOnPlane(to, (Vector3)up), (Vector3)up)));
                eye.Tilt.Push(Mathf.Atan2(Vector3.Dot(to, (Vector3)up), Vector3.ProjectOnPlane(to, (Vector3)up).magnitude) * Mathf.Rad2Deg - eye.Tilt.Target);
                Host.Frames(0.02);
            }
            Click();
            Console.WriteLine("  shot: " + FieldCameraView.LastLine + "; the helmet camera holds " + Held(eye));
            Dialog("Keep");
        }

        /// <summary>Another mod's calls in the same flight: the API's version, a threat, the nearest animal and a bite.</summary>
        static void Api()
        {
            // No new flight: this is the world of the last Fly, from Cameras.
            FaunaWorld w = FaunaWorld.Instance;
            CelestialBody k = Host.Kerbin;
            Console.WriteLine("\nFaunaApi version " + FaunaApi.Version);
            // The handler stays subscribed for the rest of the run, so any later Eaten event also
            // prints a line.
            FaunaApi.Eaten += (species, predator, at) => Console.WriteLine("  Eaten event: a " + species + " taken by " + predator);
            w.TestHerdCentre(1, Host.Craft.GetWorldPos3D(), out string species, out Vector3d centre);
            Console.WriteLine("  a herd before a threat: " + w.TestStates(species, centre));
            FaunaApi.Threaten(k, centre, 200, 20);
            Host.Frames(1);
            Console.WriteLine("  1 s after Threaten at its centre: " + w.TestStates(species, centre));
            FaunaApi.FindNearest(k, Host.Craft.GetWorldPos3D(), 3000, out Vector3d at, out double kg);
            Console.WriteLine("  FindNearest within 3 km of the craft: an animal of " + kg.ToString("F0") + " kg, " + (at - Host.Craft.GetWorldPos3D()).magnitude.ToString("F0") + " m off");
            // Any Eaten event this raises prints through the handler above, ahead of this line's
            // own output.
            Console.WriteLine("  EatWithin 2 m of it by a sandworm: " + FaunaApi.EatWithin(k, at, 2, "a sandworm").ToString("F0") + " kg eaten");
        }

        /// <summary>The difficulty settings, changed in a running game, and the editor's part list under both photography settings.</summary>
        static void Settings()
        {
            // The same spot and parts as Cameras, in a new game.
            FaunaWorld w = Host.Fly(0, 0.5, "pod", "kfFieldCamera");
            Host.Frames(3);
            FaunaParams pars = HighLogic.CurrentGame.Parameters.CustomParams<FaunaParams>();
            Console.WriteLine("\nSettings page \"" + pars.Title + "\": " + w.TestHerds(Host.Craft.GetWorldPos3D()).Count + " herds about");
            // The setting is changed on the running game, and one second is given for the world to
            // act on it.
            pars.enabled = false;
            Host.Frames(1);
            Console.WriteLine("  Animals off: " + w.TestHerds(Host.Craft.GetWorldPos3D()).Count + " herds");
            pars.enabled = true;
            Host.Frames(1.5);
            Console.WriteLine("  Animals on again: " + w.TestHerds(Host.Craft.GetWorldPos3D()).Count + " herds");
            foreach (bool on in new[] { true, false })
            {
                pars.photography = on;
                // Each editor load makes the Host hook build a new part list and refresh it, so
                // Shown reflects the setting just set.
                HighLogic.LoadScene(GameScenes.EDITOR);
                Host.Frames(0.02);
                var shown = KSP.UI.Screens.EditorPartList.Instance.Shown;
                Console.WriteLine("  Wildlife photography " + (on ? "on" : "off") + ": the editor lists " + shown.Count + " of "
                    + PartLoader.Instance.loadedParts.Count + " parts " + string.Join(", ", shown.Select(p => p.name)));
            }
            // The loop leaves photography off, so it is turned back on for the game.
            pars.photography = true;
        }

        /// <summary>A game with deaths and Bestiary entries saved, loaded again at the space centre, and the Bestiary opened there.</summary>
        static void SaveAndBestiary()
        {
            // Saves go under a temp folder, so SaveGame and LoadGame below both use that folder.
            KSPUtil.ApplicationRootPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kerbinfauna-example");
            GamePersistence.SaveGame(HighLogic.CurrentGame, "persistent", "example", SaveMode.OVERWRITE);
            // This reads the game in memory, not the file just written. First throws if the game
            // has no FaunaScenario node.
            ConfigNode saved = HighLogic.CurrentGame.ToNode().GetNodes("SCENARIO").First(n => n.GetValue("name") == "FaunaScenario");
            Console.WriteLine("\nSaved: " + saved.GetNodes("DEATH").Length + " DEATH and " + saved.GetNodes("BESTIARY").Length + " BESTIARY nodes, moments: "
                + string.Join(", ", saved.GetValues("moment")));
            Game g = GamePersistence.LoadGame("persistent", "example");
            // The loaded game starts at the space centre instead of its saved scene. There, the
            // Host scene hook adds the R&D building.
            g.startScene = GameScenes.SPACECENTER;
            g.Start();
            Host.Frames(0.1);
            Console.WriteLine("Loaded at the space centre: " + FaunaScenario.Deaths.Count + " deaths; the Bestiary knows "
                + string.Join("; ", Bestiary.Entries.Select(e => e.Key + " (met " + string.Join("/", e.Value.Met) + (e.Value.Camera ? ", camera" : "") + (e.Value.InPerson ? ", in person" : "") + ")")));
            GameEvents.onGUIRnDComplexSpawn.Fire();          // the player opens the R&D complex
            // Both dialog lookups throw if the dialog was not opened.
            PopupDialog button = UnityEngine.Object.FindObjectsOfType<PopupDialog>().First(d => d.dialogToDisplay.name == "kfBestiaryButton");
            button.Click("Bestiary");
            PopupDialog book = UnityEngine.Object.FindObjectsOfType<PopupDialog>().First(d => d.dialogToDisplay.name == "kfBestiary");
            Console.WriteLine("The Bestiary:");
            // Only labels with text are kept, minus those holding ">?<" or ">(". Tags are then
            // stripped and line breaks are printed as " / ".
            foreach (DialogGUIBase e in book.Elements.Where(e => e is DialogGUILabel && e.text != "" && !e.text.Contains(">?<") && !e.text.Contains(">(")))
                Console.WriteLine("  " + System.Text.RegularExpressions.Regex.Replace(e.text, "<[^>]*>", "").Replace("\n", " / "));
        }

        /// <summary>Birds and fish by the coast. Without compute shaders the code draws fliers and swimmers as herds.</summary>
        static void FlocksAndSchools()
        {
            // At longitude 0.1, 2000 * 0.1 - 50 gives 150 m of grassland. The sea starts west of
            // longitude 0.025, where the height drops below zero. Latitude 25 is outside the 10–20
            // desert band.
            FaunaWorld w = Host.Fly(25, 0.1, "pod");
            Host.Frames(3);
            Vector3d craft = Host.Craft.GetWorldPos3D();
            Console.WriteLine("\nFlocks and schools at 25 degrees north, compute shaders " + SystemInfo.supportsComputeShaders + ":");
            Console.WriteLine("  TestFlock, sending the nearest flock down: " + w.TestFlock(craft, out _, out _, true, 0));
            Console.WriteLine("  TestSchool: " + w.TestSchool(craft, craft, out _));
            Console.WriteLine("  trees within 500 m (no Parallax here): " + ParallaxTrees.Near(craft, 500).Count + "; drawn ground under the craft: "
                + (DrawnGround.Sample(Host.Kerbin, Host.Craft.latitude, Host.Craft.longitude, out _, out _) ? "found" : "none built") + "; " + DrawnGround.Tree(Host.Kerbin, Host.Craft.latitude, Host.Craft.longitude));
            w.TestHerdCentre(0, craft, out _, out Vector3d birds, "flitter");
            FaunaApi.Threaten(Host.Kerbin, birds, 100, 5);        // something flushes the flitters
            Console.WriteLine("  a flitter migration past the craft: " + w.TestMigrate("flitter", craft, 600, 100));
            // Five reports, 15 s apart, at 0, 15, 30, 45 and 60 s.
            for (int k = 0; k < 5; k++)
            {
                // A species with no herd line gives null, which string.Join writes as an empty
                // piece.
                Console.WriteLine("  " + (k * 15) + " s: " + string.Join("; ", new[] { "flitter", "lumenfin" }.Select(sp =>
                    w.TestHerds(craft).FirstOrDefault(l => l.StartsWith(sp)))));
                Console.WriteLine("        " + w.TestSwarm(craft, false));
                Host.Frames(15);
            }
        }

        /// <summary>The player drags the head onto the target, and the view says where it points.</summary>
        static void Aim(ModuleFaunaCamera cam, Vector3d at)
        {
            // Host.Aim holds the right button for 150 frames, which is 3 s.
            Host.Aim(cam, at);
            Console.WriteLine("  aimed by dragging: AZ " + cam.Pan.Value.ToString("F0") + ", EL " + cam.Tilt.Value.ToString("F0") + ", zoom " + cam.Zoom.Power.ToString("F1") + "x");
        }

        /// <summary>Clicks of the mouse wheel, each given time to take the lens in.</summary>
        static void Zoom(int clicks)
        {
            for (int k = 0; k < clicks; k++)
            {
                // The wheel reads 1 for a single frame and then 0, so each click counts once.
                Input.Axes["Mouse ScrollWheel"] = 1;
                Host.Frames(0.02);
                Input.Axes["Mouse ScrollWheel"] = 0;
                Host.Frames(1);
            }
        }

        /// <summary>A left click in the middle of the screen, then a moment for the picture to be kept.</summary>
        static void Click()
        {
            // The press is set on the down array for one frame, as a fresh click at the screen
            // centre.
            Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0);
            Input.MouseButtonsDown[0] = true;
            Host.Frames(0.02);
            Input.MouseButtonsDown[0] = false;
            Host.Frames(0.1);
        }

        /// <summary>
        /// Each held item shows its data amount and what R&amp;D would pay for it. This needs the
        /// R&amp;D instance that a science game keeps.
        /// </summary>
        static string Held(ModuleFaunaCamera cam) =>
            cam.GetData().Length == 0 ? "nothing" : string.Join(", ", cam.GetData().Select(d => d.title + " (data " + d.dataAmount.ToString("F2") + ", worth "
                + ResearchAndDevelopment.GetScienceValue(d.dataAmount, ResearchAndDevelopment.GetSubjectByID(d.subjectID)).ToString("F1") + ")"));

        /// <summary>The open photo results: their text, and the button the player presses.</summary>
        static void Dialog(string button)
        {
            // The same button is pressed on every open photo result.
            foreach (PopupDialog d in UnityEngine.Object.FindObjectsOfType<PopupDialog>().Where(d => d.dialogToDisplay.name.StartsWith("kfPhotoResult")))
            {
                Console.WriteLine("  dialog \"" + d.dialogToDisplay.title + "\": " + string.Join(" | ", d.Elements.Select(e => e.text).Where(t => t != "")).Replace("\n", " ") + " -> " + button);
                d.Click(button);
            }
        }

        /// <summary>The mod's scripted session over the given scenes (the driver's own list when none), and its summary.</summary>
        static void Session(string scenes)
        {
            string game = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kerbinfauna-session"), outDir = System.IO.Path.Combine(game, "out");
            // The old folder is removed first, so no earlier out files get into the listing.
            if (System.IO.Directory.Exists(game)) System.IO.Directory.Delete(game, true);
            Debug.Out = null;
            Host.Session(game, outDir, scenes);
            // ReadAllText throws if the session wrote no summary.
            Console.Write(System.IO.File.ReadAllText(System.IO.Path.Combine(outDir, "summary.txt")));
            // A DONE file marks success. Otherwise the FAILED file's text is shown.
            Console.WriteLine(System.IO.File.Exists(System.IO.Path.Combine(outDir, "DONE")) ? "DONE"
                : "FAILED: " + System.IO.File.ReadAllText(System.IO.Path.Combine(outDir, "FAILED")));
            Console.WriteLine("Files in " + outDir + ": " + string.Join(", ", System.IO.Directory.GetFiles(outDir).Select(System.IO.Path.GetFileName)));
        }

        static void Herds(FaunaWorld w, string when)
        {
            var lines = w.TestHerds(Host.Craft.GetWorldPos3D()).ToList();
            Console.WriteLine(lines.Count + " herds near the craft " + when + ", the nearest eight:");
            foreach (string l in lines.Take(8)) Console.WriteLine("  " + l);
        }
    }
}
