/*
 * Moves migrating bird swarms, collects nearby animals for the camera, and exposes test hooks that
 * report on or steer schools, flocks, roosts and swarms. Spawn lays a swarm out as bare Migrant
 * points along its bearing. Fly moves each point, and once the eye is within 1500 m, Make gives it
 * a GPU flock; Fly turns it back into a point beyond 2500 m. Subjects fills a caller's list from
 * the standing herds and from every live flock that Flocks yields. The Test members share the
 * herds, swarms and swarmRng state with this code, and TestRoost and TestMigrate clear every
 * existing swarm before adding their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using KerbinFauna.Logic;
using Random = System.Random;

namespace KerbinFauna
{
    public sealed partial class FaunaWorld : MonoBehaviour
    {
        /// <summary>
        /// Puts a swarm on its way to the equator: its flocks strung out behind one another along its
        /// bearing, off to one side of the given point.
        /// </summary>
        void Spawn(SpeciesDef s, CelestialBody b, double lat, double lon, double ahead, double side)
        {
            // The bearing is drawn before the null check, so swarmRng advances even when the
            // species has no migration definition. A NaN bearing from Migration.Bearing also ends
            // the spawn, and no swarm is added.
            var def = Migrations(s);
            // A jitter drawn uniformly from [-0.4, 0.4) goes to Migration.Bearing along with the
            // start latitude, so swarms from the same point do not all share one heading.
            var bearing = Migration.Bearing(lat, (swarmRng.NextDouble() * 2 - 1) * 0.4);
            if (def == null || double.IsNaN(bearing)) return;

            // One Migrant slot per def.Flocks; each is filled below and begins as a bare point
            // with no GPU flock.
            var w = new Swarm { sp = s, def = def, body = b, bearing = bearing, flocks = new Migrant[def.Flocks] };
            for (var f = 0; f < def.Flocks; f++)
            {
                var glat = lat;
                var glon = lon;
                // Each flock starts at the given point and is stepped sideways (bearing + π/2) by
                // side plus up to ±80 m of jitter. It is then stepped straight back (bearing + π)
                // by ahead + f·Gap. With ahead 3000 and Gap 500, flock 0 starts 3000 m behind and
                // flock 2 starts 4000 m behind, so they pass one after another.
                Migration.Step(ref glat, ref glon, bearing + Math.PI / 2,
                               side + (swarmRng.NextDouble() * 2 - 1) * 80, b.Radius);
                Migration.Step(ref glat, ref glon, bearing + Math.PI, ahead + f * def.Gap, b.Radius);

                w.flocks[f] = new Migrant { lat = glat, lon = glon };
            }
            // Added only after every flock is placed, so callers never see a half-filled swarm.
            swarms.Add(w);

            Debug.Log("[KerbinFauna] " + s.Name + " swarm on its way to the equator: " + def.Flocks +
                      " flocks of " + def.Birds + ", bearing " +
                      (bearing * 180 / Math.PI).ToString("F0", CultureInfo.InvariantCulture) + " deg, passing " +
                      side.ToString("F0", CultureInfo.InvariantCulture) + " m to the side, first " +
                      ahead.ToString("F0", CultureInfo.InvariantCulture) + " m off");
        }

        /// <summary>Moves a migrant and its flock along the swarm's bearing.</summary>
        bool Fly(Swarm w, Migrant g, float dt, Camera cam, Vector3d eye)
        {
            var b = w.body;
            // A migrant is in one of two states: a bare lat/lon point with no flock, or a live GPU
            // flock. A bare point returns whether it is within 6000 m of the eye, and a live flock
            // always returns true.
            if (g.flock == null)
            {
                // The point moves FlySpeed·dt along the bearing. For example, FlySpeed 15 and dt
                // 0.02 move it 0.3 m.
                Migration.Step(ref g.lat, ref g.lon, w.bearing, w.sp.Stats.FlySpeed * dt, b.Radius);

                // The point is placed at the eye's own altitude, so the distance ignores any
                // height difference. Flocks are made inside 1500 m and dropped beyond 2500 m, and
                // the gap keeps a migrant near one edge from switching state on alternate frames.
                // A roost has no swarm definition to make a flock from, so once dropped it stays a point.
                var off = (b.GetWorldSurfacePosition(g.lat, g.lon, b.GetAltitude(eye)) - eye).magnitude;
                if (off < Migration.MakeAt && w.def != null) Make(w, g);
                return off < Migration.ForgetAt;
            }

            // The flock's centre is held in its own local frame and is carried into world space
            // through the frame built from the migrant's LiveHerd.
            var frame = SchoolFrame(g.frame);
            var centre = (Vector3d)frame.MultiplyPoint3x4(g.flock.Centre);
            if ((centre - eye).magnitude > Migration.DropAt)
            {
                // The point takes the flock's latest lat/lon, so the route continues from where
                // the flock actually flew and not from where the point was handed over.
                g.lat = b.GetLatitude(centre); g.lon = b.GetLongitude(centre);
                g.flock.Dispose(); g.frame.flock = g.flock = null;
                return true;
            }

            // Craft threats are gathered using the inverse frame, the world-to-flock transform,
            // together with the shared flockThreats.
            g.flock.Advance(dt, flockThreats, CraftThreats(g.flock, b, frame.inverse, 100000f, true));
            SunFor(g.flock, frame);
            // The flock still advances with no camera; only drawing is skipped. Draw distance is
            // the smaller of the fog limit and 1000 m.
            if (cam != null) g.flock.Draw(frame, cam, (float)Math.Min(FogFar(), 1000), drawLayer);
            return true;
        }

        /// <summary>Hands a migrating point its own flock, already heading for its turn off the route.</summary>
        void Make(Swarm w, Migrant g)
        {
            // The frame is anchored at the migrant's current lat/lon, and the flock's local
            // coordinates are relative to that anchor.
            g.frame = new LiveHerd { sp = w.sp, body = w.body, lat0 = g.lat, lon0 = g.lon,
                                     key = w.sp.Name + " migrant" };
            // If NewFlock returns null, g.flock stays null, and Fly calls Make again on the next
            // frame the point is within 1500 m.
            var flock = NewFlock(g.frame, swarmRng.Next(), w.def.Birds);
            if (flock == null) return;

            // The bearing is measured from the local y axis towards x: bearing 0 gives (0, 1) and
            // π/2 gives (1, 0).
            var dir = new Vector2((float)Math.Sin(w.bearing), (float)Math.Cos(w.bearing));
            flock.Travel = dir;
            flock.Spacing = (float)w.def.Spacing;
            flock.FlyHeight = (float)w.def.Height;
            // TestFlock ends flying by setting ModeLeft to 0, so this value keeps the mode timer
            // from running out during the pass.
            flock.ModeLeft = float.MaxValue;
            flock.HomeRadius = 200;
            flock.Regrid(1600, dir * 2000);
            g.frame.flock = g.flock = flock;
        }

        /// <summary>Every live flock about: the standing herds' and the ones swarms have in the air.</summary>
        IEnumerable<LiveHerd> Flocks() =>
            herds.Concat(swarms.SelectMany(w => w.flocks).Select(g => g.frame)).Where(h => h != null && h.flock != null);

        /// <summary>This frame's subjects within a range, for the camera: animals with a size and a posture each.</summary>
        internal void Subjects(Vector3d eye, double range, List<Subject> into)
        {
            // The caller owns the list, and it is emptied here so it can be reused every frame.
            into.Clear();
            // Squared range, compared with sqrMagnitude below so no square root is taken per
            // animal.
            var r2 = range * range;

            foreach (var live in herds)
            {
                // Herds with a flock are reported by the second loop instead, and herds with a
                // school are reported by neither. Only the body the player is on is considered.
                if (live.school != null || live.flock != null || live.body != FlightGlobals.currentMainBody)
                    continue;

                var h = live.herd;
                var centre = HerdWorld(live, 0, 0);
                var up = (centre - live.body.position).normalized;
                var flat = centre - eye;
                // The vertical component along the local up is removed, leaving the horizontal
                // distance from the eye to the herd centre.
                flat -= up * Vector3d.Dot(flat, up);
                // The herd's own range plus 500 m is added, so a herd whose centre is out of range
                // still passes when its animals could be inside it.
                if (flat.magnitude > range + h.S.Range + 500) continue;

                // Size is the largest of the species' height, length and width.
                var extent = Math.Max(live.sp.Height, Math.Max(live.sp.Length, live.sp.Width));
                // How many of this school are running.
                var running = 0;
                // Only water species count fleeing members; for land species running stays 0 when
                // it is passed to Photo.MomentOf.
                if (live.sp.Stats.Medium == Medium.Water)
                    for (var k = 0; k < h.A.Length; k++)
                        if (h.A[k].Alive && h.A[k].State == AnimalState.Flee) running++;

                for (var i = 0; i < h.A.Length; i++)
                {
                    if (!h.A[i].Alive) continue;

                    // The point is lifted by half the species height so the subject sits at the
                    // body's middle rather than its feet.
                    var p = AnimalWorld(live, i) + up * (live.sp.Height / 2);
                    flat = p - eye;
                    // This per-animal test uses the full 3D distance, unlike the horizontal
                    // pre-cull of the herd.
                    if (flat.sqrMagnitude > r2) continue;

                    var s = h.A[i].State;
                    // An animal is alert when the whole herd's threat timer is running or when it
                    // is itself alert or fleeing.
                    into.Add(new Subject { sp = live.sp, at = p, size = extent,
                                           alert = h.ThreatTimer > 0 || s == AnimalState.Alert || s == AnimalState.Flee,
                                           moment = Photo.MomentOf(s, running) });
                }
            }

            // GPU flocks, whether a standing herd's or a swarm's migrant's.
            foreach (var live in Flocks())
            {
                if (live.body != FlightGlobals.currentMainBody) continue;
                var f = live.flock;
                // Flocks with no living birds are left out.
                if (f.Alive == 0) continue;

                var at = (Vector3d)SchoolFrame(live).MultiplyPoint3x4(f.Centre);
                // A flock not in herds belongs to a swarm's migrant and is always a migration. A
                // herd's flock that is flying while some, but not all, birds are grounded counts
                // as a roost lifting. For example, 30 alive with 12 grounded gives RoostLifting, and 0
                // or 30 grounded gives None.
                var moment = !herds.Contains(live)
                    ? Moment.Migration
                    : f.Now == BirdFlock.Mode.Flying && f.Grounded > 0 && f.Grounded < f.Alive
                        ? Moment.RoostLifting
                        : Moment.None;
                var flat = at - eye;
                if (flat.sqrMagnitude > r2) continue;

                // Flocks are reported as one subject of fixed size 10 at their centre, and never
                // as alert.
                into.Add(new Subject { sp = live.sp, at = at, size = 10, alert = false, moment = moment });
            }
        }

        /// <summary>
        /// Write-only switch. Turning fauna off also releases the nearby state of every herd when
        /// an instance exists; faunaOn is set either way.
        /// </summary>
        internal static bool TestOn
        {
            set
            {
                faunaOn = value;
                if (!value && Instance != null)
                    foreach (var l in Instance.herds) Instance.ReleaseNear(l);
            }
        }

        /// <summary>Switches the two shadow passes.</summary>
        internal static void TestShadows(bool sharp, bool soft) { birdShadows = sharp; swarmShadows = soft; }

        /// <summary>The species loaded, and which of them have no model of their own.</summary>
        internal string TestCatalogue() =>
            catalogue.Species.Count + " species: " + string.Join(", ",
                catalogue.Species.Select(s => s.Name + (visuals[s].prefab != null ? "" : " (placeholder)")).ToArray());

        /// <summary>The loaded species of that name, or null.</summary>
        internal SpeciesDef TestSpecies(string name) => catalogue.Species.FirstOrDefault(s => s.Name == name);

        /// <summary>Whether a species' bundled model turned out to be usable.</summary>
        internal bool TestHasModel(string name) => visuals[TestSpecies(name)].prefab != null;

        /// <summary>Sets the density scale and forgets which species turned out empty.</summary>
        internal static double TestDensityScale { set { densityScale = value; Instance?.empty.Clear(); } }

        /// <summary>The living animal of a species nearest a point.</summary>
        internal Vector3d TestNearestAnimal(string species, Vector3d to)
        {
            // If no living animal of the species is found, the input point itself comes back. Only
            // standing herds are searched, and names must match exactly.
            var h = NearestOf(species, to, out var i);
            return h != null ? AnimalWorld(h, i) : to;
        }

        /// <summary>Where a live herd's living animals are on average; its origin when none is left.</summary>
        static Vector3d Centre(LiveHerd h)
        {
            var sum = Vector3d.zero;
            var n = 0;
            for (var i = 0; i < h.herd.A.Length; i++)
                if (h.herd.A[i].Alive) { sum += AnimalWorld(h, i); n++; }
            return n > 0 ? sum / n : HerdWorld(h, 0, 0);
        }

        /// <summary>How many of a herd's living animals are in each state, as "5 Graze, 2 Walk".</summary>
        static string States(LiveHerd h) =>
            string.Join(", ", h.herd.A.Where(a => a.Alive).GroupBy(a => a.State).OrderBy(g => g.Key)
                                .Select(g => g.Count() + " " + g.Key).ToArray());

        /// <summary>One line per live herd, nearest first: species, distance, bearing point, animals alive and their states.</summary>
        internal List<string> TestHerds(Vector3d from)
        {
            var c = CultureInfo.InvariantCulture;
            var lines = new List<string>();
            foreach (var (h, at) in herds.Select(l => (l, Centre(l))).OrderBy(p => (p.Item2 - from).magnitude))
            {
                lines.Add(h.sp.Name + " herd " + (at - from).magnitude.ToString("F0", c) + " m off at " +
                             h.body.GetLatitude(at).ToString("F4", c) + ", " + h.body.GetLongitude(at).ToString("F4", c) + ": " +
                             h.herd.AliveCount + " of " + h.herd.A.Length + " alive (" + States(h) + ")");
            }
            return lines;
        }

        /// <summary>The states of the nearest herd of a species to a point, or that there is none.</summary>
        internal string TestStates(string species, Vector3d near)
        {
            var h = herds.Where(l => l.sp.Name == species).OrderBy(l => (Centre(l) - near).magnitude).FirstOrDefault();
            return h == null ? "no " + species + " herd" : h.sp.Name + " herd: " + States(h);
        }

        /// <summary>A species' habitat density at a point of a body, in herds per square kilometre.</summary>
        internal double TestDensity(SpeciesDef s, CelestialBody b, double lat, double lon) => Density(b, s, lat, lon);

        /// <summary>A noise in the air at a world point, heard as a vessel's engine would be.</summary>
        internal void TestHear(CelestialBody body, Vector3d at, double level)
        {
            double x, y;
            Project(body, body.GetLatitude(at), body.GetLongitude(at), out x, out y);
            eco.Hear(x, y, level, false);
        }

        /// <summary>A herd of a species placed at a point on the active body; false when the species is not loaded.</summary>
        internal bool TestSpawn(string species, Vector3d at, int count)
        {
            var s = TestSpecies(species);
            var b = FlightGlobals.currentMainBody;
            if (s == null || b == null) return false;
            var key = s.Name + " placed " + herds.Count.ToString(CultureInfo.InvariantCulture) + " " + Planetarium.GetUniversalTime().ToString("R", CultureInfo.InvariantCulture);
            Spawn(b, s, key, b.GetLatitude(at), b.GetLongitude(at), count, Catalogue.Seed(key));
            return true;
        }

        /// <summary>Makes every predator herd hungry now; returns how many there are.</summary>
        internal int TestMakeHungry()
        {
            var n = 0;
            foreach (var h in herds)
                if (h.sp.Stats.Diet == Diet.Predator) { h.herd.Hunger = 0; n++; }
            return n;
        }

        /// <summary>How many living animals of all herds are in a state.</summary>
        internal int TestCount(AnimalState state) => herds.Sum(h => h.herd.A.Count(a => a.Alive && a.State == state));

        /// <summary>The k-th nearest herd to a point, of one species when named: its species and centre.</summary>
        internal bool TestHerdCentre(int k, Vector3d from, out string species, out Vector3d centre, string only = null)
        {
            var h = herds.Where(l => only == null || l.sp.Name == only).OrderBy(l => (Centre(l) - from).magnitude).Skip(k).FirstOrDefault();
            species = h?.sp.Name;
            centre = h != null ? Centre(h) : from;
            return h != null;
        }

        /// <summary>How far the nearest living land animal is from a point; infinity when there is none.</summary>
        internal double TestNearestAnimal(Vector3d to)
        {
            Nearest(l => l.sp.Stats.Medium == Medium.Land, to, out _, out var d);
            return d;
        }

        /// <summary>The living animal of a species nearest a point: its herd and index, or null.</summary>
        LiveHerd NearestOf(string species, Vector3d to, out int index) => Nearest(l => l.sp.Name == species, to, out index, out _);

        /// <summary>
        /// The living animal nearest a point among the herds that pass: its herd and index, or null,
        /// and its distance, infinity when there is none.
        /// </summary>
        LiveHerd Nearest(Func<LiveHerd, bool> which, Vector3d to, out int index, out double distance)
        {
            LiveHerd best = null;
            index = -1;
            distance = double.PositiveInfinity;
            foreach (var h in herds.Where(which))
                for (var i = 0; i < h.herd.A.Length; i++)
                {
                    if (!h.herd.A[i].Alive) continue;
                    var d = (AnimalWorld(h, i) - to).magnitude;
                    if (d < distance) { distance = d; best = h; index = i; }
                }
            return best;
        }

        /// <summary>How the nearest herds are spaced: nearest-neighbour gaps of the animals within a range of the craft.</summary>
        internal string TestGaps(double range)
        {
            var c = CultureInfo.InvariantCulture;
            var eye = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.GetWorldPos3D() : Vector3d.zero;
            var gaps = new List<double>();
            var overlaps = 0;
            foreach (var h in herds)
            {
                var pts = new List<Vector3d>();
                for (var i = 0; i < h.herd.A.Length; i++)
                    if (h.herd.A[i].Alive) pts.Add(AnimalWorld(h, i));
                for (var i = 0; i < pts.Count; i++)
                {
                    if ((pts[i] - eye).magnitude > range) continue;
                    var gap = double.MaxValue;
                    for (var j = 0; j < pts.Count; j++)
                        if (j != i) gap = Math.Min(gap, (pts[j] - pts[i]).magnitude);
                    if (gap == double.MaxValue) continue;
                    gaps.Add(gap);
                    if (gap < h.sp.Width) overlaps++;
                }
            }
            if (gaps.Count == 0) return "gaps within " + range.ToString("F0", c) + " m: no animals in company";
            gaps.Sort();
            return "gaps within " + range.ToString("F0", c) + " m: " + gaps.Count + " animals, nearest neighbour " +
                   gaps[0].ToString("F1", c) + " / " + gaps[gaps.Count / 2].ToString("F1", c) + " m (min / median), " +
                   overlaps + " closer than their own width";
        }

        /// <summary>How the animals are moving: how many, how fast, and the fastest.</summary>
        internal string TestMotion()
        {
            var c = CultureInfo.InvariantCulture;
            int all = 0, moving = 0;
            double sum = 0, top = 0;
            string fastest = "";
            foreach (var h in herds)
                foreach (var a in h.herd.A)
                {
                    if (!a.Alive) continue;
                    all++;
                    if (a.Speed < 0.1) continue;
                    moving++;
                    sum += a.Speed;
                    if (a.Speed > top) { top = a.Speed; fastest = h.sp.Name + ", " + a.State; }
                }
            return all + " animals, " + moving + " moving" + (moving > 0
                ? ", mean " + (sum / moving).ToString("F1", c) + " m/s, fastest " + top.ToString("F1", c) + " m/s (" + fastest + ")"
                : "");
        }

        /// <summary>The animals drawn with their own model: species, index, distance from the camera and clip.</summary>
        internal IEnumerable<string> TestNear()
        {
            var cam = FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null
                ? (Vector3d)FlightCamera.fetch.mainCamera.transform.position : Vector3d.zero;
            foreach (var h in herds)
                for (var i = 0; i < h.near.Length; i++)
                    if (h.near[i] != null && h.near[i].go != null)
                        yield return h.sp.Name + " #" + i + " " + ((Vector3d)h.near[i].go.transform.position - cam).magnitude.ToString("F0", CultureInfo.InvariantCulture) +
                                     " m from the camera, " + h.herd.A[i].State + ", clip " + (h.near[i].clip ?? "none");
        }

        /// <summary>One line on the animal of a species nearest a point: state, speed, heading, height and clip.</summary>
        internal string TestTrace(string species, Vector3d at)
        {
            var h = NearestOf(species, at, out var i);
            if (h == null) return "no " + species;
            var c = CultureInfo.InvariantCulture;
            var a = h.herd.A[i];
            return species + " #" + i + ": " + a.State + ", " + a.Speed.ToString("F2", c) + " m/s, heading " +
                   (a.Heading * 180 / Math.PI).ToString("F0", c) + " deg, z " + a.Z.ToString("F2", c) + " m over shown ground " +
                   h.shownAlt[i].ToString("F2", c) + " m (sampled " + h.ground[i].ToString("F2", c) + " m), clip " +
                   (h.near[i] != null ? h.near[i].clip ?? "none" : "no model");
        }

        /// <summary>The plane the animal of a species nearest a point stands on: its up and its feet, as drawn.</summary>
        internal bool TestPlane(string species, Vector3d near, out Vector3 normal, out Vector3 at)
        {
            var h = NearestOf(species, near, out var i);
            normal = Vector3.up; at = near;
            if (h == null) return false;
            var p = AnimalWorld(h, i);
            normal = Rotation(h, i, p) * Vector3.up;
            at = p;
            return true;
        }

        /// <summary>
        /// An animal in a state, and a way to follow it: with group, the centre of all in that state
        /// in its herd. At least min of the herd must be in the state; one species only when named.
        /// </summary>
        internal bool TestChaser(out Func<Vector3d> at, AnimalState state, int min, bool group = false, string species = null)
        {
            at = null;
            foreach (var h in herds)
            {
                if (species != null && h.sp.Name != species) continue;
                var idx = Enumerable.Range(0, h.herd.A.Length).Where(i => h.herd.A[i].Alive && h.herd.A[i].State == state).ToList();
                if (idx.Count < min) continue;
                var live = h;
                var one = idx[0];
                at = group
                    ? () =>
                    {
                        var sum = Vector3d.zero; var n = 0;
                        for (var i = 0; i < live.herd.A.Length; i++)
                            if (live.herd.A[i].Alive && live.herd.A[i].State == state) { sum += AnimalWorld(live, i); n++; }
                        return n > 0 ? sum / n : Centre(live);
                    }
                    : () => AnimalWorld(live, one);
                return true;
            }
            return false;
        }

        /// <summary>How far the nearest living animal a hunter takes is from a point, and where it is.</summary>
        internal double TestNearestPrey(SpeciesDef hunter, Vector3d from, out Vector3d prey)
        {
            var h = Nearest(l => Ecosystem.Hunts(hunter, l.sp), from, out var i, out var d);
            prey = h != null ? AnimalWorld(h, i) : from;
            return d;
        }

        /// <summary>
        /// One frame's sample of how the animal of a species nearest a point is drawn: the change
        /// of its step from the last frame's, in place and in turn, and any switch of clip.
        /// </summary>
        internal void TestJitter(string species, Vector3d near)
        {
            var h = NearestOf(species, near, out var i);
            if (h == null) return;
            var m = h.near[i] != null ? h.near[i].go : null;
            var p = m != null ? m.transform.position : (Vector3)AnimalWorld(h, i);
            var q = m != null ? m.transform.rotation : Rotation(h, i, AnimalWorld(h, i));
            var clip = h.near[i]?.clip;
            if (h == jh && jn >= 2)
            {
                jworst = Math.Max(jworst, (p - 2 * jp1 + jp2).magnitude);
                jturn = Math.Max(jturn, Math.Abs(Quaternion.Angle(q, jq1) - Quaternion.Angle(jq1, jq2)));
                if (clip != jclip) jsw++;
            }
            if (h != jh) jn = 0;
            jh = h; jn++;
            jp2 = jp1; jp1 = p; jq2 = jq1; jq1 = q; jclip = clip;
        }

        /// <summary>What TestJitter saw since the last report; the count starts again.</summary>
        internal string TestJitterReport()
        {
            var c = CultureInfo.InvariantCulture;
            var r = jh == null ? "jitter: nothing sampled"
                : "jitter of the " + jh.sp.Name + " over " + jn + " frames: worst change of step " + (jworst * 100).ToString("F1", c) +
                  " cm and of turn " + jturn.ToString("F2", c) + " deg, " + jsw + " clip switches (now " + (jclip ?? "none") + ")";
            jh = null; jn = jsw = 0; jworst = jturn = 0;
            return r;
        }

        /// <summary>Whether the camera is actually where the school is, and how the readbacks are going.</summary>
        internal string TestSchool(Vector3d from, Vector3d probe, out Vector3d centre)
        {
            // Picks the school whose centre is nearest the given point. bestSq holds a plain
            // distance in metres, not a square, and is printed as such below.
            LiveHerd best = null;
            var bestSq = double.MaxValue;
            foreach (var live in herds)
            {
                if (live.school == null) continue;
                var q = SchoolFrame(live);
                var d = q.MultiplyPoint3x4(live.school.Centre) - (Vector3)from;
                if (d.magnitude < bestSq) { bestSq = d.magnitude; best = live; }
            }
            // With no school, centre is left at the given point.
            centre = from;
            if (best == null) return "no GPU school";

            var frame = SchoolFrame(best);
            centre = frame.MultiplyPoint3x4(best.school.Centre);

            // The probe in the school's frame, and the school read back from the GPU.
            var local = frame.inverse.MultiplyPoint3x4((Vector3)probe);
            // Entries with w below 0.5 are left out of every count that follows.
            var fish = best.school.ReadNow();
            var n = 0; var near = 0; var depthMax = float.MinValue; var depthMin = float.MaxValue;
            for (var i = 0; i < fish.Length; i++)
            {
                if (fish[i].w < 0.5f) continue;
                n++;
                depthMin = Mathf.Min(depthMin, fish[i].z);
                // z is local height. Depth is reported negated, so the highest fish gives the
                // shallowest depth: z from -12 to -3 prints "3.0..12.0".
                depthMax = Mathf.Max(depthMax, fish[i].z);
            }

            // Sum of each counted fish's distance to the school centre; the mean below divides by
            // at least 1, so an empty school prints 0.
            var spread = 0f;
            for (var i = 0; i < fish.Length; i++)
            {
                if (fish[i].w < 0.5f) continue;
                spread += ((Vector3)fish[i] - best.school.Centre).magnitude;
            }

            for (var i = 0; i < fish.Length; i++)
            {
                if (fish[i].w < 0.5f) continue;
                // Counts fish within 8 m of the probe, which shows whether the probe point
                // actually lies inside the school.
                if (((Vector3)fish[i] - local).magnitude < 8) near++;
            }

            // How many fish were drawn last frame, in full and simply.
            int full, simple;
            best.school.DrawnNow(out full, out simple);

            // cameraAlt is only read inside the camera branch, where FlightCamera.fetch is known
            // to exist.
            var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // Where the camera is, and how far the fog lets it see.
            var b = best.body;
            var fogState = cam != null
                ? "camera " + (cam.transform.position - (Vector3)centre).magnitude.ToString("F0", CultureInfo.InvariantCulture) +
                  " m from the centre at altitude " + b.GetAltitude(cam.transform.position).ToString("F1", CultureInfo.InvariantCulture) +
                  " m (FlightCamera.cameraAlt " + FlightCamera.fetch.cameraAlt.ToString("F1", CultureInfo.InvariantCulture) +
                  "), draw limit (fog) " + FogFar().ToString("F1", CultureInfo.InvariantCulture) +
                  " m; ocean fog: albedo scalar " + b.oceanAlbedoDistanceScalar.ToString("G4", CultureInfo.InvariantCulture) +
                  ", max albedo " + b.oceanMaxAlbedoFog.ToString("F2", CultureInfo.InvariantCulture) +
                  ", alpha scalar " + b.oceanAlphaDistanceScalar.ToString("G4", CultureInfo.InvariantCulture) +
                  ", min alpha distance " + b.oceanMinAlphaFogDistance.ToString("F0", CultureInfo.InvariantCulture)
                : "no camera";

            // LastTime above 0 means at least one readback has arrived; otherwise the age shows
            // "none".
            return best.sp.Name + " school: " + n + " of " + best.school.Count + " fish, " +
                   best.school.Body.ToString("F2", CultureInfo.InvariantCulture) + " m long, depth " +
                   (-depthMax).ToString("F1", CultureInfo.InvariantCulture) +
                   ".." + (-depthMin).ToString("F1", CultureInfo.InvariantCulture) + " m, mean distance to its centre " +
                   (spread / Math.Max(n, 1)).ToString("F1", CultureInfo.InvariantCulture) + " m, centre " +
                   bestSq.ToString("F0", CultureInfo.InvariantCulture) + " m away; last frame drew " + full +
                   " full + " + simple + " simple fish; readbacks " + best.school.Readbacks + " done, " +
                   best.school.ReadbackErrors + " errors, " + best.school.ReadbacksLost + " lost, newest " +
                   (best.school.LastTime > 0
                       ? (Time.time - best.school.LastTime).ToString("F1", CultureInfo.InvariantCulture) + " s old"
                       : "none") +
                   "; " + near + " fish within 8 m of the probe; " + fogState;
        }

        /// <summary>Whether a flock is under the camera, what it is doing, and how its flying birds are shaped.</summary>
        internal string TestFlock(Vector3d from, out Vector3d centre, out Vector3d patch, bool sendToLand = false, float stay = 0f)
        {
            // Searches every live flock, both standing herds' and swarm migrants'; bestSq again
            // holds a plain distance.
            LiveHerd best = null;
            var bestSq = double.MaxValue;
            foreach (var live in Flocks())
            {
                var d = SchoolFrame(live).MultiplyPoint3x4(live.flock.Centre) - (Vector3)from;
                if (d.magnitude < bestSq) { bestSq = d.magnitude; best = live; }
            }
            // With no flock, both outputs are the given point.
            patch = centre = from;
            if (best == null) return "no GPU flock";

            var f = best.flock;
            // The zero-length Advance with no threats applies the mode change at once, so the
            // report below already shows the new mode.
            if (sendToLand && f.Now == BirdFlock.Mode.Flying) { f.ModeLeft = 0; f.Advance(0, new Vector4[0], 0); }
            // Only a flock that is already landed has its stay lengthened.
            if (stay > 0 && f.Now == BirdFlock.Mode.Landed) f.ModeLeft = stay;

            var frame = SchoolFrame(best);
            centre = frame.MultiplyPoint3x4(f.Centre);
            // The landing patch is raised to the flock's own ground height there and returned in
            // world space.
            patch = frame.MultiplyPoint3x4(new Vector3(f.LandAt.x, f.LandAt.y, f.GroundHeight(f.LandAt.x, f.LandAt.y)));

            var flying = 0;
            var down = 0;
            var perched = 0;
            var heights = new List<double>();
            var far = new List<Vector3>();
            var off = new List<float>();
            // The w channel classes each bird: below 0.5 it is skipped, from 0.5 to below 1.5 it
            // is flying, and from 1.5 up it is down.
            foreach (var b in f.ReadNow())
            {
                if (b.w < 0.5f) continue;

                if (b.w < 1.5f)
                {
                    flying++;
                    far.Add(b);
                    // Height above the flock's own ground.
                    off.Add(b.z - f.GroundHeight(b.x, b.y));
                }
                else
                {
                    down++;
                    var at = frame.MultiplyPoint3x4(b);
                    // Down birds are checked against the terrain actually drawn. If sampling
                    // fails, the bird counts as down but adds no height.
                    if (DrawnGround.Sample(best.body, best.body.GetLatitude(at), best.body.GetLongitude(at),
                                           out var drawn, out var _))
                    {
                        // A bird down but more than a metre above the drawn ground is on a branch.
                        if (best.body.GetAltitude(at) - drawn > 1) { perched++; continue; }
                        // Only birds within a metre of the drawn ground get here.
                        heights.Add(best.body.GetAltitude(at) - drawn);
                    }
                }
            }
            // Sorted so that percentiles can be read off by index.
            heights.Sort();
            off.Sort();

            var c = CultureInfo.InvariantCulture;
            // Indices Count/20, Count/2 and Count·19/20 give about 5 %, median and 95 %. With 40
            // birds that is 2, 20 and 38, and with one bird all three are 0.
            var shoot = "; treetops " + f.Canopy.ToString("F0", c) + " m" +
                        (off.Count > 0
                            ? ", flying birds over the ground " + off[off.Count / 20].ToString("F0", c) + " / " +
                              off[off.Count / 2].ToString("F0", c) + " / " + off[off.Count * 19 / 20].ToString("F0", c) +
                              " m (5 % / median / 95 %)"
                            : "");
            return best.sp.Name + " flock: " + f.Now + " (" + f.ModeLeft.ToString("F0", c) + " s left), " +
                   flying + " flying, " + down + " down (" + perched + " on branches, " + f.Perched +
                   " given one) of " + f.Count + ", centre " + bestSq.ToString("F0", c) + " m away; last frame drew " +
                   string.Join(" + ", f.DrawnNow().Select(x => x.ToString(c)).ToArray()) + " (model + far)" +
                   Spread(far) + shoot +
                   (heights.Count > 0
                       ? "; feet off the drawn ground " + heights[0].ToString("F2", c) + " / " +
                         heights[heights.Count / 2].ToString("F2", c) + " / " + heights[heights.Count - 1].ToString("F2", c) +
                         " m (min / median / max)"
                       : "");
        }

        /// <summary>
        /// What is drawn near a point: the renderers and projectors close by, and the state of the
        /// nearest flock.
        /// </summary>
        internal string TestStray(Vector3d at)
        {
            var found = new List<string>();

            // Scans every renderer in the scene and lists the enabled ones whose bounds come
            // within 40 m of the point.
            foreach (var r in Object.FindObjectsOfType<Renderer>())
            {
                if (!r.enabled) continue;
                if (r.bounds.SqrDistance(at) < 40 * 40)
                    found.Add(r.name + " (" + r.GetType().Name + ", layer " + r.gameObject.layer +
                              ", " + Math.Sqrt(r.bounds.SqrDistance(at)).ToString("F0", CultureInfo.InvariantCulture) +
                              " m, origin " + (r.transform.position - FlightCamera.fetch.mainCamera.transform.position)
                                                  .magnitude.ToString("F1", CultureInfo.InvariantCulture) + " m from the camera)");
            }
            // Every enabled projector is listed, whatever its distance.
            foreach (var p in Object.FindObjectsOfType<Projector>())
                if (p.enabled)
                    found.Add("projector " + p.name + " " +
                              ((Vector3d)p.transform.position - at).magnitude.ToString("F0", CultureInfo.InvariantCulture) + " m");

            // The nearest flock by centre distance, or null when there is none.
            var best = Flocks().OrderBy(h => (SchoolFrame(h).MultiplyPoint3x4(h.flock.Centre) - (Vector3)at).magnitude).FirstOrDefault();
            if (best != null)
            {
                var f = best.flock;
                var near = 0;
                var abovePerch = 0;
                foreach (var b in f.ReadNow())
                {
                    if (b.w < 0.5f) continue;
                    // Birds bunched at the centre, and birds marked down but above the ground with no
                    // perches to stand on.
                    if (((Vector3)b - f.Centre).magnitude < 3) near++;
                    // Counted only when the flock has no perches at all, since with perches a
                    // raised down bird may be on a branch.
                    if (b.w > 1.5f && b.z - f.GroundHeight(b.x, b.y) > 1 && f.Perched == 0) abovePerch++;
                }
                found.Add(near + " birds within 3 m of the centre, " + abovePerch +
                          " marked down but up in the air (no perches), bird 0 " +
                          ((Vector3)f.ReadNow()[0] - f.Centre).magnitude.ToString("F0", CultureInfo.InvariantCulture) + " m off it");
            }
            return string.Join("; ", found.ToArray());
        }

        /// <summary>A standing roost of many birds at a point, in place of any swarm.</summary>
        internal string TestRoost(string species, Vector3d at, int birds)
        {
            var s = TestSpecies(species);
            var body = FlightGlobals.currentMainBody;
            // Every existing swarm is dropped first, so the roost is the only swarm.
            ForgetSwarms();

            var glat = body.GetLatitude(at);
            var glon = body.GetLongitude(at);
            var g = new Migrant { lat = glat, lon = glon };
            g.frame = new LiveHerd { sp = s, body = body, lat0 = glat, lon0 = glon, key = s.Name + " roost" };
            // The fixed seed 7 makes the roost repeatable. The frame and the migrant hold the same
            // flock, so Flocks finds it through the frame.
            g.frame.flock = g.flock = NewFlock(g.frame, 7, birds);
            if (g.flock == null) return "no GPU flock";

            // No def or bearing is set; the roost's migrant already has its flock.
            swarms.Add(new Swarm { sp = s, body = body, flocks = new[] { g } });
            return s.Name + " roost of " + birds + " in the air over " + glat.ToString("F3", CultureInfo.InvariantCulture) +
                   ", " + glon.ToString("F3", CultureInfo.InvariantCulture);
        }

        /// <summary>Sends a swarm past a point, in place of any other.</summary>
        internal string TestMigrate(string species, Vector3d at, double ahead, double side)
        {
            var s = TestSpecies(species);
            var body = FlightGlobals.currentMainBody;
            // Existing swarms are cleared first, so the count checked below reflects only this
            // Spawn.
            ForgetSwarms();

            Spawn(s, body, body.GetLatitude(at), body.GetLongitude(at), ahead, side);
            // Spawn adds nothing either when Migrations returns null or when the bearing is NaN;
            // the message names the first case and otherwise reports the second.
            return swarms.Count > 0 ? "swarm sent" : "no swarm (" + species +
                (Migrations(s) == null ? " has no migrationFlock" : " is at the equator here") + ")";
        }

        /// <summary>Where one of the swarm's flocks is: its migrant's own, or the point it is walking on.</summary>
        internal Vector3d TestSwarmFlock(int k, Vector3d from)
        {
            // Looks only at the first swarm. An index past its flocks returns the given point.
            if (swarms.Count == 0 || k >= swarms[0].flocks.Length) return from;
            var w = swarms[0];
            var g = w.flocks[k];
            // A bare point is placed at the altitude of the given point, since it has no height of
            // its own.
            return g.flock != null
                ? (Vector3d)SchoolFrame(g.frame).MultiplyPoint3x4(g.flock.Centre)
                : w.body.GetWorldSurfacePosition(g.lat, g.lon, w.body.GetAltitude(from));
        }

        /// <summary>Where the swarm's flocks are now, and how many birds each is drawing of which model.</summary>
        internal string TestSwarm(Vector3d from, bool detail)
        {
            // Reports only the first swarm.
            if (swarms.Count == 0) return "no swarm";
            var w = swarms[0];
            var c = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            for (var k = 0; k < w.flocks.Length; k++)
            {
                var f = w.flocks[k].flock;
                var off = (TestSwarmFlock(k, from) - from).magnitude.ToString("F0", c) + " m off";
                if (f == null) { parts.Add("flock " + k + ": point " + off); continue; }
                var line = "flock " + k + ": GPU " + off + ", " + f.Now + ", drew " +
                           string.Join(" + ", f.DrawnNow().Select(x => x.ToString(c)).ToArray()) +
                           " (model + far), depth " + f.Depth.ToString("F0", c) + " m, treetops " +
                           f.Canopy.ToString("F0", c) + " m";
                if (detail)
                {
                    var pts = new List<Vector3>();
                    var ht = new List<float>();
                    foreach (var b in f.ReadNow())
                        if (b.w >= 0.5f && b.w < 1.5f)
                        {
                            // Keeps flying birds only, from 0.5 to below 1.5 in w, with their
                            // height above the flock's own ground.
                            pts.Add(b);
                            ht.Add(b.z - f.GroundHeight(b.x, b.y));
                        }

                    // The spread says whether they lie where a flock is supposed to be or have scattered
                    // into a blob, and the gaps say whether they are held apart.
                    ht.Sort();
                    // Percentile indices work as in TestFlock, and Spread adds the distances and
                    // group count.
                    if (ht.Count > 0)
                        line += ", " + pts.Count + " flying, over the ground " +
                                ht[ht.Count / 20].ToString("F0", c) + " / " + ht[ht.Count / 2].ToString("F0", c) + " / " +
                                ht[ht.Count * 19 / 20].ToString("F0", c) + " m (5 % / median / 95 %)" + Spread(pts);
                }
                parts.Add(line);
            }
            return w.sp.Name + " swarm, bearing " + (w.bearing * 180 / Math.PI).ToString("F0", c) + " deg: " + string.Join("; ", parts.ToArray());
        }

        /// <summary>How far the flying birds lie from their own centre, and whether they are in one piece.</summary>
        static string Spread(List<Vector3> p)
        {
            // Fewer than two birds give no report.
            if (p.Count < 2) return "";

            var centre = Vector3.zero;
            // Each point is divided by the count before summing, giving the mean position.
            foreach (var v in p) centre += v / p.Count;

            // Sorted distances from the mean: with 10 birds the median is index 5 and the 90 %
            // value is index 9.
            var d = p.Select(v => (v - centre).magnitude).OrderBy(x => x).ToList();

            // Birds within 10 m of each other, as connected groups: one flock is a single group, a
            // scattered one is many and each is small.
            var group = new int[p.Count];
            // -1 marks a bird not yet assigned to a group.
            for (var i = 0; i < p.Count; i++) group[i] = -1;
            var groups = 0;
            // A flood fill with an explicit stack: each bird is pushed once, and each pop scans
            // every bird. Groups chain, so birds at x = 0, 8, 16 and 40 form two groups, because 0
            // and 16 are joined through 8.
            for (var i = 0; i < p.Count; i++)
            {
                if (group[i] >= 0) continue;
                var stack = new Stack<int>();
                stack.Push(i);
                group[i] = groups;
                while (stack.Count > 0)
                {
                    var a = stack.Pop();
                    for (var b = 0; b < p.Count; b++)
                        if (group[b] < 0 && (p[b] - p[a]).magnitude < 10)
                        {
                            group[b] = groups;
                            stack.Push(b);
                        }
                }
                groups++;
            }

            var c = CultureInfo.InvariantCulture;
            return "; flying birds from their centre " + d[d.Count / 2].ToString("F0", c) + " / " +
                   d[d.Count * 9 / 10].ToString("F0", c) + " m (median / 90 %), " + groups + " groups";
        }

        /// <summary>The perched bird nearest a point (to go and look at it).</summary>
        internal Vector3d TestPerchedBird(Vector3d near)
        {
            // Returns the given point when no perched bird is found.
            var best = near;
            var bestSq = double.MaxValue;
            foreach (var live in Flocks())
            {
                var frame = SchoolFrame(live);
                foreach (var b in live.flock.ReadNow())
                {
                    // A perched bird is down (w at least 1.5) and at least 1 m above the flock's
                    // own ground height, not the drawn ground that TestFlock samples.
                    if (b.w < 1.5f || b.z - live.flock.GroundHeight(b.x, b.y) < 1) continue;
                    var p = (Vector3d)frame.MultiplyPoint3x4(b);
                    if ((p - near).magnitude < bestSq) { bestSq = (p - near).magnitude; best = p; }
                }
            }
            return best;
        }
    }
}
