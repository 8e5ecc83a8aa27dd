// Starts the mod the way the game would and prints what it does.
using System;
using System.Linq;
using UnityEngine;

namespace KerbinFauna.Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "session") { Session(args.Length > 1 ? args[1] : null); return; }
            FaunaWorld w = Host.Fly(0, 0.2);
            Console.WriteLine(w.TestCatalogue());
            Herds(w, "after 1 s");
            Host.Frames(30);
            Herds(w, "after 31 s");

            // The craft's jet engine starts: the herds hear it through the mod's own vessel noise.
            Part engine = new GameObject("engine").AddComponent<Part>();
            ModuleEngines jet = engine.gameObject.AddComponent<ModuleEngines>();
            engine.Modules.Add(jet);
            jet.engineType = EngineType.Turbine; jet.EngineIgnited = true; jet.finalThrust = 120;
            Host.Craft.parts.Add(engine);
            Host.Frames(3);
            Herds(w, "3 s after a 120 kN jet started");
            jet.EngineIgnited = false;
            Host.Frames(120);
            Herds(w, "2 min after the engine stopped");

            // Two hungry filins are set down 40 m from the nearest striders, and hunt.
            Vector3d striders = w.TestNearestAnimal("strider", Host.Craft.GetWorldPos3D());
            w.TestSpawn("filin", striders + Host.Craft.transform.right * 40, 2);
            Console.WriteLine("Two filins placed 40 m from the striders; " + w.TestMakeHungry() + " predator herds made hungry");
            for (int s = 0; s < 300 && FaunaScenario.Deaths.Count == 0; s += 10)
            {
                Host.Frames(10);
                Console.WriteLine("  " + (s + 10) + " s: stalking " + w.TestCount(Logic.AnimalState.Stalk) + ", chasing " + w.TestCount(Logic.AnimalState.Chase)
                                  + ", eating " + w.TestCount(Logic.AnimalState.Eat) + "; " + w.TestStates("strider", striders));
            }
            Console.WriteLine("Deaths recorded: " + string.Join(", ", FaunaScenario.Deaths.Keys));
        }

        /// <summary>The mod's scripted session over the given scenes (the driver's own list when none), and its summary.</summary>
        static void Session(string scenes)
        {
            string game = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kerbinfauna-session"), outDir = System.IO.Path.Combine(game, "out");
            if (System.IO.Directory.Exists(game)) System.IO.Directory.Delete(game, true);
            Debug.Out = null;
            Host.Session(game, outDir, scenes);
            Console.Write(System.IO.File.ReadAllText(System.IO.Path.Combine(outDir, "summary.txt")));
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
