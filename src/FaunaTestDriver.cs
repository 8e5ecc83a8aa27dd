/*
 * Drives a scripted test session inside the game. Run loads a config node from the path in flag,
 * creates and starts a sandbox save, and launches a craft. It then plays each comma-separated
 * scene id in turn. Most scenes search for a spot where a species' density is positive, pin the
 * vessel there through Hold and KeepHold, time frames with the fauna on and off, and then write
 * screenshots, 30 fps JPEG film frames and summary notes into outDir. Every step is wrapped by
 * Guard, so an exception at any depth ends the run through Fail, which writes FAILED and quits. A
 * completed run writes DONE instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace KerbinFauna
{
	/// <summary>
	/// Needs flag set before Start runs, because Run reads it first. Hold only stores a target;
	/// Update and FixedUpdate apply it every frame and physics step. Film, Shot and Burst take the
	/// flight camera away from its own update while they aim it. They give it back when they
	/// finish.
	/// </summary>
	internal sealed class FaunaTestDriver : MonoBehaviour
	{
		/// <summary>
		/// Path of a ConfigNode file. Run reads outDir (required) and scenes (optional) from it.
		/// </summary>
		internal string flag;
		/// <summary>
		/// Stays null until Run has read the config. Until then, Note and Fail only log and write
		/// no files.
		/// </summary>
		string outDir;
		/// <summary>
		/// While true, KeepHold forces the active vessel onto rails at the hold target. Hold sets
		/// it, and BestiaryScene clears it before leaving the flight scene.
		/// </summary>
		bool holding;
		/// <summary>
		/// Target situation and position written by Hold and applied by KeepHold. On water the
		/// altitude is 0; on land it is the terrain height plus the given clearance.
		/// </summary>
		bool holdSplashed;
		/// <summary>
		/// Set by Fail. Guard checks it after each nested coroutine so that enclosing coroutines
		/// stop as well.
		/// </summary>
		bool failed;
		double holdLat, holdLon, holdAlt;
		/// <summary>
		/// Loop condition for ViewFilm. A scene sets it, starts ViewFilm, and clears it to stop
		/// recording the camera view.
		/// </summary>
		bool filming;
		/// <summary>
		/// Once a scene sets this, KeepHold also turns the craft so its up axis is radial. Nothing
		/// here clears it again, so it carries over to later scenes.
		/// </summary>
		bool holdUpright;
		/// <summary>
		/// Species name. While it is non-null, Film calls TestJitter on the subject after every
		/// rendered frame, and the scene reads the result through TestJitterReport.
		/// </summary>
		string shake;

		/// <summary>
		/// Run goes through Guard, so a timeout or any other exception in a nested step becomes a
		/// Fail rather than a coroutine that silently stops.
		/// </summary>
		void Start() { StartCoroutine(Guard(Run())); }

		/// <summary>
		/// Writes the notes gathered so far plus a FAILED file holding the message, then quits the
		/// application. Before outDir is known it can only log.
		/// </summary>
		void Fail(string msg)
		{
			failed = true;
			Debug.LogError("[KF Test] " + msg);
			if (outDir != null)
			{
				File.WriteAllText(Path.Combine(outDir, "summary.txt"), sum.ToString());
				File.WriteAllText(Path.Combine(outDir, "FAILED"), msg);
			}
			Application.Quit();
		}

		/// <summary>
		/// Holds every noted line. Note rewrites the whole file each time, so summary.txt is
		/// current even if the game is killed mid-run.
		/// </summary>
		readonly StringBuilder sum = new StringBuilder();

		void Note(string s)
		{
			Debug.Log("[KF Test] " + s);
			sum.AppendLine(s);
			if (outDir != null) File.WriteAllText(Path.Combine(outDir, "summary.txt"), sum.ToString());
		}

		/// <summary>
		/// Polls the condition once per frame against real time, so a slowed game clock or a fixed
		/// capture rate does not stretch the limit. A timeout throws, and Guard turns that into
		/// Fail.
		/// </summary>
		static IEnumerator WaitFor(Func<bool> ok, float seconds, string what)
		{
			float end = Time.realtimeSinceStartup + seconds;
			while (!ok()) { if (Time.realtimeSinceStartup > end) throw new TimeoutException("waiting for " + what); yield return null; }
		}

		// Runs a coroutine and its nested coroutines; any exception ends the run as failed.
		IEnumerator Guard(IEnumerator body)
		{
			// Steps the wrapped coroutine by hand, one MoveNext per Unity resume.
			while (true)
			{
				object current;
				// Only MoveNext and Current sit inside the try, because C# allows no yield return
				// inside a try that has a catch. The yields therefore come after it.
				try
				{
					if (!body.MoveNext()) yield break;
					current = body.Current;
				}
				catch (Exception e)
				{
					Fail(e.ToString());
					yield break;
				}
				// A yielded IEnumerator is a nested step. It is wrapped in its own Guard, so its
				// exceptions are caught where they happen, and Unity waits for that Guard to
				// finish before resuming here.
				IEnumerator inner = current as IEnumerator;
				if (inner != null)
				{
					yield return Guard(inner);
					// A failed inner step has already called Fail. Stopping here keeps the outer
					// scene from running on after the application has been told to quit.
					if (failed) yield break;
				}
				else yield return current;
			}
		}

		IEnumerator Run()
		{
			// flag names the config file. outDir must be present, because CreateDirectory and
			// every later output path depend on it.
			ConfigNode c = ConfigNode.Load(flag);
			outDir = c.GetValue("outDir");
			Directory.CreateDirectory(outDir);
			// Scene list used when the config gives none.
			string scenes = c.GetValue("scenes") ?? "grass_day,mountain_day,grass_night,ocean,desert_day";
			// Keeps frames running while the window has no focus, so timing and films continue
			// unattended.
			Application.runInBackground = true;

			// Allows up to 30 minutes for the game to load, then a short real-time pause before a
			// save is created.
			yield return WaitFor(() => HighLogic.LoadedScene == GameScenes.MAINMENU, 1800, "main menu");
			yield return new WaitForSecondsRealtime(3);

			// Scenes that submit science data or open the research building get a science sandbox
			// save; the rest get a plain sandbox.
			bool inSpace = scenes.Contains("photo") || scenes.Contains("bestiary") || scenes.Contains("moments");
			Game g = GamePersistence.CreateNewGame("kf_test", inSpace ? Game.Modes.SCIENCE_SANDBOX : Game.Modes.SANDBOX,
				new GameParameters(), "Squad/Flags/default", GameScenes.SPACECENTER, EditorFacility.VAB);
			HighLogic.CurrentGame = g;
			HighLogic.SaveFolder = "kf_test";
			// The save is written before Start so the folder and persistent file exist when the
			// game loads into the space centre.
			GamePersistence.SaveGame(g, "persistent", "kf_test", SaveMode.OVERWRITE);
			g.Start();
			yield return WaitFor(() => HighLogic.LoadedScene == GameScenes.SPACECENTER, 600, "space center");
			yield return new WaitForSecondsRealtime(3);

			string craft = Path.Combine(KSPUtil.ApplicationRootPath, "Ships/VAB/Kerbal 1.craft");
			// Photo and moments scenes launch a copy of the stock craft with two camera parts
			// added (see PhotoCraft).
			if (scenes.Contains("photo") || scenes.Contains("moments")) craft = PhotoCraft(craft);
			// Crew is taken from the roster's default crew for the craft's own config node.
			FlightDriver.StartWithNewLaunch(craft, "Squad/Flags/default", "LaunchPad",
				HighLogic.CurrentGame.CrewRoster.DefaultCrewForVessel(ConfigNode.Load(craft)));
			// Flight counts as ready only when the vessel exists and FaunaWorld has an instance,
			// since every scene reads FaunaWorld.Instance.
			yield return WaitFor(() => HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && FlightGlobals.ActiveVessel != null
				&& FaunaWorld.Instance != null, 600, "flight");
			yield return new WaitForSecondsRealtime(5);
			Note(FaunaWorld.Instance.TestCatalogue());

			// Ids are trimmed. An empty entry, such as one left by a trailing comma, reaches the
			// default case of Scene and throws as an unknown scene.
			foreach (string f in scenes.Split(','))
				yield return Scene(f.Trim());
			Note("done");
			File.WriteAllText(Path.Combine(outDir, "DONE"), "ok");
			Application.Quit();
		}

		IEnumerator Scene(string id)
		{
			// These two scenes need no habitat spot, so they return before the search.
			if (id == "parts") { Note("== parts"); yield return PartsShow(); yield break; }
			if (id == "bestiary") { Note("== bestiary"); yield return BestiaryScene(); yield break; }
			FaunaWorld w = FaunaWorld.Instance;
			CelestialBody kerbin = FlightGlobals.GetHomeBody();
			// sun is the longitude under the sun. Offsets from it choose the time of day: sun - 35
			// is in daylight, sun + 180 is the opposite side of the planet, and at the equator sun
			// + 95 lies just past the terminator on the night side.
			double sun = kerbin.GetLongitude(Planetarium.fetch.Sun.position), lon = sun - 35;
			double minLat = 0, lat;
			// Optional extra test on a candidate latitude and longitude. Find accepts a spot only
			// if this also passes.
			Func<double, double, bool> also = null;
			string target;
			// Picks the species to look for and where along the day/night line to start searching.
			// Cases with no lon assignment keep sun - 35.
			switch (id)
			{
				case "grass_day": target = "strider"; break;
				case "mountain_day": target = "bul"; break;
				case "grass_night": target = "gloamer"; lon = sun + 180; break;
				case "ocean": target = "lumenfin"; break;
				case "school": target = "lumenfin"; lon = sun - 40; break;
				case "desert_day": target = "dunewing"; break;
				case "scare": target = "strider"; lon = sun - 45; break;
				case "film_strider":
				case "film_scare": target = "strider"; lon = sun - 50; break;
				case "film_cragbuck": target = "cragbuck"; lon = sun - 50; break;
				case "film_filin": target = "filin"; lon = sun - 50; break;
				case "film_fish": target = "lumenfin"; lon = sun - 40; break;
				case "film_school": target = "lumenfin"; lon = sun - 40; break;
				case "film_gloamer": target = "gloamer"; lon = sun - 50; break;
				case "film_flock": target = "flitter"; lon = sun - 50; break;
				// These three start at the default longitude, but fixed coordinates further down
				// replace whatever the search finds.
				case "film_perch": case "film_roost": case "diag_stray": target = "flitter"; break;
				case "film_migration": target = "flitter"; lon = sun - 50; minLat = 10; break;
				case "film_dunewing": target = "dunewing"; lon = sun - 50; break;
				case "film_plumebeak": target = "plumebeak"; lon = sun - 50; break;
				case "film_gyrewing": target = "gyrewing"; lon = sun - 50; break;
				case "film_sailcrest": target = "sailcrest"; lon = sun - 50; break;
				case "film_emberkite": target = "emberkite"; lon = sun - 50; break;
				case "film_duskvane": target = "duskvane"; lon = sun + 95; break;
				case "film_hunt": target = "gloamer"; lon = sun + 95; break;
				case "hunt": target = "gloamer"; lon = sun + 180; break;
				case "show_grass": target = "strider"; lon = sun - 55; break;
				case "show_mountain": target = "bul"; lon = sun - 55; break;
				case "show_shore": target = "cococlaw"; lon = sun - 55; break;
				case "trees": target = "strider"; lon = sun - 50; break;
				case "ksc": target = "strider"; break;
				case "photo": target = "strider"; lon = sun - 45; break;
				case "moments": target = "gloamer"; lon = sun + 95; break;
				default:
					// Prefixed ids carry the species after the colon. Each Substring length is the
					// prefix length: "film_hunt:" and "film_walk:" are 10 characters,
					// "film_night:" is 11, "inspect:" is 8.
					if (id.StartsWith("film_hunt:", StringComparison.Ordinal))
				{
					target = id.Substring(10);
					// Night-active hunters go just past the terminator and others into daylight.
					// An unknown species compares as not Night, then fails at the next check.
					lon = w.TestSpecies(target)?.Stats.Activity == Logic.Activity.Night ? sun + 95 : sun - 10;
				}
				else if (id.StartsWith("film_walk:", StringComparison.Ordinal))
				{
					target = id.Substring(10);
					lon = w.TestSpecies(target)?.Stats.Activity == Logic.Activity.Night ? sun + 95 : sun - 50;
				}
				else if (id.StartsWith("film_night:", StringComparison.Ordinal))
				{
					target = id.Substring(11);
					lon = sun + 180;
				}
				else if (id.StartsWith("inspect:", StringComparison.Ordinal))
				{
					target = id.Substring(8);
					lon = sun - 55;
				}
				else throw new ArgumentException("unknown scene " + id);
				break;
			}
			// A species that is not loaded stops the scene with an exception, so Guard fails the
			// whole run.
			Logic.SpeciesDef sp = w.TestSpecies(target) ?? throw new InvalidOperationException(target + " is not loaded");
			// Hunters need a spot where at least one of their listed, loaded prey also has
			// positive density.
			if (id.StartsWith("film_hunt:", StringComparison.Ordinal))
				also = (la, lo) => sp.Prey.Any(p => w.TestSpecies(p) != null && w.TestDensity(w.TestSpecies(p), kerbin, la, lo) > 0);
			// lat and lon are both outputs here. lon comes in as the starting longitude and is
			// overwritten with the spot found.
			if (!Find(w, kerbin, sp, lon, out lat, out lon, minLat, also))
			{ Note(id + ": no spot for " + target + " found"); yield break; }
			// Night hunters and night walkers are moved to where the sun is 5 degrees below the
			// horizon, taking the sun as on the equator. Then cos H = sin(-5°)/cos(lat), and H is
			// the longitude offset from sun. At lat 0, h = -0.087 and H ≈ 95°, the same offset
			// used above. At lat 60, H ≈ 100°.
			if ((also != null || id.StartsWith("film_walk:", StringComparison.Ordinal)) && sp.Stats.Activity == Logic.Activity.Night)
				for (int i = 0; i < 2; i++)
				{
					double h = Math.Sin(-5 * Math.PI / 180) / Math.Cos(lat * Math.PI / 180);
					// The search is repeated once, because the new latitude changes H. minLat =
					// |lat| keeps the second search from drifting toward the equator. |h| > 1
					// means no such hour exists at that latitude, so the first spot is kept.
					if (Math.Abs(h) > 1 || !Find(w, kerbin, sp, sun + Math.Acos(h) * 180 / Math.PI, out double la, out double lo, Math.Abs(lat), also)) break;
					lat = la; lon = lo;
				}
			// Fixed coordinates used by these three scenes, overriding the search.
			if (id == "film_perch" || id == "film_roost" || id == "diag_stray") { lat = -0.22; lon = -74.808; }
			if (id == "ksc") { lat = SpaceCenter.Instance.Latitude; lon = SpaceCenter.Instance.Longitude; }
			bool water = sp.Stats.Medium == Logic.Medium.Water;
			Note("== " + id + ": " + target + " habitat at " + lat.ToString("F2", ci) + ", " + lon.ToString("F2", ci)
				+ " (" + ScienceUtil.GetExperimentBiome(kerbin, lat, lon) + ", ground " + kerbin.TerrainAltitude(lat, lon, true).ToString("F0", ci) + " m)");
			// Density multiplier for this scene, stated before the test runs. Scenes needing many
			// animals close by get 30, other film scenes 6, everything else 1.
			FaunaWorld.TestDensityScale = id.StartsWith("inspect:", StringComparison.Ordinal)
				|| id.StartsWith("film_hunt:", StringComparison.Ordinal)
				|| id.StartsWith("film_walk:", StringComparison.Ordinal)
				|| id.StartsWith("film_night:", StringComparison.Ordinal)
				|| id == "ksc" || id == "scare" || id == "photo" || id == "moments" || id == "hunt"
				|| id == "film_gyrewing" || id == "film_plumebeak" || id == "film_sailcrest" || id == "film_emberkite"
				|| id == "film_duskvane" ? 30 : id.StartsWith("film_", StringComparison.Ordinal) ? 6 : 1;
			// Parks the craft 1.5 m above the ground, or at sea level on water.
			Hold(kerbin, lat, lon, water, 1.5);
			bool show = id.StartsWith("show_", StringComparison.Ordinal) || id.StartsWith("inspect:", StringComparison.Ordinal);
			// Showcase and inspect scenes wait longer before measuring.
			yield return Settle(w, show ? 15 : 6);
			Vessel v = FlightGlobals.ActiveVessel;
			foreach (string l in w.TestHerds(v.GetWorldPos3D())) Note("  " + l);
			Note("  " + w.TestGaps(300));
			Note("  " + DrawnGround.Tree(kerbin, FlightGlobals.ActiveVessel.latitude, FlightGlobals.ActiveVessel.longitude));
			// Two timing passes at the same spot: first with the fauna running, then with TestOn
			// cleared. TestOn is set again before any filming.
			yield return Time2(id, "on");
			FaunaWorld.TestOn = false;
			yield return Time2(id, "off");
			FaunaWorld.TestOn = true;
			yield return new WaitForSecondsRealtime(2);
			Note("  motion: " + w.TestMotion());

			// These three scenes work from the fixed spot and leave before the general branches
			// below.
			if (id == "film_migration") { yield return MigrationFilm(id, w, kerbin, v); yield break; }
			if (id == "film_roost") { yield return RoostFilm(id, w, kerbin, v); yield break; }
			if (id == "diag_stray") { yield return DiagStray(id, w, kerbin, v); yield break; }

			// Reports how far the nearest land animal is from the pad against the space centre's
			// cleared radius, then tests the settings switch.
			if (id == "ksc")
			{
				Note("  nearest land animal " + w.TestNearestAnimal(kerbin.GetWorldSurfacePosition(lat, lon, kerbin.TerrainAltitude(lat, lon, true))).ToString("F0", ci)
					+ " m from the space centre (cleared: " + SpaceCenter.Instance.AreaRadius.ToString("F0", ci) + " m)");
				yield return SettingsPage(w, v);
				yield break;
			}
			if (id.StartsWith("film_", StringComparison.Ordinal))
			{
				yield return FilmScene(id, target, w, kerbin, v);
				yield break;
			}
			if (id == "trees") { yield return Trees(kerbin, v); yield break; }
			if (id == "scare") { yield return Scare(w, kerbin, v); yield break; }
			if (id == "photo") { yield return PhotoScene(w, kerbin, v); yield break; }
			if (id == "moments") { yield return MomentsScene(w, kerbin, v); yield break; }
			if (id == "hunt") { yield return Hunt(w, kerbin, v); yield break; }
			if (id == "school") { yield return School(w, kerbin, v); yield break; }
			if (show) { yield return Showcase(id, w, kerbin, v, id.StartsWith("inspect:", StringComparison.Ordinal) ? target : null); yield break; }
			// Default survey: looks at up to six herd indices and photographs at most three
			// distinct species.
			HashSet<string> done = new HashSet<string>();
			for (int k = 0; k < 6 && done.Count < 3; k++)
			{
				string species; Vector3d centre;
				if (w.TestHerdCentre(k, v.GetWorldPos3D(), out species, out centre) && !done.Contains(species))
				{
					done.Add(species);
					// away is the horizontal direction from the herd to the craft. When the craft
					// is straight above, that direction is near zero, so a horizontal direction
					// derived from world right is used instead.
					Vector3d up = (centre - kerbin.position).normalized;
					Vector3d away = Vector3d.Exclude(up, v.GetWorldPos3D() - centre).normalized;
					if (away.sqrMagnitude < 0.5) away = Vector3d.Exclude(up, Vector3d.right).normalized;
					// The craft is moved to 40 m out on that side so the herd is loaded around it.
					// After the pause its centre is read again, because the herd has moved.
					Vector3d o = centre + away * 40;
					Hold(kerbin, kerbin.GetLatitude(o), kerbin.GetLongitude(o), water);
					yield return new WaitForSecondsRealtime(4);
					w.TestHerdCentre(0, v.GetWorldPos3D(), out _, out centre, species);
					up = (centre - kerbin.position).normalized;
					// Close shot from 16 m out, 1 m above water or 3 m above land, then a wide
					// shot from 160 m out and 70 m up.
					yield return Shot(id + "-" + species + "-near", centre, away * 16 + up * (water ? 1.0 : 3.0));
					yield return Shot(id + "-" + species + "-wide", centre, away * 160 + up * 70);
					foreach (string n in w.TestNear()) Note("    near " + n);
				}
			}
		}

		IEnumerator Trees(CelestialBody kerbin, Vessel v)
		{
			// The models themselves first.
			foreach (string m in new[] { "oakTrunkLOD0", "pinetrunk0", "palmtreetrunk", "oakLeavesLOD1", "pineleaves1" })
			{
				// Reports each named prefab's meshes (vertex count and bounds size) and how many
				// mesh colliders it has, or that the database lacks it.
				GameObject go = GameDatabase.Instance.GetModelPrefab("Parallax_StockScatterTextures/Models/Kerbin/" + m);
				Note("  model " + m + ": " + (go == null ? "not in GameDatabase" :
					string.Join(", ", go.GetComponentsInChildren<MeshFilter>(true).Select(f => f.name + " " + (f.sharedMesh != null ? f.sharedMesh.vertexCount + "v " + f.sharedMesh.bounds.size.ToString("F2") : "-")).ToArray())
					+ "; colliders " + go.GetComponentsInChildren<MeshCollider>(true).Length));
			}
			// Step around a spiral of spots until a tall Parallax collider turns up near the craft.
			Collider tree = null;
			Vector3 up = Vector3.up, at = Vector3.zero;
			// Candidate points lie on a spiral around a fixed centre. The angle advances 2.4
			// radians per step and the radius grows 0.02 degrees per step, so k = 10 is 0.2
			// degrees out. The search stops at a tall collider, at 16 accepted hops, or after 400
			// candidates.
			for (int hop = 0, k = 0; hop < 16 && k < 400 && tree == null; k++)
			{
				double la = -0.1 + 0.02 * k * Math.Sin(k * 2.4), lo = -74.6 + 0.02 * k * Math.Cos(k * 2.4);
				double alt = kerbin.TerrainAltitude(la, lo, true);
				string biome = ScienceUtil.GetExperimentBiome(kerbin, la, lo);
				// Skips the first eight candidates, ground below 60 m or above 1900 m, and any
				// biome other than the four listed. Only accepted points count as hops.
				if (k < 8 || alt < 60 || alt > 1900 || (biome != "Grasslands" && biome != "Highlands" && biome != "Shores" && biome != "Mountains")) continue;
				hop++;
				Hold(kerbin, la, lo, false, 1.5);
				// Seven seconds at each hop so the scatter around the craft has time to produce
				// colliders.
				yield return new WaitForSecondsRealtime(7);
				at = v.transform.position; up = (at - (Vector3)kerbin.position).normalized;
				int scene = 0, tall = 0; float nearest = 0f, nearestDist = float.MaxValue;
				var kinds = new Dictionary<string, int>();
				// All layers out to 3 km, ignoring triggers; only objects whose names start with
				// Parallax are counted.
				foreach (Collider c in Physics.OverlapSphere(at, 3000, -1, QueryTriggerInteraction.Ignore))
				{
					if (!c.gameObject.name.StartsWith("Parallax", StringComparison.Ordinal)) continue;
					float dist = (c.bounds.center - at).magnitude;
					// Height is the bounding-box extent projected onto the local up, doubled, so
					// it works however the world axes sit.
					float height = 2 * Vector3.Dot(c.bounds.extents, new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z)));
					MeshCollider mc = c as MeshCollider;
					string kind = (mc != null && mc.sharedMesh != null ? mc.sharedMesh.vertexCount + "v" : c.GetType().Name) + " ~" + Mathf.Round(height) + "m";
					kinds[kind] = kinds.TryGetValue(kind, out int had) ? had + 1 : 1;
					// nearest keeps the largest distance seen, which the note reports as how far
					// out colliders reach.
					scene++; nearest = Mathf.Max(nearest, dist);
					// Colliders over 4 m tall count as trees. The closest one becomes the subject,
					// which also ends the hop loop.
					if (height > 4) { tall++; if (dist < nearestDist) { nearestDist = dist; tree = c; } }
				}
				Note("  hop " + hop + " at " + v.latitude.ToString("F3", ci) + ", " + v.longitude.ToString("F3", ci) + " (" + ScienceUtil.GetExperimentBiome(kerbin, v.latitude, v.longitude) + ", " + v.altitude.ToString("F0", ci) + " m): " + scene + " Parallax colliders out to " + nearest.ToString("F0", ci) + " m, " + tall + " over 4 m tall; " + string.Join(", ", kinds.OrderByDescending(s => s.Value).Take(8).Select(s => s.Value + "x " + s.Key).ToArray()));
			}
			if (tree == null) { Note("  trees: no tall Parallax collider found"); yield break; }
			Bounds b = tree.bounds;
			MeshCollider mesh = tree as MeshCollider;
			// Sample a grid of downward rays over the collider from above.
			Vector3 bottom = b.center - up * Vector3.Dot(b.extents, new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z)));
			// east and north form a horizontal basis from world right crossed with up.
			Vector3 east = Vector3.Cross(up, Vector3.right).normalized, north = Vector3.Cross(up, east);
			// Rays are spaced 0.3 m over a square of side 2 × radius. With radius 3 that is about
			// 21 rays per side, or roughly 440 in all.
			float radius = Mathf.Max(b.extents.x, b.extents.z, b.extents.y);
			float top = 2 * radius;
			int rays = 0, hit = 0, upward = 0;
			List<float> heights = new List<float>();
			for (float a = -radius; a <= radius; a += 0.3f)
			for (float t = -radius; t <= radius; t += 0.3f)
			{
				rays++;
				Vector3 o = bottom + east * a + north * t + up * top;
				RaycastHit rh;
				// Each ray starts 2 × radius above the base and runs 4 × radius downward.
				// Collider.Raycast tests only this one collider.
				if (tree.Raycast(new Ray(o, -up), out rh, 2 * top))
				{
					hit++;
					// A normal with a dot product over 0.7 against up, within about 45 degrees,
					// counts as an upward surface. Its height above the base is kept.
					if (Vector3.Dot(rh.normal, up) > 0.7f) { upward++; heights.Add(Vector3.Dot(rh.point - bottom, up)); }
				}
			}
			// After sorting, the note reads minimum, quartiles, median and maximum by index. With
			// 100 heights these are indices 0, 25, 50, 75 and 99.
			heights.Sort();
			Note("  tree " + tree.gameObject.name + " (" + (mesh != null && mesh.sharedMesh != null ? mesh.sharedMesh.name + " " + mesh.sharedMesh.vertexCount + "v" : "") + ", scale " + tree.transform.lossyScale.ToString("F2")
				+ ", its up . radial " + Vector3.Dot(tree.transform.up, up).ToString("F3", ci) + ") at " + (b.center - at).magnitude.ToString("F0", ci) + " m, bounds " + b.size.ToString("F1")
				+ ": " + rays + " rays, " + hit + " hit, " + upward + " on upward surfaces, heights above its base "
				+ (heights.Count > 0 ? heights[0].ToString("F1", ci) + " / " + heights[heights.Count / 4].ToString("F1", ci) + " / " + heights[heights.Count / 2].ToString("F1", ci) + " / " + heights[heights.Count * 3 / 4].ToString("F1", ci) + " / " + heights[heights.Count - 1].ToString("F1", ci) + " m (min/q1/median/q3/max)" : "-"));
			Vector3d tc = b.center;
			// Both shots look from the craft's side of the tree, scaled by the tree's size.
			Vector3d side = Vector3d.Exclude((Vector3d)up, (Vector3d)at - tc).normalized;
			yield return Shot("trees-nearest", tc, side * (1.5 * radius + 10) + (Vector3d)up * (0.3 * radius));
			yield return Shot("trees-wide", tc, side * (6f * radius + 30) + (Vector3d)up * (2.0 * radius));
		}

		IEnumerator Showcase(string id, FaunaWorld w, CelestialBody kerbin, Vessel v, string only)
		{
			HashSet<string> done = new HashSet<string>();
			// Tries up to 14 herd indices. It stops after five species, or after one when only a
			// single species is being inspected.
			for (int k = 0; k < 14 && done.Count < (only != null ? 1 : 5); k++)
			{
				string species; Vector3d centre;
				// Species without a loaded model are skipped.
				if (!(w.TestHerdCentre(k, v.GetWorldPos3D(), out species, out centre, only) && !done.Contains(species) && w.TestHasModel(species))) continue;
				done.Add(species);
				Logic.SpeciesDef sp = w.TestSpecies(species);
				// sun is the horizontal direction toward the sun. The viewpoint is that direction
				// turned 35 degrees about up, and the craft is parked 70 m out along it.
				Vector3d up = (centre - kerbin.position).normalized, sun = Vector3d.Exclude(up, Planetarium.fetch.Sun.position - centre).normalized;
				Vector3d away = Quaternion.AngleAxis(35, up) * sun;
				Vector3d br = centre + away * 70;
				Hold(kerbin, kerbin.GetLatitude(br), kerbin.GetLongitude(br), false);
				yield return new WaitForSecondsRealtime(8);
				w.TestHerdCentre(0, v.GetWorldPos3D(), out _, out centre, species);
				// One animal is picked near the point 30 m toward the camera side, and later
				// frames keep following whichever animal is nearest to it.
				Vector3d one = w.TestNearestAnimal(species, centre + away * 30);
				up = (one - kerbin.position).normalized;
				// The camera sits 2.2 body lengths plus 1.2 m away. A 2 m animal gives 5.6 m, and
				// the height is at least 1.4 m or 0.6 m above the animal.
				double away2 = 2.2 * sp.Length + 1.2, high = Math.Max(1.4, sp.Height + 0.6);
				// Each call moves one to the nearest animal of the species and aims at half its
				// height, so the shot follows a moving animal.
				Func<Vector3d> head = () => { one = w.TestNearestAnimal(species, one); return one + up * (0.5 * sp.Height); };
				Func<Vector3d> herd = () => { Vector3d c; string s2; w.TestHerdCentre(0, v.GetWorldPos3D(), out s2, out c, species); return c; };
				yield return Shot(id + "-" + species + "-eye", head, away * away2 + up * high);
				// Waits for the frame to finish rendering before noting the gaps at 80 m.
				yield return new WaitForEndOfFrame();
				Note("    " + species + " close up: " + w.TestGaps(80));
				if (only != null) yield return Burst(id + "-" + species + "-motion", head, away * away2 + up * high, 10, 0.12f);
				if (only != null)
				{
					// How far the animal's ground plane turns from frame to frame while the camera follows it.
					FlightCamera.fetch.DeactivateUpdate();
					double turned = 0, walked = 0, worst = 0;
					Vector3 n0 = Vector3.zero, at0 = Vector3.zero;
					for (int frame = 0; frame < 180; frame++)
					{
						Aim(head(), away * away2 + up * high);
						yield return new WaitForEndOfFrame();
						Note("    trace " + frame + " dt " + Time.deltaTime.ToString("F3", ci) + ": " + w.TestTrace(species, one));
						Vector3 n, at;
						if (w.TestPlane(species, one, out n, out at))
						{
							// The first valid plane only sets the reference. After that, each
							// frame adds the angle between consecutive ground normals and the
							// distance the contact point moved.
							if (n0 != Vector3.zero) { double a = Vector3.Angle(n0, n); turned += a; worst = Math.Max(worst, a); walked += (at - at0).magnitude; }
							n0 = n; at0 = at;
						}
					}
					// Degrees per metre uses at least 0.1 m of travel, so a standing animal does
					// not divide by zero.
					Note("    " + species + " ground plane: turned " + turned.ToString("F1", ci) + " deg over " + walked.ToString("F1", ci) + " m ("
						+ (turned / Math.Max(walked, 0.1)).ToString("F1", ci) + " deg/m), at most " + worst.ToString("F2", ci) + " deg in a frame");
					FlightCamera.fetch.ActivateUpdate();
				}
				// Three more views with the offset turned 90, 180 and 270 degrees about up, at the
				// same height.
				if (only != null)
					foreach (float a in new[] { 90f, 180f, 270f })
						yield return Shot(id + "-" + species + "-side" + a.ToString("F0", ci), head, (Vector3d)(Quaternion.AngleAxis(a, up) * (Vector3)(away * away2)) + up * high);
				yield return Shot(id + "-" + species + "-herd", herd, away * 30 + up * 7);
			}
		}

		IEnumerator Scare(FaunaWorld w, CelestialBody kerbin, Vessel v)
		{
			string species; Vector3d centre;
			// Works only on a strider herd near the craft.
			if (!w.TestHerdCentre(0, v.GetWorldPos3D(), out species, out centre, "strider")) { Note("  scare: no strider herd"); yield break; }
			Vector3d up = (centre - kerbin.position).normalized, away = Vector3d.Exclude(up, v.GetWorldPos3D() - centre).normalized;
			// The craft is parked 90 m from the herd, on the side it already stood on.
			Hold(kerbin, kerbin.GetLatitude(centre + away * 90), kerbin.GetLongitude(centre + away * 90), false);
			yield return new WaitForSecondsRealtime(5);
			w.TestHerdCentre(0, v.GetWorldPos3D(), out _, out centre, species);
			Note("  scare: before: " + w.TestStates(species, centre));
			// Plays a heard jet 300 m out and records states before, 2 s after and 22 s after.
			w.TestHear(kerbin, centre + away * 300, Logic.Noise.Jet(100));
			yield return new WaitForSecondsRealtime(2);
			Note("  scare: 2 s after a 100 kN jet heard at 300 m: " + w.TestStates(species, centre));
			yield return new WaitForSecondsRealtime(20);
			w.TestHerdCentre(0, v.GetWorldPos3D(), out _, out centre, species);
			Note("  scare: 22 s later: " + w.TestStates(species, centre));
			// Then a seen threat 40 m out. The flee burst follows the herd centre each frame.
			FaunaApi.Threaten(kerbin, centre + away * 40, 120, 30);
			yield return new WaitForSecondsRealtime(1.5f);
			Note("  scare: 1.5 s after a threat seen at 40 m: " + w.TestStates(species, centre) + "; " + w.TestMotion());
			Logic.SpeciesDef sp = w.TestSpecies(species);
			Func<Vector3d> herd = () => { Vector3d c; string s2; w.TestHerdCentre(0, v.GetWorldPos3D(), out s2, out c, species); return c; };
			yield return Burst("scare-" + species + "-flee", herd, away * 25 + up * 8, 10, 0.25f);
			Note("  scare: fleeing: " + w.TestStates(species, herd()) + "; " + w.TestMotion());
		}

		IEnumerator FilmScene(string id, string species, FaunaWorld w, CelestialBody kerbin, Vessel v)
		{
			if (id == "film_hunt" || id.StartsWith("film_hunt:", StringComparison.Ordinal))
			{
				// A bare film_hunt films any chase. The prefixed form films only the named hunter,
				// and only its kills are counted.
				string who = id == "film_hunt" ? null : species;
				Logic.SpeciesDef hunter = w.TestSpecies(species);
				Vector3d herdAt = Vector3d.zero;
				string prey = null;
				if (who != null)
				{
					// Put two hunters next to the nearest herd of something they hunt.
					double nearest = double.MaxValue;
					// Picks the nearest herd, measured from the craft, of any listed prey the
					// ecosystem confirms this hunter takes.
					foreach (string p in hunter.Prey)
					{
						Logic.SpeciesDef ps = w.TestSpecies(p);
						string found; Vector3d pc;
						if (ps != null && Logic.Ecosystem.Hunts(hunter, ps) && w.TestHerdCentre(0, v.GetWorldPos3D(), out found, out pc, p)
							&& (pc - v.GetWorldPos3D()).magnitude < nearest)
						{
							nearest = (pc - v.GetWorldPos3D()).magnitude;
							herdAt = pc;
							prey = p;
						}
					}
					if (prey == null) { Note("  " + id + ": none of its prey (" + string.Join(", ", hunter.Prey) + ") near"); yield break; }
					Vector3d herdUp = (herdAt - kerbin.position).normalized;
					// Two hunters are placed 40 m from the herd in a horizontal direction derived
					// from world right.
					w.TestSpawn(species, herdAt + Vector3d.Exclude(herdUp, Vector3d.right).normalized * 40, 2);
					Note("  " + id + ": two placed 40 m from a " + prey + " herd " + nearest.ToString("F0", ci) + " m from the craft");
				}
				// Predators are made hungry, then the scene polls every 0.25 s for up to 240 s for
				// a chase. When a hunter is named, states are noted every 30 s.
				w.TestMakeHungry();
				float until = Time.realtimeSinceStartup + 240, start = Time.realtimeSinceStartup, nextNote = start + 30;
				Func<Vector3d> chaser = null;
				while (Time.realtimeSinceStartup < until && !w.TestChaser(out chaser, Logic.AnimalState.Chase, 1, false, who))
				{
					if (who != null && Time.realtimeSinceStartup > nextNote)
					{
						nextNote += 30;
						Note("    " + (Time.realtimeSinceStartup - start).ToString("F0", ci) + " s: " + w.TestStates(species, herdAt));
					}
					yield return new WaitForSecondsRealtime(0.25f);
				}
				if (chaser == null)
				{
					Note("  " + id + ": no chase within 240 s; stalking now " + w.TestCount(Logic.AnimalState.Stalk) + ", chasing " + w.TestCount(Logic.AnimalState.Chase));
					yield break;
				}
				Note("  " + id + ": a chase after " + (Time.realtimeSinceStartup - start).ToString("F0", ci) + " s");
				int kills = 0;
				string last = "";
				// Counts kills during the film. With a named hunter, only kills whose predator
				// matches its title count.
				Action<string, string, Vector3d> eaten = (preyName, pred, at) => { if (who == null || pred == hunter.Title) { kills++; last = preyName; } };
				// Subscribed just for the film and removed right after it.
				FaunaApi.Eaten += eaten;
				Vector3d up0 = (chaser() - kerbin.position).normalized;
				// side is a horizontal direction perpendicular to world right at the chase start.
				// up0 and side stay fixed for the whole film.
				Vector3d side = Vector3d.Exclude(up0, Vector3d.Cross(up0, Vector3d.right)).normalized;
				Logic.SpeciesDef sp0 = w.TestSpecies(species);
				// Camera distance is at least 3 m or four body lengths; height is 1.2 times that,
				// held between 2.5 and 4.5 m. Length 1.5 gives back 6 and high 4.5.
				double back = Math.Max(3, 4 * sp0.Length);
				double high = Math.Max(2.5, Math.Min(4.5, 1.2 * back));
				double apart = 0;
				// Frame the hunter and its nearest prey together while they are close.
				Func<Vector3d> pair = () =>
				{
					Vector3d a = chaser();
					Vector3d b;
					apart = w.TestNearestPrey(sp0, a, out b);
					if (apart > 40) { apart = 0; return a; }
					return (a + b) * 0.5;
				};
				// Called once so that apart holds a value before the first framing distance is
				// set.
				pair();
				double frame = Math.Max(back, 1.6 * apart);
				yield return Film(id.Replace(':', '-'), pair, t =>
				{
					// The framing distance eases 5 % per frame toward max(back, 1.6 × apart). From
					// 6 m with prey 10 m apart, the target is 16 and the next frame is 6.5.
					frame += (Math.Max(back, 1.6 * apart) - frame) * 0.05;
					return side * frame + up0 * Math.Max(high, 0.45 * frame);
				}, 45);
				FaunaApi.Eaten -= eaten;
				Note("  " + id + " after the film: " + w.TestStates(species, chaser()) + "; kills during it " + kills + (last != "" ? " (a " + last + ")" : ""));
				yield break;
			}

			Vector3d centre;
			// Other film scenes work on the nearest herd of the species and stop with a note if
			// there is none.
			if (!w.TestHerdCentre(0, v.GetWorldPos3D(), out _, out centre, species)) { Note("  " + id + ": no " + species + " herd"); yield break; }
			Vector3d up = (centre - kerbin.position).normalized;
			Vector3d sun = Vector3d.Exclude(up, Planetarium.fetch.Sun.position - centre).normalized;
			// The craft is parked 120 m from the herd toward the sun, splashed for the fish
			// scenes.
			Vector3d stand = centre + sun * 120;
			Hold(kerbin, kerbin.GetLatitude(stand), kerbin.GetLongitude(stand), id == "film_fish" || id == "film_school");
			yield return new WaitForSecondsRealtime(8);
			w.TestHerdCentre(0, v.GetWorldPos3D(), out _, out centre, species);
			Logic.SpeciesDef sp = w.TestSpecies(species);
			Vector3d one = w.TestNearestAnimal(species, centre);
			up = (one - kerbin.position).normalized;
			// Tracks the nearest animal as it moves and aims at 0.45 of its height. herd aims 0.8
			// m above the herd centre.
			Func<Vector3d> animal = () => { one = w.TestNearestAnimal(species, one); return one + up * (0.45 * sp.Height); };
			Func<Vector3d> herd = () => { Vector3d c; w.TestHerdCentre(0, v.GetWorldPos3D(), out _, out c, species); return c + up * 0.8; };
			// Default orbit radius and height, from the species size.
			double dist = 2.2 * sp.Length + 1.5, height = Math.Max(1.4, sp.Height + 0.4);

			// A camera circling the subject, starting 30 degrees off the sun line.
			Func<double, Vector3d> Orbit(double d, double h, double degPerSec)
			{
				// The offset starts 30 degrees off the sun line and turns degPerSec about up per
				// second of film time, at distance d and height h. A rate of 0 gives a fixed
				// viewpoint.
				return t => (Vector3d)(Quaternion.AngleAxis((float)(-30 + degPerSec * t), (Vector3)up) * (Vector3)sun) * d + up * h;
			}

			switch (id)
			{
				case "film_scare":
					// A calm clip, then a seen threat 30 m sunward of the animal, then the
					// reaction.
					yield return Film(id + "-calm", animal, Orbit(14, 3, 2), 4);
					FaunaApi.Threaten(kerbin, one + sun * 30, 150, 30);
					yield return Film(id, animal, Orbit(14, 3, 1), 10);
					break;
				case "film_fish":
				{
					// When a GPU school exists, its smoothed centre is filmed, orbiting and then
					// still. Otherwise the nearest single fish is filmed up close.
					if (w.TestSchool(v.GetWorldPos3D(), v.GetWorldPos3D(), out _) != "no GPU school")
					{
						Func<Vector3d> school = Smooth(() => { Vector3d c; w.TestSchool(v.GetWorldPos3D(), v.GetWorldPos3D(), out c); return c; });
						yield return Film(id, school, Orbit(25, 0, 4), 10);
						yield return Film(id + "-still", school, Orbit(30, 0, 0), 10, true);
					}
					else yield return Film(id, animal, Orbit(4, 0.8, 6), 10);
					break;
				}
				case "film_school":
				{
					// School centre lagged by Smooth so that the camera does not jump with it.
					Func<Vector3d> school = Smooth(() => { Vector3d c; w.TestSchool(v.GetWorldPos3D(), v.GetWorldPos3D(), out c); return c; });
					yield return Film(id, school, Orbit(45, 3, 2), 20);
					yield return Film(id + "-still", school, Orbit(45, 3, 0), 15, true);
					yield return Film(id + "-close", school, Orbit(6, 0, 6), 10);
					// Three clapclaps next to the school, hungry, and the pack's states logged while it is filmed.
					int kills = 0;
					// Counts every lumenfin eaten while the pack is filmed, whatever the predator.
					Action<string, string, Vector3d> eaten = (prey, pred, at) => { if (prey == "lumenfin") kills++; };
					FaunaApi.Eaten += eaten;
					Vector3d mid = school();
					// Three clapclaps are spawned 15 m from the school centre, horizontally.
					Vector3d off = Vector3d.Exclude((mid - kerbin.position).normalized, Vector3d.right).normalized * 15;
					Note("  " + id + ": predators placed " + (w.TestSpawn("clapclap", mid + off, 3) ? "" : "NOT ")
						+ "(3 clapclaps, 15 m off); " + w.TestMakeHungry() + " predator herds made hungry");
					Vector3d p0 = w.TestNearestAnimal("clapclap", school());
					// Follows the nearest clapclap from frame to frame.
					Func<Vector3d> pack = () => { p0 = w.TestNearestAnimal("clapclap", p0); return p0; };
					Vector3d pup = (p0 - kerbin.position).normalized;
					List<string> states = new List<string>();
					Func<double, Vector3d> obs = t =>
					{
						// Adds one line each time film time passes a whole second. Warm-up and
						// setup calls use t = 0 and add none, so the list runs 1 s, 2 s, and
						// onward.
						if (states.Count < t) states.Add(((int)t) + " s " + w.TestStates("clapclap", p0) + " " + (p0 - school()).magnitude.ToString("F0", ci) + " m from the school");
						// Fixed offset 10 m to the side and 2 m up from the pack's starting
						// radial.
						return Vector3d.Exclude(pup, Vector3d.Cross(pup, Vector3d.right)).normalized * 10 + pup * 2;
					};
					yield return Film(id + "-predator", pack, obs, 20);
					foreach (string s in states) Note("    pack " + s);
					yield return Film(id + "-hunt", school, Orbit(40, 3, 3), 15);
					Vector3d zoom = school();
					Vector3d aft = w.TestNearestAnimal("clapclap", zoom);
					// The static school counters split snaps into catches, misses and catches made
					// by the logic alone.
					Note("    snaps at school fish: " + FaunaWorld.SchoolCatches + " caught (a fish at the jaws), "
						+ FaunaWorld.SchoolMisses + " missed (it had dodged), " + FaunaWorld.SchoolUnseen + " taken by the logic alone (school out of sight)");
					foreach (string s in FaunaWorld.MissInfo) Note("      miss: " + s);
					Note("    pack after the films: nearest clapclap " + (aft - zoom).magnitude.ToString("F0", ci) + " m from the school centre; "
						+ w.TestStates("clapclap", aft) + "; school: " + w.TestSchool(v.GetWorldPos3D(), aft, out _));
					FaunaApi.Eaten -= eaten;
					Note("  " + id + ": after 40 s with the pack, " + kills + " lumenfin taken; " + w.TestSchool(v.GetWorldPos3D(), v.GetWorldPos3D(), out _));
					Vector3d patch = school();
					// The craft is parked right above the school to see whether it scatters.
					Hold(kerbin, kerbin.GetLatitude(patch), kerbin.GetLongitude(patch), true);
					yield return Film(id + "-scare", school, Orbit(30, 3, 2), 10);
					Note("  " + id + ": " + w.TestSchool(v.GetWorldPos3D(), v.GetWorldPos3D(), out _));
					break;
				}
				case "film_gloamer":
					yield return Film(id, animal, Orbit(dist, 1.6, 5), 8);
					break;
				case "film_flock":
				{
					// Flock centre lagged by Smooth for the flying shot. patch, from a separate
					// output, is the ground spot used by the still and ground shots.
					Func<Vector3d> flock = Smooth(() => { Vector3d c; w.TestFlock(v.GetWorldPos3D(), out c, out _, false, 0); return c; });
					Vector3d patch;
					string line = w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0);
					Note("    " + line);
					// Without a GPU flock, nothing is filmed.
					if (line == "no GPU flock") break;
					// A flock still in the air is first sent down (the true argument), and the
					// landing is filmed from a fixed viewpoint.
					if (!line.Contains(": Landed"))
					{
						w.TestFlock(v.GetWorldPos3D(), out _, out patch, true, 0);
						yield return Film(id + "-landing0", () => patch, Orbit(30, 6, 0), 20, true);
						Note("    " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					}
					yield return Film(id + "-ground", () => patch, Orbit(9, 1.5, 3), 8);
					yield return Film(id + "-ground-close", () => patch, Orbit(4, 2.5, 4), 6);
					Note("    on the ground: " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					// The craft is parked 25 m sunward of the landed patch to make the flock take
					// off.
					Vector3d patchUp = (patch - kerbin.position).normalized;
					Vector3d away = Vector3d.Exclude(patchUp, Planetarium.fetch.Sun.position - patch).normalized;
					Vector3d craft = patch + away * 25;
					Hold(kerbin, kerbin.GetLatitude(craft), kerbin.GetLongitude(craft), false);
					yield return Film(id + "-takeoff", () => patch, Orbit(28, 3, 0), 8, true);
					Note("    the craft 25 m off: " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					yield return Film(id + "-flying", flock, Orbit(40, 6, 4), 15);
					Note("    flying: " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					// Then it moves 150 m further out before the flock is sent down again and
					// filmed landing.
					Vector3d far = patch + away * 150;
					Hold(kerbin, kerbin.GetLatitude(far), kerbin.GetLongitude(far), false, 1.5);
					yield return new WaitForSecondsRealtime(3);
					w.TestFlock(v.GetWorldPos3D(), out _, out patch, true, 0);
					Note("    sent down: " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					yield return Film(id + "-landing", () => patch, Orbit(30, 5, 0), 20, true);
					Note("    after landing: " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					yield return Film(id + "-landed", () => patch, Orbit(7, 1.2, 3), 6);
					break;
				}
				case "film_perch":
				{
					Func<Vector3d> flock = Smooth(() => { Vector3d c; w.TestFlock(v.GetWorldPos3D(), out c, out _, false, 0); return c; });
					Vector3d patch;
					string line = w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0);
					Note("    " + line);
					if (line == "no GPU flock") break;
					// A landed flock is flushed first: the craft goes 20 m from it, then 150 m
					// past it, so the flock is airborne before being sent down.
					if (line.Contains(": Landed"))
					{
						// Walk the craft up to the landed flock, then away, so it takes off first.
						Vector3d beyond = patch + sun * 150;
						Hold(kerbin, kerbin.GetLatitude(patch + sun * 20), kerbin.GetLongitude(patch + sun * 20), false);
						yield return new WaitForSecondsRealtime(6);
						Hold(kerbin, kerbin.GetLatitude(beyond), kerbin.GetLongitude(beyond), false);
						yield return new WaitForSecondsRealtime(20);
					}
					w.TestFlock(v.GetWorldPos3D(), out _, out patch, true, 0);
					Note("    sent down: " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					Vector3d upP = (patch - kerbin.position).normalized;
					// Landing filmed 8 m above the patch from a fixed point 80 m out and 40 m up.
					yield return Film(id + "-landing", () => patch + upP * 8, Orbit(80, 40, 0), 20, true);
					Note("    after landing: " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					yield return Film(id + "-perched", () => w.TestPerchedBird(patch), Orbit(6, 1, 6), 8);
					Vector3d across = Vector3d.Cross(upP, sun).normalized;
					Vector3d from = patch - across * 400;
					Vector3d to = patch + across * 400;
					// The floating-origin threshold is raised during the fly-by and the films
					// around it, then restored after the regroup film.
					float threshold = FloatingOrigin.fetch.thresholdSqr;
					FloatingOrigin.fetch.thresholdSqr = 4e6f;
					// Runs beside the film: the craft crosses 800 m over the patch in 40/3 s,
					// about 60 m/s, 20 m above ground.
					StartCoroutine(FlyBy(kerbin, from, to, 40.0 / 3, 20));
					// Each note coroutine gets its own copy of at, because the foreach variable is
					// new on each pass in current C#.
					foreach (float at in new[] { 4f, 6f, 8f, 10f, 13f })
						StartCoroutine(NoteLater(at, () => "    " + at.ToString("F0", ci) + " s into the fly-by: " + w.TestFlock(v.GetWorldPos3D(), out _, out _, false, 0)));
					yield return Film(id + "-flyby", () => patch + upP * 10, Orbit(100, 40, 0), 14, true);
					// A negative height puts the camera 20 m below the flock centre.
					yield return Film(id + "-regroup", flock, Orbit(70, -20, 4), 12);
					FloatingOrigin.fetch.thresholdSqr = threshold;
					Note("    after: " + w.TestFlock(v.GetWorldPos3D(), out _, out patch, false, 0));
					break;
				}
				case "film_strider":
				case "film_filin":
					yield return Film(id + "-herd", animal, Orbit(14, 3, 3), 7);
					yield return Film(id, animal, Orbit(dist, height, 5), 8);
					yield return Film(id + "-still", animal, Orbit(9, height, 0), 6, true);
					break;
				case "film_dunewing":
				case "film_gyrewing":
				case "film_duskvane":
				case "film_plumebeak":
				case "film_sailcrest":
				case "film_emberkite":
				{
					// Flying species are filmed from further out, at least six body lengths.
					double far = Math.Max(dist * 1.5, 6 * sp.Length);
					// Jitter is sampled through the ground, take-off and flight clips. The threat
					// 30 m sunward is what makes the animal take off.
					shake = species;
					yield return Film(id + "-ground", animal, Orbit(far, height, 3), 6);
					Note("    " + w.TestJitterReport());
					Note("    " + w.TestTrace(species, one));
					FaunaApi.Threaten(kerbin, one + sun * 30, 150, 30);
					yield return Film(id + "-takeoff", animal, Orbit(far * 1.5, height, 2), 8);
					Note("    " + w.TestJitterReport());
					Note("    " + w.TestTrace(species, one));
					yield return Film(id + "-flight", animal, Orbit(far * 2, 2, 6), 12);
					Note("    " + w.TestJitterReport());
					shake = null;
					Note("    " + w.TestTrace(species, one));
					break;
				}
				default:
					if (id.StartsWith("film_night:", StringComparison.Ordinal))
					{
						// States are noted at 0, 30, 60, 90 and 120 s, with no wait after the last
						// one.
						for (int k = 0; k <= 4; k++)
						{
							Note("    " + species + " at night, " + (k * 30) + " s: " + w.TestStates(species, centre));
							if (k < 4) yield return new WaitForSecondsRealtime(30);
						}
						yield return Film(id.Replace(':', '-') + "-wide", herd, Orbit(80, 12, 2), 10);
						yield return Film(id.Replace(':', '-') + "-close", animal, Orbit(dist, height, 3), 12);
						Note("    " + species + " at night, after the films: " + w.TestStates(species, one));
					}
					else if (id.StartsWith("film_walk:", StringComparison.Ordinal))
					{
						Func<Vector3d> walker;
						// If a walking animal of the species is found, the shot starts from it.
						if (w.TestChaser(out walker, Logic.AnimalState.Walk, 1, false, species)) one = walker();
						shake = species;
						// Camera height is at least height, but no more than 3 m or 0.8 × dist
						// unless height itself is larger.
						yield return Film(id.Replace(':', '-'), animal, Orbit(dist, Math.Max(height, Math.Min(0.8 * dist, 3)), 4), 10);
						Note("    " + species + " walking: " + w.TestJitterReport());
						shake = null;
					}
					else yield return Film(id, animal, Orbit(dist, height, 5), 8);
					break;
			}
		}

		IEnumerator MigrationFilm(string id, FaunaWorld w, CelestialBody body, Vessel v)
		{
			// Stores a point in the body's own frame, so the returned function gives the same
			// ground spot as the body turns and the origin moves.
			Func<Vector3d> Pin(Vector3d p)
			{
				Vector3 l = body.transform.InverseTransformPoint(p);
				return () => body.transform.TransformPoint(l);
			}

			// Starts a flitter migration around the craft, then times the frame cost while the
			// swarm is up.
			Note("  " + w.TestMigrate("flitter", v.GetWorldPos3D(), 350, 150));
			yield return new WaitForSecondsRealtime(3);
			Note("    " + w.TestSwarm(v.GetWorldPos3D(), false));
			yield return Time2(id, "swarm");
			Note("    " + w.TestSwarm(v.GetWorldPos3D(), true));
			Vector3d here = v.GetWorldPos3D();
			Vector3d up = (here - body.position).normalized;
			Vector3d aim = here;
			// Two fixed viewpoints: 2 m and 120 m above the craft's spot.
			Func<Vector3d> eye = Pin(here + up * 2);
			Func<Vector3d> high = Pin(here + up * 120);
			Func<Vector3d> first = Smooth(() => w.TestSwarmFlock(0, v.GetWorldPos3D()));
			Func<Vector3d> second = Smooth(() => w.TestSwarmFlock(1, v.GetWorldPos3D()));
			// The at function stores aim before the offset function reads it. C# evaluates Aim's
			// arguments left to right, so the camera ends up exactly at the pinned eye.
			yield return Film(id + "-pass", () => aim = first(), t => eye() - aim, 40);
			Note("    " + w.TestSwarm(v.GetWorldPos3D(), true));
			yield return Film(id + "-high", () => aim = second(), t => high() - aim, 30);
			Note("    " + w.TestSwarm(v.GetWorldPos3D(), true));
			double lat = body.GetLatitude(here), lon = body.GetLongitude(here);
			// The craft is moved 4 km away and then back, to see the swarm unload and return.
			Vector3d off = here + Vector3d.Exclude(up, Vector3d.right).normalized * 4000;
			Hold(body, body.GetLatitude(off), body.GetLongitude(off), false);
			yield return new WaitForSecondsRealtime(8);
			Note("    the craft 4 km off: " + w.TestSwarm(v.GetWorldPos3D(), false));
			Hold(body, lat, lon, false);
			yield return new WaitForSecondsRealtime(8);
			Note("    back: " + w.TestSwarm(v.GetWorldPos3D(), false));
		}

		IEnumerator RoostFilm(string id, FaunaWorld w, CelestialBody body, Vessel v)
		{
			Func<Vector3d> Pin(Vector3d p)
			{
				Vector3 l = body.transform.InverseTransformPoint(p);
				return () => body.transform.TransformPoint(l);
			}

			Vector3d start = v.GetWorldPos3D();
			Vector3d up = (start - body.position).normalized;
			Func<Vector3d> wood = Pin(start);
			Vector3d sun = Vector3d.Exclude(up, Planetarium.fetch.Sun.position - start).normalized;
			Vector3d across = Vector3d.Cross(up, sun).normalized;
			float threshold = FloatingOrigin.fetch.thresholdSqr;
			// The floating-origin threshold is raised for the 350 m moves and fly-by below, and
			// restored at the end.
			FloatingOrigin.fetch.thresholdSqr = 4e6f;
			// The craft waits at a post 350 m sunward while the roost is set up at its starting
			// spot.
			Func<Vector3d> post = Pin(start + sun * 350);
			Hold(body, body.GetLatitude(post()), body.GetLongitude(post()), false);
			yield return new WaitForSecondsRealtime(4);
			Note("  " + w.TestRoost("flitter", wood(), 4000));
			yield return new WaitForSecondsRealtime(3);
			Vector3d site;
			// The flock is sent down at the wood. Later shots pin the landing site in the body
			// frame.
			w.TestFlock(wood(), out _, out site, true, 0);
			Note("    sent down: " + w.TestFlock(wood(), out _, out site, false, 0));
			Func<Vector3d> patch = Pin(site);
			Func<Vector3d> flock = Smooth(() => { Vector3d c; w.TestFlock(patch(), out c, out _, false, 0); return c; });
			yield return Film(id + "-arrive", flock, t => sun * 120 + across * 40 + up * 10, 25);
			// Waits up to 40 s of game time for the flock to report Landed.
			for (int k = 0; k < 40 && !w.TestFlock(patch(), out _, out _, false, 0).Contains(": Landed"); k++)
				yield return new WaitForSeconds(1);
			Note("    settled: " + w.TestFlock(patch(), out _, out _, false, 600));
			// Two perched birds, picked near points offset sunward or away from the sun and 40 m
			// up, are filmed from fixed close offsets.
			Func<Vector3d> bird = Pin(w.TestPerchedBird(patch() + sun * 40 + up * 40));
			yield return Film(id + "-roost", bird, t => sun * 5 + across * 2 + up * 2, 12, true);
			Func<Vector3d> other = Pin(w.TestPerchedBird(patch() - sun * 30 + up * 40));
			yield return Film(id + "-roost-close", other, t => sun * 2.2 + across * 0.8 + up * 0.9, 10, true);
			Note("    after the roost shots: " + w.TestFlock(patch(), out _, out _, false, 0));
			// The craft walks from the post back to the patch at 6 m/s, 2 m up: seconds is
			// distance divided by 6.
			StartCoroutine(FlyBy(body, post(), patch(), (post() - patch()).magnitude / 6, 2));
			foreach (float at in new[] { 20f, 30f, 35f, 40f, 45f, 50f, 55f })
				StartCoroutine(NoteLater(at, () => "    " + at.ToString("F0", ci) + " s into the approach: " + w.TestFlock(patch(), out _, out _, false, 0)));
			// Notes at set times during the approach record when the flock flushes.
			yield return Film(id + "-flush", () => patch() + up * 32, t => (sun * 0.5 + across * 0.87) * 170 + up * 6, 58, true);
			// Camera circles 150 m out at 3 degrees per second, 10 m below the flock centre.
			yield return Film(id + "-rise", flock, t => (Vector3d)(Quaternion.AngleAxis((float)(3 * t), (Vector3)up) * (Vector3)sun) * 150 - up * 10, 15);
			yield return Film(id + "-shadow", flock, t => sun * 80 + across * 25 + up * 45, 12);
			Note("    after: " + w.TestFlock(patch(), out _, out _, false, 0));
			FloatingOrigin.fetch.thresholdSqr = threshold;
		}

		IEnumerator PartsShow()
		{
			string[] names = { "kfFieldCamera", "kfHDCamera" };
			// Copies are placed at a fixed point and moved to layer 0. Camera and light are masked
			// to layer 0 only, so other scene objects on other layers are not drawn.
			Vector3 at = new Vector3(0, 9000, 0);
			Camera cam = new GameObject("KF parts camera").AddComponent<Camera>();
			// The camera stays disabled and renders only when Render is called.
			cam.enabled = false;
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.backgroundColor = new Color(0.2f, 0.22f, 0.25f);
			cam.fieldOfView = 30;
			cam.cullingMask = 1;
			Light light = new GameObject("KF parts light").AddComponent<Light>();
			light.type = LightType.Directional;
			light.intensity = 1.1f;
			light.cullingMask = 1;
			RenderTexture rt = new RenderTexture(512, 512, 24);
			// One 512-pixel column per part and three 512-pixel views stacked in each column.
			Texture2D sheet = new Texture2D(names.Length * 512, 1536, TextureFormat.RGB24, false);
			for (int p = 0; p < names.Length; p++)
			{
				AvailablePart ap = PartLoader.getPartInfoByName(names[p]);
				// A part that is not loaded, or has no child named model, is noted and skipped.
				Transform model = ap?.partPrefab?.transform.Find("model");
				if (model == null) { Note("  " + names[p] + ": NOT LOADED"); continue; }
				GameObject copy = Instantiate(model.gameObject, at, Quaternion.identity);
				foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
				{
					t.gameObject.layer = 0;
					t.gameObject.SetActive(true);
				}
				// One frame for the activated copy to update before its bounds are read.
				yield return null;
				Renderer[] rs = copy.GetComponentsInChildren<Renderer>(true);
				// Needs at least one renderer in the model, since the bounds start from the first.
				Bounds b = rs[0].bounds;
				foreach (Renderer r in rs) b.Encapsulate(r.bounds);
				Note("  " + names[p] + ": " + ap.partPrefab.mass.ToString("F3", ci) + " t, srfAttach " + ap.partPrefab.attachRules.srfAttach
					+ ", size " + (b.size * 100).ToString("F0") + " cm, lowest z " + (b.min.z - at.z).ToString("F3", ci) + ", "
					+ string.Join(", ", rs.Select(r => r.name + " " + (r.sharedMaterial?.shader?.name ?? "none") + " " + (r.sharedMaterial?.mainTexture?.name ?? "NO TEXTURE")).ToArray())
					+ ", colliders " + copy.GetComponentsInChildren<Collider>(true).Length);
				Transform pan = copy.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "pan");
				Transform tilt = copy.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "tilt");
				// Distance that fits the bounding sphere inside half of the 30-degree view, plus
				// 15 % margin.
				float dist = b.extents.magnitude / Mathf.Tan(15 * Mathf.Deg2Rad) * 1.15f;
				// The third view repeats the first, but with the head turned.
				Vector3[] views = { new Vector3(0.6f, 0.45f, 1f), new Vector3(-0.7f, 0.4f, -1f), new Vector3(0.6f, 0.45f, 1f) };
				for (int k = 0; k < 3; k++)
				{
					// The last view with the head turned and tilted.
					if (k == 2 && pan != null && tilt != null)
					{
						// Turns pan 60 degrees about up and swings tilt's position around pan's
						// pivot with it, then tilts it 25 degrees.
						Quaternion turn = Quaternion.AngleAxis(60, Vector3.up);
						pan.localRotation = turn * pan.localRotation;
						tilt.localPosition = pan.localPosition + turn * (tilt.localPosition - pan.localPosition);
						tilt.localRotation = turn * Quaternion.AngleAxis(-25, Vector3.right) * tilt.localRotation;
						yield return null;
					}
					Vector3 dir = views[k].normalized;
					cam.transform.position = b.center + dir * dist;
					cam.transform.LookAt(b.center, Vector3.up);
					cam.nearClipPlane = dist * 0.02f;
					cam.farClipPlane = dist * 6;
					light.transform.rotation = Quaternion.LookRotation(cam.transform.forward + cam.transform.right * 0.5f - cam.transform.up * 0.6f);
					cam.targetTexture = rt;
					cam.Render();
					RenderTexture.active = rt;
					// View k goes to row 2 - k, because texture rows count from the bottom. The
					// first view ends up on top.
					sheet.ReadPixels(new Rect(0, 0, 512, 512), p * 512, (2 - k) * 512);
					RenderTexture.active = null;
					cam.targetTexture = null;
				}
				Destroy(copy);
				yield return null;
			}
			File.WriteAllBytes(Path.Combine(outDir, "parts.png"), sheet.EncodeToPNG());
			Destroy(cam.gameObject);
			Destroy(light.gameObject);
			rt.Release();
		}

		IEnumerator PhotoScene(FaunaWorld w, CelestialBody kerbin, Vessel v)
		{
			// From here on, KeepHold keeps the craft upright so the cameras on its sides stay
			// level.
			holdUpright = true;
			yield return new WaitForSecondsRealtime(1);
			List<ModuleFaunaCamera> cams = v.FindPartModulesImplementing<ModuleFaunaCamera>();
			Note("  photo: cameras on the craft: " + string.Join(", ", cams.Select(c => c.part.partInfo.name + (c.Ready ? "" : " (no head)")).ToArray()));
			foreach (string name in new[] { "kfHDCamera", "kfFieldCamera" })
			{
				ModuleFaunaCamera cam = cams.FirstOrDefault(m => m.part.partInfo.name == name);
				if (cam == null) { Note("  photo: no " + name); continue; }
				string species; Vector3d centre;
				if (!w.TestHerdCentre(0, v.GetWorldPos3D(), out species, out centre, "strider")) { Note("  photo: no strider herd"); yield break; }
				Vector3d up = (centre - kerbin.position).normalized;
				// look is the camera part's forward flattened onto the ground. The craft is parked
				// 45 m behind the herd along it, 3.5 m up.
				Vector3d look = Vector3d.Exclude(up, cam.part.transform.forward).normalized;
				Hold(kerbin, kerbin.GetLatitude(centre - look * 45), kerbin.GetLongitude(centre - look * 45), false, 3.5);
				yield return new WaitForSecondsRealtime(6);
				w.TestHerdCentre(0, v.GetWorldPos3D(), out _, out centre, species);
				Logic.SpeciesDef sp = w.TestSpecies(species);
				// Follows one animal picked 15 m from the herd centre on the camera side.
				Vector3d one = w.TestNearestAnimal(species, centre - look * 15);
				Func<Vector3d> animal = () => { one = w.TestNearestAnimal(species, one); return one + up * (0.5 * sp.Height); };
				FlightCamera fc = FlightCamera.fetch;
				Vector3 camWas = fc.transform.localPosition;
				float fovWas = fc.FieldOfView;
				// Opens the camera view and films it every frame until filming is cleared.
				FieldCameraView.Toggle(cam);
				filming = true;
				StartCoroutine(ViewFilm("photo-" + name));
				// Three frames for the view to take over before measuring.
				yield return null;
				yield return null;
				yield return null;
				Vector3 lens; Quaternion rot;
				// Reports the flight camera's distance from the lens, which shows whether the view
				// is on, and the distance to the animal.
				Note("  photo " + name + ": view on " + (FieldCameraView.Active == cam) + ", flight camera "
					+ (cam.Eye(out lens, out rot) ? (fc.transform.position - lens).magnitude.ToString("F3", ci) : "-")
					+ " m from the lens, the " + species + " " + (animal() - (Vector3d)lens).magnitude.ToString("F0", ci) + " m off");
				// Point steers the head a little each frame, so aiming runs for 4 s before the
				// first shot.
				for (float t = 0; t < 4; t += Time.deltaTime) { Point(cam, animal()); yield return null; }
				Snap(cam, "widest zoom");
				yield return Results(cam, animal);
				// Zooms in one step at a time with 1.2 s of aiming per step, until In reports no
				// further step.
				while (cam.Zoom.In())
					for (float t = 0; t < 1.2f; t += Time.deltaTime) { Point(cam, animal()); yield return null; }
				for (float t = 0; t < 1; t += Time.deltaTime) { Point(cam, animal()); yield return null; }
				Snap(cam, "zoomed in");
				yield return Results(cam, animal);
				if (name == "kfFieldCamera")
				{
					// Only the field camera gets a threat at the craft, to photograph the
					// reaction.
					FaunaApi.Threaten(kerbin, v.GetWorldPos3D(), 120, 30);
					for (float t = 0; t < 1.5f; t += Time.deltaTime) { Point(cam, animal()); yield return null; }
					Snap(cam, "after a scare");
					yield return Results(cam, animal);
					for (float t = 0; t < 2; t += Time.deltaTime) { Point(cam, animal()); yield return null; }
				}
				// Closes the view and waits two frames before filming stops, then checks that the
				// flight camera position and field of view were restored.
				FieldCameraView.Toggle(cam);
				yield return null;
				yield return null;
				filming = false;
				yield return null;
				Note("  photo " + name + ": left the view: view on " + (FieldCameraView.Active != null) + ", flight camera "
					+ (fc.transform.localPosition - camWas).magnitude.ToString("F3", ci) + " m from where it was, field of view "
					+ fc.FieldOfView.ToString("F1", ci) + " (was " + fovWas.ToString("F1", ci) + ")");
				yield return new WaitForSecondsRealtime(1);
			}

			// The same subject photographed by both cameras: what each is worth, and the HD one after the field one is handed in.
			ScienceData field = cams.First(m => m.part.partInfo.name == "kfFieldCamera").GetData().FirstOrDefault();
			ScienceData hd = cams.First(m => m.part.partInfo.name == "kfHDCamera").GetData().FirstOrDefault();
			ScienceSubject subject = field != null ? ResearchAndDevelopment.GetSubjectByID(field.subjectID) : null;
			// Compares three values for the same subject: the HD photo alone, the field photo when
			// submitted, and the HD photo after it.
			if (subject != null && hd != null && hd.subjectID == field.subjectID)
			{
				float hdAlone = ResearchAndDevelopment.GetScienceValue(hd.dataAmount, subject, 1f);
				float handedIn = ResearchAndDevelopment.Instance.SubmitScienceData(field.dataAmount, subject, 1f, null, false);
				Note("  photo science: " + subject.id + " worth " + subject.scienceCap.ToString("F1", ci) + "; the HD photo alone " + hdAlone.ToString("F1", ci)
					+ ", the field photo handed in " + handedIn.ToString("F1", ci) + ", the HD photo after it " + ResearchAndDevelopment.GetScienceValue(hd.dataAmount, subject, 1f).ToString("F1", ci));
			}
			else
				Note("  photo science: no common subject (field " + (field?.subjectID ?? "none") + ", HD " + (hd?.subjectID ?? "none") + ")");

			FaunaParams pars = HighLogic.CurrentGame.Parameters.CustomParams<FaunaParams>();
			pars.cameraExit = CameraKey.End;
			int unityKeys = 0;
			// Counts how many key choices read back as a Unity key of the same name. The setting
			// is left on Tab afterwards.
			foreach (CameraKey key in Enum.GetValues(typeof(CameraKey)))
			{
				pars.cameraExit = key;
				if (FaunaParams.CameraExitKey().ToString() == key.ToString()) unityKeys++;
			}
			pars.cameraExit = CameraKey.End;
			Note("  photo exit key: set to End, read back " + FaunaParams.CameraExitKey() + "; " + unityKeys + " of " + Enum.GetValues(typeof(CameraKey)).Length + " choices are Unity keys");
			pars.cameraExit = CameraKey.Tab;

			ModuleFaunaCamera hdCam = cams.First(m => m.part.partInfo.name == "kfHDCamera");
			// A cracked HD lens: the view is tried, and the note shows whether it opened.
			hdCam.Crack("test");
			hdCam.View();
			yield return null;
			Note("  HD lens cracked: view on " + (FieldCameraView.Active != null) + ", ready " + hdCam.Ready + ", lens '" + hdCam.lens + "', fragile setting " + FaunaParams.FragileHD());
			// Waits up to 60 s for no strider near the craft to be fleeing before the EVA.
			yield return WaitFor(() => !w.TestStates("strider", v.GetWorldPos3D()).Contains("Flee"), 60, "the striders calm after the field camera's scare");

			// The digital camera: a Kerbal on EVA with it in the inventory.
			string kind;
			w.TestHerdCentre(0, v.GetWorldPos3D(), out kind, out _, "strider");
			Vector3d near = w.TestNearestAnimal(kind, v.GetWorldPos3D());
			Vector3d from = Vector3d.Exclude((near - kerbin.position).normalized, v.GetWorldPos3D() - near).normalized;
			// The craft is parked 35 m from a strider, on the side it stood on, before the crew
			// member goes out.
			Hold(kerbin, kerbin.GetLatitude(near + from * 35), kerbin.GetLongitude(near + from * 35), false, 1.5);
			yield return new WaitForSecondsRealtime(8);
			KerbalEVA kerbal = FlightEVA.fetch.spawnEVA(v.GetVesselCrew()[0], v.rootPart, v.rootPart.airlock, true);
			yield return WaitFor(() => FlightGlobals.ActiveVessel != null && FlightGlobals.ActiveVessel.isEVA, 30, "EVA");
			Vessel eva = FlightGlobals.ActiveVessel;
			// The EVA becomes the active vessel, so Hold now pins it, 2.5 m up.
			Hold(kerbin, eva.latitude, eva.longitude, false, 2.5);
			ModuleInventoryPart inv = eva.rootPart.FindModuleImplementing<ModuleInventoryPart>();
			// Puts the digital camera into inventory slot 0 and waits 10 s for the eye camera
			// module to appear.
			bool stored = inv != null && inv.StoreCargoPartAtSlot("kfDigitalCamera", 0);
			yield return new WaitForSecondsRealtime(10);
			ModuleFaunaEyeCamera eye = eva.FindPartModuleImplementing<ModuleFaunaEyeCamera>();
			Note("  digital camera: Kerbal " + eva.vesselName + " on EVA (" + (kerbal != null) + "), camera in the inventory " + stored
				+ ", eye camera module " + (eye != null) + ", \"Camera view\" shown " + (eye != null && eye.Events["View"].active));
			if (eye == null) yield break;
			string sp2;
			w.TestHerdCentre(0, eva.GetWorldPos3D(), out sp2, out _, "strider");
			Vector3d mine = w.TestNearestAnimal(sp2, eva.GetWorldPos3D());
			Vector3d upK = (eva.GetWorldPos3D() - kerbin.position).normalized;
			// Follows the nearest strider and aims at half its height.
			Func<Vector3d> target = () => { mine = w.TestNearestAnimal(sp2, mine); return mine + upK * (0.5 * w.TestSpecies(sp2).Height); };
			Vector3d evaAt = eva.GetWorldPos3D();
			Vector3d away = Vector3d.Exclude(upK, eva.GetWorldPos3D() - mine).normalized;
			// The EVA is moved to 30 m from the animal before the view opens.
			Hold(kerbin, kerbin.GetLatitude(mine + away * 30), kerbin.GetLongitude(mine + away * 30), false, 3.5);
			yield return new WaitForSecondsRealtime(1);
			eye.View();
			filming = true;
			StartCoroutine(ViewFilm("photo-digital"));
			yield return null;
			yield return null;
			Note("  digital camera: the " + sp2 + " herd " + w.TestStates(sp2, mine));
			Note("  digital camera: view on " + (FieldCameraView.Active == eye) + ", the " + sp2 + " " + (target() - eva.GetWorldPos3D()).magnitude.ToString("F0", ci) + " m off");
			for (float t = 0; t < 1.5f; t += Time.deltaTime) { PointEye(eye, target()); yield return null; }
			Note("    aim: " + FieldCameraView.TestAim());
			Vector3 lensAt; Quaternion lensRot;
			if (eye.Eye(out lensAt, out lensRot))
			{
				RaycastHit hit;
				// Distance down from the lens to the first hit within 50 m on the single layer in
				// the mask.
				string below = Physics.Raycast(lensAt, -(Vector3)upK, out hit, 50, 1 << 15) ? hit.distance.ToString("F2", ci) + " m" : "no ground below";
				Note("    eye " + below + " over the drawn ground (held there), flight camera " + (FlightCamera.fetch.transform.position - lensAt).magnitude.ToString("F2", ci) + " m from it");
			}
			Snap(eye, "widest zoom");
			while (eye.Zoom.In())
				for (float t = 0; t < 1.2f; t += Time.deltaTime) { PointEye(eye, target()); yield return null; }
			for (float t = 0; t < 1; t += Time.deltaTime) { PointEye(eye, target()); yield return null; }
			Snap(eye, "zoomed in");
			yield return Results(eye, target);
			FieldCameraView.Toggle(eye);
			yield return null;
			filming = false;
			// Back to where the EVA began, then boarding the craft's root part.
			Hold(kerbin, kerbin.GetLatitude(evaAt), kerbin.GetLongitude(evaAt), false, 2.5);
			yield return new WaitForSecondsRealtime(1);
			eva.evaController.BoardPart(v.rootPart);
			yield return new WaitForSecondsRealtime(3);
			ModuleScienceContainer pod = v.rootPart.FindModuleImplementing<ModuleScienceContainer>();
			// Checks that the craft is active again and lists what the pod's science container
			// holds.
			Note("  digital camera: Jeb back in the pod " + (FlightGlobals.ActiveVessel == v) + "; the pod holds "
				+ (pod != null ? string.Join(", ", pod.GetData().Select(d => d.title + " (data " + d.dataAmount.ToString("F2", ci) + ")").ToArray()) : "no container"));
		}

		static void PointEye(ModuleFaunaEyeCamera c, Vector3d at)
		{
			// Does nothing if the camera has no eye position.
			if (!c.Eye(out Vector3 eye, out _)) return;
			Vector3 up = (eye - (Vector3)c.vessel.mainBody.position).normalized;
			Vector3 to = (Vector3)(at - (Vector3d)eye);
			Vector3 flat = Vector3.ProjectOnPlane(to, up);
			Vector3 north = Vector3.ProjectOnPlane(c.vessel.mainBody.transform.up, up);
			// Pan is a compass bearing: the signed angle from the body's north, projected flat, to
			// the target direction. DeltaAngle wraps the push, so a target of 350 with a bearing
			// of 10 pushes +20, not -340.
			c.Pan.Push(Mathf.DeltaAngle(c.Pan.Target, Vector3.SignedAngle(north, flat, up)));
			// Tilt is the elevation above the local horizon, pushed as the difference from the
			// current target.
			c.Tilt.Push(Mathf.Atan2(Vector3.Dot(to, up), flat.magnitude) * Mathf.Rad2Deg - c.Tilt.Target);
		}

		IEnumerator MomentsScene(FaunaWorld w, CelestialBody kerbin, Vessel v)
		{
			holdUpright = true;
			// Throws if no HD camera is on the craft, which fails the run.
			ModuleFaunaCamera cam = v.FindPartModulesImplementing<ModuleFaunaCamera>().First(m => m.part.partInfo.name == "kfHDCamera");
			Note("  moments: " + w.TestMakeHungry() + " predator herds made hungry");
			string[] names = { "hunt", "kill", "stampede" };
			// Each moment waits for animals in one state: stalking, eating or fleeing.
			Logic.AnimalState[] want = { Logic.AnimalState.Stalk, Logic.AnimalState.Eat, Logic.AnimalState.Flee };
			for (int k = 0; k < names.Length; k++)
			{
				// The stampede is provoked by a threat at the craft, with a radius of 400.
				if (k == 2) FaunaApi.Threaten(kerbin, v.GetWorldPos3D(), 400, 30);
				Func<Vector3d> at = null;
				float until = Time.realtimeSinceStartup + 240;
				// Polls every 0.25 s for up to 240 s. Fleeing needs a count of 5 and the extra
				// flag; a hunt also accepts a chase.
				while (Time.realtimeSinceStartup < until && !w.TestChaser(out at, want[k], k == 2 ? 5 : 1, k == 2)
					&& !(k == 0 && w.TestChaser(out at, Logic.AnimalState.Chase, 1)))
					yield return new WaitForSecondsRealtime(0.25f);
				if (at == null) { Note("  moments " + names[k] + ": none within 240 s"); continue; }
				Vector3d start = at();
				Vector3d up = (start - kerbin.position).normalized;
				Vector3d back = Vector3d.Exclude(up, cam.part.transform.forward).normalized;
				// The craft is parked 35 m behind the action, along the HD camera's forward
				// direction, 8 m up.
				Hold(kerbin, kerbin.GetLatitude(start - back * 35), kerbin.GetLongitude(start - back * 35), false, 8);
				yield return new WaitForSecondsRealtime(1);
				Func<Vector3d> aim = () => at() + up * 0.6;
				FieldCameraView.Toggle(cam);
				filming = true;
				StartCoroutine(ViewFilm("moments-" + names[k]));
				for (float t = 0; t < 2; t += Time.deltaTime) { Point(cam, aim()); yield return null; }
				// Share of the frame height a 1.2 m subject fills: 1.2 / (2 d tan(fov / 2)). At 35
				// m with a 30-degree view, that is 1.2 / 18.8 ≈ 0.06.
				Func<double> frac = () => 1.2 / (2 * (aim() - (Vector3d)cam.part.transform.position).magnitude * Math.Tan(cam.Zoom.Fov * 0.5 * Math.PI / 180));
				// Zooms in until the subject fills 35 % of the frame or no zoom step is left.
				while (frac() < 0.35 && cam.Zoom.In())
					for (float t = 0; t < 1.2f; t += Time.deltaTime) { Point(cam, aim()); yield return null; }
				Snap(cam, names[k]);
				Note("    moment caught: " + FieldCameraView.LastMoment);
				yield return Results(cam, aim);
				FieldCameraView.Toggle(cam); yield return null; yield return null;
				filming = false; yield return null;
			}
			Note("  moments in the Bestiary: " + string.Join(", ", Bestiary.Moments));
		}

		IEnumerator Results(ModuleFaunaCamera cam, Func<Vector3d> animal)
		{
			// Keeps aiming for 2.5 s while the result dialogs appear, then closes every dialog
			// whose name starts with kfPhotoResult.
			for (float t = 0; t < 2.5f; t += Time.deltaTime) { Point(cam, animal()); yield return null; }
			PopupDialog[] ds = FindObjectsOfType<PopupDialog>().Where(d => d.dialogToDisplay != null && d.dialogToDisplay.name.StartsWith("kfPhotoResult", StringComparison.Ordinal)).ToArray();
			// For each data item held: title, amount, and its value if its subject is known,
			// otherwise "?".
			Note("    results dialogs open " + ds.Length + "; the camera holds " + string.Join(", ", cam.GetData().Select(d => d.title + " (data " + d.dataAmount.ToString("F2", ci) + ", worth " + (ResearchAndDevelopment.GetSubjectByID(d.subjectID) is ScienceSubject s ? ResearchAndDevelopment.GetScienceValue(d.dataAmount, s).ToString("F1", ci) : "?") + ")").ToArray()));
			foreach (PopupDialog d in ds) d.Dismiss();
		}

		static void Point(ModuleFaunaCamera c, Vector3d at)
		{
			// Direction to the target in the part's own frame. Pan is the angle around the part's
			// up from its forward, and tilt is the angle above that plane.
			Vector3 local = c.part.transform.InverseTransformDirection((Vector3)(at - (Vector3d)c.part.transform.position));
			// Each push is the difference from the current target, not an absolute angle.
			c.Pan.Push(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg - c.Pan.Target);
			c.Tilt.Push(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg - c.Tilt.Target);
		}

		void Snap(ModuleFaunaCamera c, string what)
		{
			// Takes a picture, then reports zoom, azimuth, elevation and the view's last result
			// line. It adds frame share and distance when a species was recognised.
			FieldCameraView.TestShoot();
			Note("    shot at " + what + " (" + c.Zoom.Power.ToString("F1", ci) + "x, AZ " + c.Pan.Value.ToString("F0", ci) + ", EL " + c.Tilt.Value.ToString("F0", ci) + "): " + FieldCameraView.LastLine + (FieldCameraView.LastSpecies != null ? ", " + (FieldCameraView.LastShot.HeightFrac * 100).ToString("F0", ci) + " % of the frame at " + FieldCameraView.LastShot.Distance.ToString("F0", ci) + " m" : ""));
		}

		IEnumerator BestiaryScene()
		{
			// Each entry lists where the species was met and whether it was seen through a camera
			// or in person.
			Func<string> entries = () => Bestiary.Entries.Count + " species: " + string.Join("; ", Bestiary.Entries.Select(kv => kv.Key + " (met " + string.Join("/", kv.Value.Met.ToArray()) + (kv.Value.Camera ? ", camera" : "") + (kv.Value.InPerson ? ", in person" : "") + ")").ToArray());
			Note("  in flight: " + entries());
			// Releases the vessel so KeepHold stops touching it across the scene change.
			holding = false;
			// Save, leave for the space centre, and ask again after a reload: the book lives in the FaunaScenario node.
			ProtoScenarioModule scen = HighLogic.CurrentGame.Updated().scenarios.Find(m => m.moduleName == "FaunaScenario");
			Note("  saved: " + (scen == null ? "no FaunaScenario" : scen.GetData().GetNodes("BESTIARY").Length + " BESTIARY nodes"));
			GamePersistence.SaveGame(HighLogic.CurrentGame, "persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
			HighLogic.LoadScene(GameScenes.SPACECENTER);
			yield return WaitFor(() => HighLogic.LoadedScene == GameScenes.SPACECENTER, 300, "space center");
			yield return new WaitForSecondsRealtime(5);
			Note("  at the space centre, from the save: " + entries());
			// Open it the way the player does: the research building's own button.
			RnDBuilding rnd = FindObjectOfType<RnDBuilding>();
			// Opens the building through its non-public click handler by reflection.
			rnd.GetType().GetMethod("OnClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(rnd, null);
			long openMs = 0;
			// Each poll times one TestOpen call. openMs keeps the time of the last call, the one
			// that succeeded.
			yield return WaitFor(() => { var sw = System.Diagnostics.Stopwatch.StartNew(); bool opened = Bestiary.TestOpen(); openMs = sw.ElapsedMilliseconds; return opened; }, 30, "the Bestiary button in R&D");
			Note("  R&D open, Bestiary opened from its button in " + openMs + " ms (models loaded and cards rendered)");
			yield return new WaitForSecondsRealtime(2);
			// Scroll the list through its own scroll rect while filming every frame.
			UnityEngine.UI.ScrollRect sr = Bestiary.TestScroll();
			Note("  scroll list " + (sr != null ? "found, content " + sr.content.rect.height.ToString("F0", ci) + " px high" : "missing"));
			string dir = Path.Combine(Path.Combine(outDir, "film"), "bestiary");
			Directory.CreateDirectory(dir);
			// Keeps the screen aspect at 1280 wide, rounded down to an even height. 1920×1080
			// gives 720, and 1366×768 gives 719 and then 718.
			int h = 1280 * Screen.height / Screen.width / 2 * 2;
			RenderTexture rt = new RenderTexture(1280, h, 0);
			Texture2D small = new Texture2D(1280, h, TextureFormat.RGB24, false);
			// A fixed capture rate makes each frame advance game time by 1/30 s, however long
			// grabbing takes.
			Time.captureFramerate = 30;
			for (int f = 0; f < 420; f++)
			{
				// The list stays at the top for 60 frames, scrolls to the bottom over 330, and
				// holds there for the last 30.
				if (sr != null) sr.verticalNormalizedPosition = 1 - Mathf.Clamp01((f - 60) / 330f);
				yield return new WaitForEndOfFrame();
				Grab(dir, f, rt, small);
				if (f == 40) ScreenCapture.CaptureScreenshot(Path.Combine(outDir, "bestiary.png"));
			}
			Time.captureFramerate = 0;
			rt.Release(); Destroy(small);
			Note("  film bestiary: 420 frames");
			// Every species' card, picture above its silhouette.
			List<Logic.SpeciesDef> all = FaunaWorld.SpeciesOn(FlightGlobals.GetHomeBody());
			// Rows are doubled: each species has a picture row and a label row. Twenty species
			// need 3 picture rows, so 6 in all.
			int cols = 9, rows = (all.Count + cols - 1) / cols * 2;
			Texture2D sheet = new Texture2D(cols * 160, rows * 110, TextureFormat.RGB24, false);
			for (int i = 0; i < all.Count; i++)
			{
				FaunaWorld.CardPicture(all[i], 160, 110, out Texture2D pic, out Texture2D sil);
				// Rows count down from the top of the sheet. The silhouette goes 110 pixels below its
				// picture.
				int x = (i % cols) * 160, y = (rows - 1 - i / cols * 2) * 110;
				sheet.SetPixels(x, y, 160, 110, pic.GetPixels());
				sheet.SetPixels(x, y - 110, 160, 110, sil.GetPixels());
				Destroy(pic); Destroy(sil);
			}
			sheet.Apply();
			File.WriteAllBytes(Path.Combine(outDir, "cards.png"), sheet.EncodeToPNG());
			Note("  cards.png: " + all.Count + " species (" + string.Join(", ", all.Select(s => s.Name).ToArray()) + "), picture above its silhouette");
		}

		IEnumerator ViewFilm(string name)
		{
			string dir = Path.Combine(Path.Combine(outDir, "film"), name);
			Directory.CreateDirectory(dir);
			// Same frame size and capture rate as Film. Frames are numbered from 0 until filming
			// is cleared.
			int w = 1280, h = w * Screen.height / Screen.width / 2 * 2, k = 0;
			RenderTexture rt = new RenderTexture(w, h, 0);
			Texture2D small = new Texture2D(w, h, TextureFormat.RGB24, false);
			Time.captureFramerate = 30;
			while (filming) { yield return new WaitForEndOfFrame(); Grab(dir, k++, rt, small); }
			Time.captureFramerate = 0;
			rt.Release(); Destroy(small);
			Note("  film " + name + ": " + k + " frames");
		}

		IEnumerator School(FaunaWorld w, CelestialBody kerbin, Vessel v)
		{
			// The school's centre comes back in c. up and surface are based on it.
			Note("  school: " + w.TestSchool(v.GetWorldPos3D(), v.GetWorldPos3D(), out Vector3d c));
			Vector3d up = (c - kerbin.position).normalized;
			Vector3d surface = kerbin.GetWorldSurfacePosition(kerbin.GetLatitude(c), kerbin.GetLongitude(c), 0);
			// The Kerbal 40 m out from the school, on the surface.
			Vector3d side = Vector3d.Exclude(up, Vector3d.Cross(up, Vector3d.right)).normalized;
			Hold(kerbin, kerbin.GetLatitude(surface + side * 40), kerbin.GetLongitude(surface + side * 40), true);
			yield return new WaitForSecondsRealtime(8);
			// Re-reads the school centre on every call.
			Func<Vector3d> school = () => { w.TestSchool(v.GetWorldPos3D(), v.GetWorldPos3D(), out Vector3d k); return k; };
			c = school();
			surface = kerbin.GetWorldSurfacePosition(kerbin.GetLatitude(c), kerbin.GetLongitude(c), 0);
			Note("  school, Kerbal 40 m off: " + w.TestSchool(v.GetWorldPos3D(), surface, out _));
			yield return Shot("school-side", school, side * 30);
			Note("  school, seen from 30 m: " + w.TestSchool(v.GetWorldPos3D(), surface, out _));
			yield return Shot("school-close", school, side * 10 + up * 2);
			yield return Shot("school-wide", school, side * 70 + up * 6);
			// Turned away: the school fills no frame.
			yield return Shot("school-away", school, -side * 5);
			Note("  school, camera turned away: " + w.TestSchool(v.GetWorldPos3D(), surface, out _));
			// Sitting right on it.
			Hold(kerbin, kerbin.GetLatitude(surface), kerbin.GetLongitude(surface), true);
			yield return Burst("school-scare", school, side * 30 + up * 2, 10, 0.25f);
			Note("  school, Kerbal right above it for 3 s: " + w.TestSchool(v.GetWorldPos3D(), v.GetWorldPos3D(), out _));
		}

		IEnumerator Hunt(FaunaWorld w, CelestialBody kerbin, Vessel v)
		{
			// Make the land predators hungry and count stalking, chasing and kills over 150 s.
			int kills = 0;
			string last = "";
			Action<string, string, Vector3d> eaten = (prey, pred, at) => { kills++; last = pred + " took a " + prey; };
			FaunaApi.Eaten += eaten;
			Note("  hunt: " + w.TestMakeHungry() + " predator herds made hungry");
			float stalk = 0, chase = 0;
			float end = Time.realtimeSinceStartup + 150;
			bool shot = false;
			while (Time.realtimeSinceStartup < end)
			{
				int st = w.TestCount(Logic.AnimalState.Stalk), ch = w.TestCount(Logic.AnimalState.Chase);
				// Each 0.5 s sample with any stalker or chaser adds 0.5 s to that total.
				stalk += st > 0 ? 0.5f : 0; chase += ch > 0 ? 0.5f : 0;
				// Only the first chase is photographed. The burst's own time is not sampled.
				if (ch > 0 && !shot && w.TestChaser(out Func<Vector3d> at, Logic.AnimalState.Chase, 1))
				{
					shot = true;
					Vector3d up = (at() - kerbin.position).normalized;
					Vector3d side = Vector3d.Exclude(up, Vector3d.Cross(up, Vector3d.right)).normalized;
					yield return Burst("hunt-chase", at, side * 18 + up * 6, 10, 0.2f);
				}
				yield return new WaitForSecondsRealtime(0.5f);
			}
			FaunaApi.Eaten -= eaten;
			Note("  hunt: over 150 s, stalking " + stalk.ToString("F0", ci) + " s, chasing " + chase.ToString("F0", ci) + " s, kills " + kills + (last != "" ? " (last: " + last + ")" : "") + "; " + w.TestMotion());
		}

		IEnumerator DiagStray(string id, FaunaWorld w, CelestialBody body, Vessel v)
		{
			// Roosts the flitters at the craft's spot with the craft parked 350 m sunward, then
			// waits for them to arrive.
			Vector3d wood = v.GetWorldPos3D();
			Vector3d up = (wood - body.position).normalized;
			Vector3d sun = Vector3d.Exclude(up, Planetarium.fetch.Sun.position - wood).normalized;
			Hold(body, body.GetLatitude(wood + sun * 350), body.GetLongitude(wood + sun * 350), false);
			yield return new WaitForSecondsRealtime(4);
			Note("  " + w.TestRoost("flitter", wood, 4000));
			yield return new WaitForSecondsRealtime(8);
			Func<Vector3d> flock = Smooth(() => { w.TestFlock(wood, out Vector3d c, out _, false, 0); return c; });
			// The same pass with the two shadow options on and off in turn.
			string[] names = { "both", "nosharp", "nosoft", "none" };
			for (int k = 0; k < 4; k++)
			{
				// The four passes cover each pair of shadow switches: k = 0 gives (true, true), 1
				// gives (false, true), 2 gives (true, false) and 3 gives (false, false), matching
				// the names.
				FaunaWorld.TestShadows(k % 2 == 0, k < 2);
				// Two-second clips from 60 m sunward and 5 m below the flock centre, then a stray
				// report.
				yield return Film(id + "-" + names[k], flock, t => sun * 60 - up * 5, 2, false);
				Note("    " + names[k] + ": " + w.TestStray(flock()));
			}
			// Both shadow options are turned back on.
			FaunaWorld.TestShadows(true, true);
		}

		// Follows a moving point with a lag, in the body's own frame.
		static Func<Vector3d> Smooth(Func<Vector3d> f)
		{
			CelestialBody body = FlightGlobals.currentMainBody;
			UnityEngine.Vector3 cur = body.transform.InverseTransformPoint(f());
			// Moves 12 % of the remaining gap per call, in the body frame. Called once per frame,
			// it covers about 72 % of a sudden jump in 10 frames.
			return () => { cur = UnityEngine.Vector3.Lerp(cur, body.transform.InverseTransformPoint(f()), 0.12f); return body.transform.TransformPoint(cur); };
		}

		IEnumerator Film(string name, Func<Vector3d> at, Func<double, Vector3d> camOffset, float seconds, bool still = false)
		{
			CelestialBody body = FlightGlobals.currentMainBody;
			// Start positions of subject and camera are kept in the body frame for still mode.
			Vector3 l1 = body.transform.InverseTransformPoint(at());
			Vector3 l2 = body.transform.InverseTransformPoint(at() + camOffset(0));
			if (still)
			{
				// Subject and camera both fixed to the ground where they started.
				at = () => body.transform.TransformPoint(l1);
				camOffset = t => body.transform.TransformPoint(l2) - body.transform.TransformPoint(l1);
			}
			string dir = Path.Combine(Path.Combine(outDir, "film"), name);
			Directory.CreateDirectory(dir);
			// The camera's own update is stopped and it is unparented, so Aim sets its world
			// position directly. Parent, field of view, UI and update are restored in reverse
			// order at the end.
			FlightCamera.fetch.DeactivateUpdate();
			Transform parent = FlightCamera.fetch.transform.parent;
			FlightCamera.fetch.transform.parent = null;
			float fov = FlightCamera.fetch.FieldOfView;
			FlightCamera.fetch.SetFoV(35);
			GameEvents.onHideUI.Fire();
			// Thirty warm-up frames at the starting offset before anything is recorded.
			for (int f = 0; f < 30; f++) { Aim(at(), camOffset(0)); yield return null; }
			int w = 1280, h = w * Screen.height / Screen.width / 2 * 2;
			RenderTexture rt = new RenderTexture(w, h, 0);
			Texture2D small = new Texture2D(w, h, TextureFormat.RGB24, false);
			Time.captureFramerate = 30;
			// Seconds are film time at 30 fps, so 8 s is 240 frames. The offset is evaluated at f
			// / 30.
			int frames = (int)(seconds * 30);
			for (int f = 0; f < frames; f++)
			{
				Aim(at(), camOffset(f / 30.0));
				yield return new WaitForEndOfFrame();
				// Jitter is measured after the frame has rendered, at the subject's current
				// position.
				if (shake != null) FaunaWorld.Instance?.TestJitter(shake, at());
				Grab(dir, f, rt, small);
			}
			Time.captureFramerate = 0;
			FlightCamera.fetch.SetFoV(fov);
			rt.Release(); Destroy(small);
			GameEvents.onShowUI.Fire();
			FlightCamera.fetch.transform.parent = parent;
			FlightCamera.fetch.ActivateUpdate();
			Note("  film " + name + ": " + frames + " frames");
		}

		void Grab(string dir, int k, RenderTexture rt, Texture2D small)
		{
			// Grabs the screen, scales it into rt, and reads rt back into small.
			Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
			RenderTexture was = RenderTexture.active;
			Graphics.Blit(shot, rt);
			RenderTexture.active = rt;
			small.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
			// Restores whichever render texture was active before, frees the full-size grab, and
			// writes JPEG quality 92 with a four-digit frame number.
			RenderTexture.active = was;
			Destroy(shot);
			File.WriteAllBytes(Path.Combine(dir, k.ToString("0000") + ".jpg"), small.EncodeToJPG(92));
		}

		string PhotoCraft(string stock)
		{
			// Copies the top-level craft values and only the first PART node. Its links and node
			// attachments are dropped, so it becomes a single-part root.
			ConfigNode root = ConfigNode.Load(stock);
			ConfigNode outer = new ConfigNode();
			foreach (ConfigNode.Value v in root.values) outer.AddValue(v.name, v.value);
			ConfigNode p = root.GetNodes("PART")[0].CreateCopy();
			p.RemoveValues("link");
			p.RemoveValues("attN");
			string rootName = p.GetValue("part");
			outer.AddNode(p);
			// Two cameras surface-attached to the command pod, one on each side.
			foreach (int side in new[] { 1, -1 })
			{
				string partName = side > 0 ? "kfFieldCamera_1" : "kfHDCamera_2";
				// The root lists each camera as a child link.
				p.AddValue("link", partName);
				ConfigNode part = new ConfigNode("PART");
				part.AddValue("part", partName); part.AddValue("partName", "Part");
				part.AddValue("pos", (side * 0.55f).ToString(ci) + ",14.85,0");
				part.AddValue("attPos", "0,0,0");
				part.AddValue("attPos0", (side * 0.55f).ToString(ci) + ",-0.15,0");
				string rot = "0," + (side * 0.7071068f).ToString(ci) + ",0,0.7071068";
				part.AddValue("rot", rot); part.AddValue("attRot", "0,0,0,1"); part.AddValue("attRot0", rot);
				part.AddValue("mir", "1,1,1"); part.AddValue("symMethod", "Radial");
				foreach (string n in new[] { "istg", "sidx", "sqor", "sepI" }) part.AddValue(n, "-1");
				part.AddValue("dstg", "0"); part.AddValue("resPri", "0"); part.AddValue("attm", "1");
				// Surface attachment to the root part by its part name.
				part.AddValue("srfN", "srfAttach," + rootName);
				outer.AddNode(part);
			}
			// The generated craft is saved in the output folder, and its path is used for the
			// launch.
			string f = Path.Combine(outDir, "photo.craft");
			outer.Save(f);
			return f;
		}

		IEnumerator Settle(FaunaWorld w, float min)
		{
			// After the minimum wait, polls every 0.5 s until the herd count has stayed the same
			// for 3 s, or 40 s have passed.
			yield return new WaitForSecondsRealtime(min);
			int last = -1;
			float since = 0, end = Time.realtimeSinceStartup + 40;
			while (since < 3 && Time.realtimeSinceStartup < end)
			{
				int n = w.TestHerds(FlightGlobals.ActiveVessel.GetWorldPos3D()).Count;
				if (n != last) { last = n; since = 0; }
				yield return new WaitForSecondsRealtime(0.5f);
				since += 0.5f;
			}
		}

		bool Find(FaunaWorld w, CelestialBody b, Logic.SpeciesDef sp, double lonCentre, out double lat, out double lon, double minLat = 0, Func<double, double, bool> also = null)
		{
			// Longitude offsets grow outward in 0.5-degree steps on both sides. At each offset,
			// latitudes from minLat to 80 are tried north, then south. The first match wins.
			for (double d = 0; d <= 180; d += 0.5)
				foreach (double s in new double[] { 1, -1 })
					for (double la = minLat; la <= 80; la += 0.5)
						foreach (double ls in new double[] { 1, -1 })
						{
							lat = la * ls; lon = lonCentre + d * s;
							// A spot also needs positive density 0.02 degrees north and east,
							// which keeps it off the very edge of a patch.
							if (w.TestDensity(sp, b, lat, lon) > 0 && w.TestDensity(sp, b, lat + 0.02, lon) > 0 && w.TestDensity(sp, b, lat, lon + 0.02) > 0
								&& (also == null || also(lat, lon))) return true;
						}
			// With no spot found, both outputs are 0 and the caller notes it.
			lat = lon = 0; return false;
		}

		void Hold(CelestialBody b, double lat, double lon, bool water, double above = 1.5)
		{
			// Only stores the target. KeepHold applies it on the next frame or physics step.
			holdLat = lat; holdLon = lon; holdSplashed = water;
			holdAlt = water ? 0 : b.TerrainAltitude(lat, lon, true) + above;
			holding = true;
		}

		IEnumerator FlyBy(CelestialBody b, Vector3d from, Vector3d to, double seconds, double height)
		{
			double la0 = b.GetLatitude(from), lo0 = b.GetLongitude(from);
			double la1 = b.GetLatitude(to), lo1 = b.GetLongitude(to);
			// Hold is moved along a straight line in latitude and longitude, once per frame, for
			// the given game time.
			for (float t = 0; t <= seconds; t += Time.deltaTime)
			{
				double f = t / seconds;
				Hold(b, la0 + (la1 - la0) * f, lo0 + (lo1 - lo0) * f, false, height);
				yield return null;
			}
		}

		/// <summary>
		/// WaitForSeconds counts game time, so under the 30 fps capture rate the delay matches film
		/// time.
		/// </summary>
		IEnumerator NoteLater(float seconds, Func<string> line) { yield return new WaitForSeconds(seconds); Note(line()); }

		// Keep the vessel put, every frame and every physics step.
		void Update() { KeepHold(); }
		void FixedUpdate() { KeepHold(); }
		void KeepHold()
		{
			if (!holding || !FlightGlobals.ready || FlightGlobals.ActiveVessel == null) return;
			Vessel v = FlightGlobals.ActiveVessel;
			// Keeps the vessel from unpacking and puts it on rails if it has left them, so physics
			// does not move it.
			OrbitPhysicsManager.HoldVesselUnpack(10);
			if (!v.packed) v.GoOnRails();
			// Situation and position are written every step, so the vessel stays landed or
			// splashed at the target.
			v.Landed = !holdSplashed; v.Splashed = holdSplashed;
			v.situation = holdSplashed ? Vessel.Situations.SPLASHED : Vessel.Situations.LANDED;
			v.heightFromTerrain = 1.5f;
			v.latitude = holdLat; v.longitude = holdLon; v.altitude = holdAlt;
			// Optionally keep the craft standing upright on the spot.
			if (holdUpright)
			{
				CelestialBody b = v.mainBody;
				// Turns the craft from its current up to the radial up at the target, expressed in
				// the body's frame.
				Vector3 up = (Vector3)(b.GetWorldSurfacePosition(holdLat, holdLon, holdAlt) - b.position).normalized;
				v.srfRelRotation = Quaternion.Inverse(b.bodyTransform.rotation)
					* Quaternion.FromToRotation(v.transform.up, up) * v.transform.rotation;
			}
		}

		/// <summary>Frame time with the mod on and off over 300 frames, and the mod's own update time per stage.</summary>
		IEnumerator Time2(string id, string tag)
		{
			// Two seconds to settle, then 300 frames timed from snapshots of the fauna's
			// stopwatches.
			yield return new WaitForSecondsRealtime(2);
			long t0 = FaunaWorld.UpdateClock.ElapsedTicks;
			long[] c0 = FaunaWorld.Clock.Select(c => c.ElapsedTicks).ToArray();
			List<float> dts = new List<float>();
			for (int i = 0; i < 300; i++) { yield return null; dts.Add(Time.unscaledDeltaTime * 1000); }
			// Milliseconds per frame averaged over the 300 frames.
			Func<long, double> ms = t => t * 1000.0 / System.Diagnostics.Stopwatch.Frequency / 300;
			double update = ms(FaunaWorld.UpdateClock.ElapsedTicks - t0);
			// Reads the first four stage clocks under these labels.
			string stages = string.Join(", ", new[] { "cells", "logic", "ground", "draw+ik" }.Select((n, k) => n + " " + ms(FaunaWorld.Clock[k].ElapsedTicks - c0[k]).ToString("F3", ci)).ToArray());
			dts.Sort();
			// With 300 sorted frame times, index 150 is the median and 284 the 95th percentile.
			Note("  frame time fauna " + tag + ": mean " + dts.Average().ToString("F2", ci) + " ms, median " + dts[150].ToString("F2", ci) + " ms, p95 " + dts[284].ToString("F2", ci) + " ms; FaunaWorld.Update " + update.ToString("F3", ci) + " ms/frame (" + stages + ")");
		}

		void Aim(Vector3d at, Vector3d camOffset)
		{
			CelestialBody b = FlightGlobals.GetHomeBody();
			Vector3d cam = at + camOffset;
			// Keep the lens at least a metre above the drawn ground.
			double glat = b.GetLatitude(cam), glon = b.GetLongitude(cam);
			// When the drawn ground is known and the camera would be less than 1 m above it, the
			// camera is lifted to 1 m.
			if (DrawnGround.Sample(b, glat, glon, out double gAlt, out _) && b.GetAltitude(cam) < gAlt + 1.0)
				cam = b.GetWorldSurfacePosition(glat, glon, gAlt + 1.0);
			Transform t = FlightCamera.fetch.transform;
			t.position = cam;
			Vector3 up = (cam - b.position).normalized;
			// Looks at the target with the radial direction as up, so the horizon stays level.
			t.rotation = Quaternion.LookRotation((Vector3)(at - cam), up);
		}

		/// <summary>
		/// A fixed point is wrapped as a function.
		/// </summary>
		IEnumerator Shot(string name, Vector3d at, Vector3d camOffset) { return Shot(name, () => at, camOffset); }
		IEnumerator Shot(string name, Func<Vector3d> at, Vector3d camOffset)
		{
			FlightCamera.fetch.DeactivateUpdate();
			GameEvents.onHideUI.Fire();
			// Sixty frames of aiming before the capture and twenty after it, since
			// CaptureScreenshot writes the image at the end of a frame.
			for (int f = 0; f < 60; f++) { Aim(at(), camOffset); yield return null; }
			ScreenCapture.CaptureScreenshot(Path.Combine(outDir, name.Replace(":", "_") + ".png"));
			for (int f = 0; f < 20; f++) { Aim(at(), camOffset); yield return null; }
			GameEvents.onShowUI.Fire();
			FlightCamera.fetch.ActivateUpdate();
		}

		IEnumerator Burst(string name, Func<Vector3d> at, Vector3d camOffset, int frames, float every)
		{
			FlightCamera.fetch.DeactivateUpdate();
			GameEvents.onHideUI.Fire();
			float next = 0;
			// Starts after 30 frames and takes one image each interval of game time, stopping at
			// the frame count or after 4000 frames.
			for (int f = 0, k = 0; f < 4000 && k < frames; f++)
			{
				Aim(at(), camOffset);
				if (f > 30 && Time.time >= next)
				{
					ScreenCapture.CaptureScreenshot(Path.Combine(outDir, name.Replace(":", "_") + "-" + (k++).ToString("00") + ".png"));
					next = Time.time + every;
				}
				yield return null;
			}
			for (int f = 0; f < 20; f++) { Aim(at(), camOffset); yield return null; }
			GameEvents.onShowUI.Fire();
			FlightCamera.fetch.ActivateUpdate();
		}
		/// <summary>
		/// Invariant culture keeps decimal points as '.' in notes and in the generated craft.
		/// </summary>
		static readonly CultureInfo ci = CultureInfo.InvariantCulture;

		IEnumerator SettingsPage(FaunaWorld w, Vessel v)
		{
			// Counts herd lines that report animals alive.
			int Alive() => w.TestHerds(v.GetWorldPos3D()).Count(l => l.Contains(" alive ("));

			// Switch the mod off on the settings page, then on again through a new parameter set.
			FaunaParams pars = HighLogic.CurrentGame.Parameters.CustomParams<FaunaParams>();
			int before = Alive();
			// Turns the mod off directly in the current parameters, then turns it back on by
			// saving them, building a new set with enabled true, and replacing the game's
			// parameters.
			pars.enabled = false;
			yield return new WaitForSecondsRealtime(2);
			int off = Alive();
			ConfigNode save = new ConfigNode();
			HighLogic.CurrentGame.Parameters.Save(save);
			GameParameters fresh = new GameParameters(save);
			fresh.CustomParams<FaunaParams>().enabled = true;
			HighLogic.CurrentGame.Parameters = fresh;
			yield return new WaitForSecondsRealtime(3);
			int on = Alive();
			Note("  settings page: " + before + " herds, switched off " + off + ", on again (new parameter set) " + on);
		}
	}
}
