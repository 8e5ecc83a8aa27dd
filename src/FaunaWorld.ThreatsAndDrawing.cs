/*
 * Connects the fauna logic to the running game and draws it each frame. Land animals' ground
 * height comes from an occasional plane sample that GroundNow extrapolates between samples. Each
 * herd's daylight follows the sun's angle, and loaded vessels on frameBody become noise and
 * threats for eco. Predators eat or look for prey by world position. Draw clears the per-frame
 * instance lists, hands schools and flocks to their own paths, and for the other herds culls each
 * animal, positions it and queues an instance matrix or a near model before batching everything. A
 * GPU school is created once its shaders load in NewSchool; DrawSchool then copies the school's
 * readback into the logic animals, and ConfirmCatch checks predator catches against that same
 * readback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KerbinFauna.Logic;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbinFauna
{
    public sealed partial class FaunaWorld : MonoBehaviour
    {
        /// <summary>Resample the ground under an animal: its height and its slope along the herd's axes. A steeper plane than
        /// about 78 degrees keeps the previous sample.</summary>
        private static void SamplePlane(LiveHerd h, int i)
        {
            Animal a = h.herd.A[i];
            Vector3 point, normal;
            // GroundPlane fills the point on the ground and its surface normal for this animal.
            GroundPlane(h, i, out point, out normal);
            CelestialBody body = h.body;
            Vector3d origin = HerdWorld(h, 0, 0);
            Vector3d up = ((Vector3d)point - body.position).normalized;
            // cos is the cosine of the angle between the ground normal and the body's radial up; a
            // plane is taken only while cos stays above 0.2.
            double cos = Vector3d.Dot((Vector3d)normal, up);
            if (cos <= 0.2) { return; }
            // The position and time of the sample are stored so that GroundNow can extrapolate
            // from exactly this spot.
            h.sampledX[i] = a.X;
            h.sampledY[i] = a.Y;
            h.sampledT[i] = Time.time;
            h.ground[i] = body.GetAltitude((Vector3d)point);
            // For a plane with normal n, the height change along a unit axis is -(n·axis)/(n·up).
            // A plane rising toward +X at 45 degrees gives n·x = -0.707 and cos = 0.707, so slopeX
            // = 1.
            h.slopeX[i] = -Vector3d.Dot((Vector3d)normal, (HerdWorld(h, 1, 0) - origin).normalized) / cos;
            h.slopeY[i] = -Vector3d.Dot((Vector3d)normal, (HerdWorld(h, 0, 1) - origin).normalized) / cos;
        }

        /// <summary>The ground height under an animal now, extrapolated along the last sampled slope.</summary>
        private static double GroundNow(LiveHerd h, int i)
        {
            // Linear extrapolation from the last sample. With ground 100, slopeX 0.5 and an animal
            // that has moved 4 along X since then, the result is 102.
            return h.ground[i] + h.slopeX[i] * (h.herd.A[i].X - h.sampledX[i]) + h.slopeY[i] * (h.herd.A[i].Y - h.sampledY[i]);
        }

        private void Daylight()
        {
            // With no sun, every herd keeps its previous daylight value.
            if (Planetarium.fetch == null || Planetarium.fetch.Sun == null) { return; }
            foreach (LiveHerd h in herds) { Daylight(h); }
        }

        private static void Daylight(LiveHerd h)
        {
            Vector3d sun = Planetarium.fetch.Sun.position;
            Vector3d p = HerdWorld(h, 0, 0);
            // s is the cosine between local up and the direction to the sun: 0 with the sun on the
            // horizon, 1 with it overhead.
            double s = Vector3d.Dot((p - h.body.position).normalized, (sun - p).normalized);
            // Ramps daylight across a twilight band. s = -0.1 gives 0, s = 0 gives 0.5 and s = 0.1
            // gives 1, with values clamped outside that band.
            h.herd.Daylight = Math.Max(0, Math.Min(1, (s + 0.1) / 0.2));
        }

        private void VesselThreats()
        {
            // Vessels on other bodies are skipped. Positions go through Project before eco sees
            // them, just as in Threaten below.
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v.mainBody != frameBody) { continue; }
                double lat, lon;
                Project(v.mainBody, v.latitude, v.longitude, out lat, out lon);
                // The global hearing switch and the player's own setting (when a player exists)
                // must both allow it.
                if (hearing && (player == null || player.hearing))
                {
                    double noise = VesselNoise(v);
                    // Only the atmosphere gives an engine's sound something to carry through.
                    if (noise > 0 && v.staticPressurekPa / 101.325 > Noise.VacuumAtm) { eco.Hear(lat, lon, noise, false); }
                    // Heard a second time with the underwater flag when the vessel is splashed or
                    // below sea level, so a vessel can be heard in both air and water.
                    if (noise > 0 && (v.Splashed || v.altitude < 0)) { eco.Hear(lat, lon, noise, true); }
                }
                // A vessel counts as a threat when it moves faster than vesselFleeSpeed or is
                // neither landed nor splashed, unless it is more than 2 m below sea level. The
                // call passes 8 as the seconds and 0 as the radius.
                if ((v.srfSpeed > vesselFleeSpeed || (!v.Landed && !v.Splashed)) && v.altitude > -2)
                {
                    eco.Threaten(lat, lon, 8, 0);
                }
            }
        }

        /// <summary>What a vessel sounds like, summed over its parts: running engines by their thrust, robotic rotors by their rpm,
        /// and wheels by the vessel's speed while it is landed.</summary>
        private static double VesselNoise(Vessel v)
        {
            double noise = 0;
            bool wheels = false;
            // The engine and rotor checks each end with continue, so a module is counted at most
            // once. Wheels only set a flag, so wheel noise is added once per vessel however many
            // wheels it has.
            foreach (Part p in v.parts)
            {
                if (p == null) { continue; }
                foreach (PartModule m in p.Modules)
                {
                    ModuleEngines e = m as ModuleEngines;
                    if (e != null && e.EngineIgnited && e.finalThrust > 0)
                    {
                        // Turbine and scramjet engines sound as jets, piston and electric engines
                        // as propellers, and every other engine type as a rocket.
                        noise = Noise.Add(noise,
                            e.engineType == EngineType.Turbine || e.engineType == EngineType.ScramJet ? Noise.Jet(e.finalThrust)
                            : e.engineType == EngineType.Piston || e.engineType == EngineType.Electric ? Noise.Propeller(e.finalThrust)
                            : Noise.Rocket(e.finalThrust));
                        continue;
                    }
                    Expansions.Serenity.ModuleRoboticServoRotor rotor = m as Expansions.Serenity.ModuleRoboticServoRotor;
                    // The absolute rpm is used, so a rotor spinning backwards is as loud as one
                    // spinning forwards.
                    if (rotor != null) { noise = Noise.Add(noise, Noise.Rotor(Math.Abs(rotor.currentRPM))); continue; }
                    if (m is ModuleWheelBase) { wheels = true; }
                }
            }
            return wheels && v.Landed ? Noise.Add(noise, Noise.Wheels(v.srfSpeed)) : noise;
        }

        /// <summary>A threat at a world point, passed to the ecosystem when it lies on the body being simulated.</summary>
        internal void Threaten(CelestialBody body, Vector3d at, double radius, double seconds)
        {
            if (body != frameBody || body == null) { return; }
            double lat, lon; Project(body, body.GetLatitude(at), body.GetLongitude(at), out lat, out lon);
            // eco.Threaten takes seconds before radius, which is the reverse of this method's
            // parameters.
            eco.Threaten(lat, lon, seconds, radius);
        }

        /// <summary>Every living animal on the body within a radius of a world point is eaten by the named predator; returns the mass eaten.</summary>
        internal double EatWithin(CelestialBody body, Vector3d at, double radius, string predator)
        {
            double eaten = 0;
            // The point's altitude is compared with each animal's altitude, so the reach is a true
            // three-dimensional sphere.
            double ground = body != null ? body.GetAltitude(at) : 0;
            foreach (LiveHerd h in herds)
            {
                if (h.body != body) { continue; }
                double fx, fy;
                // The bite point is converted into this herd's own X/Y coordinates so it can be
                // compared with animal positions.
                FromWorld(h, at, out fx, out fy);
                bool any = false;
                for (int i = 0; i < h.herd.A.Length; i++)
                {
                    Animal a = h.herd.A[i];
                    if (!a.Alive) { continue; }
                    double dz = ground - Altitude(h, i);
                    // Only animals farther than radius are spared, so one lying exactly on the
                    // boundary is eaten.
                    if (Math.Sqrt((a.X - fx) * (a.X - fx) + (a.Y - fy) * (a.Y - fy) + dz * dz) > radius) { continue; }
                    h.herd.A[i].Alive = false;
                    RecordDeath(h, i);
                    // Every kill adds the species' mass. Three animals of 40 kg return 120.
                    eaten += h.sp.Mass;
                    any = true;
                    FaunaApi.RaiseEaten(h.sp.Name, predator, AnimalWorld(h, i));
                }
                if (any) { h.herd.Threaten(fx, fy, 30, radius + h.sp.Stats.FleeRadius, 1, false); }   // the rest of the herd shifts off the spot
            }
            return eaten;
        }

        /// <summary>The nearest living animal of any herd to a point, within a radius: where the next bite lands.</summary>
        internal bool FindNearest(CelestialBody body, Vector3d at, double radius, out Vector3d where, out double massKg)
        {
            where = Vector3d.zero; massKg = 0;
            // best starts at the radius, so nothing outside it can be chosen. Because the test is
            // d > best, a later animal at the same distance replaces an earlier one.
            double best = radius;
            foreach (LiveHerd h in herds)
            {
                if (h.body != body) { continue; }
                for (int i = 0; i < h.herd.A.Length; i++)
                {
                    if (!h.herd.A[i].Alive) { continue; }
                    Vector3d p = AnimalWorld(h, i);
                    double d = (p - at).magnitude;
                    if (d > best) { continue; }
                    best = d; where = p; massKg = h.sp.Mass;
                }
            }
            // Success is judged by mass, so a species with zero mass is never reported as found.
            return massKg > 0;
        }

        private void Draw(float dt)
        {
            foreach (Visual v in visuals.Values)
            {
                // The instance lists are rebuilt from scratch each frame; clearing them first
                // stops last frame's matrices from being drawn again.
                v.draw.Clear();
                foreach (Flip f in v.flips.Values) { foreach (List<Matrix4x4> l in f.draw) { l.Clear(); } }
            }
            // One frustum test per animal; with no flight camera every animal counts as seen.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            Vector3d eye = cam != null ? (Vector3d)cam.transform.position : Vector3d.zero;
            // The frustum planes are filled in place and reused by every animal tested below.
            if (cam != null) { GeometryUtility.CalculateFrustumPlanes(cam, frustum); }
            // An animal smaller on screen than a pixel and a half is not drawn.
            float minSize = cam != null ? 1.5f * cam.fieldOfView * Mathf.Deg2Rad / Mathf.Max(Screen.height, 1) : 0;
            double fogFar = FogFar();
            nearCandidates.Clear();
            foreach (LiveHerd h in herds)
            {
                if (h.school != null) { DrawSchool(h, dt, cam); continue; }           // a shoal is the whole herd: no per-animal slots on screen
                if (h.flock != null) { DrawFlock(h, dt, cam); continue; }
                Vector3d origin = HerdWorld(h, 0, 0);
                Vector3 x = ((Vector3)(HerdWorld(h, 1, 0) - origin)).normalized, z = ((Vector3)(HerdWorld(h, 0, 1) - origin)).normalized;
                Visual vis = visuals[h.sp];
                // Newly shown herds grow from nothing to full scale over four seconds; the scale
                // below never drops under 0.01.
                h.grow = Mathf.Min(1, h.grow + dt / 4f);
                float rx = (float)Math.Max(h.sp.Length, h.sp.Height);
                // The cull radius is 0.6 of the larger body dimension. With shadows on, three
                // heights are added so that an animal just out of view still counts while its
                // shadow may be visible.
                float cull = rx * 0.6f + (Shadows ? (float)h.sp.Height * 3 : 0);
                for (int i = 0; i < h.herd.A.Length; i++)
                {
                    Animal a = h.herd.A[i];
                    // Dead animals give back any near model and are not drawn.
                    if (!a.Alive) { if (h.near[i] != null) { Release(h, i); } continue; }
                    // Only land animals whose near model is on screen resample the ground each
                    // frame; every other animal extrapolates from its last sample.
                    if (h.near[i] != null && h.near[i].seen && h.sp.Stats.Medium == Medium.Land) { SamplePlane(h, i); }
                    double gd = GroundNow(h, i);
                    // Flyers ease toward the ground height over a.Z/10 seconds, capped at one. At
                    // a.Z = 5 that is 0.5 s, so a 0.02 s frame closes 4% of the gap. All other
                    // animals snap to the ground.
                    double settle = h.sp.Stats.Medium == Medium.Air ? Math.Min(1, a.Z / 10) : 0;
                    h.shownAlt[i] = settle > 0 ? (float)(h.shownAlt[i] + (gd - h.shownAlt[i]) * Math.Min(1, dt / settle)) : (float)gd;
                    Vector3d wp = AnimalWorld(h, i);
                    double d = (wp - eye).magnitude;
                    // Seen means within fog range, larger than minSize, and inside the frustum. At
                    // a 60 degree field of view on a 1080-pixel screen, minSize is about 0.00145,
                    // so a 2 m animal is drawn out to about 1375 m.
                    bool seen = cam == null || (d - cull < fogFar && rx / Math.Max(d, 1e-3) >= minSize
                        && GeometryUtility.TestPlanesAABB(frustum, new Bounds((Vector3)wp, Vector3.one * (2 * cull))));
                    if (h.near[i] != null)
                    {
                        NearModel nm = h.near[i];
                        // The animator is switched only when visibility changes, not every frame.
                        if (nm.seen != seen)
                        {
                            nm.seen = seen;
                            if (nm.anim != null) { nm.anim.enabled = seen; }
                        }
                    }
                    if (!seen) { continue; }
                    Quaternion rot = Rotation(h, i, wp, x, z);
                    // Visible animals within nearRange are gathered with their distances;
                    // UpdateNear makes its choice only after every herd has been walked.
                    if (vis.prefab != null && d < nearRange) { nearCandidates.Add(new KeyValuePair<double, KeyValuePair<LiveHerd, int>>(d, new KeyValuePair<LiveHerd, int>(h, i))); }
                    if (h.near[i] != null) { Pose(h, i, (Vector3)wp, rot); continue; }   // near-tier: a real GameObject moves instead
                    Matrix4x4 m = Matrix4x4.TRS((Vector3)wp, rot, Vector3.one * Mathf.Max(h.grow, 0.01f)) * vis.fix;
                    float speed = 0;
                    // Clip chooses among the clip names this visual actually has flip frames for,
                    // and reports a playback speed.
                    string clip = vis.flips.Count > 0 ? Clip(h, i, vis, c => vis.flips.ContainsKey(c), out speed) : null;
                    if (clip != null && speed > 0 && vis.flips.TryGetValue(clip, out Flip flip))
                    {
                        // The phase advances by speed over the clip length and wraps within [0,
                        // 1). For a 1 s clip at speed 1 and dt 0.02 it gains 0.02, and with 10
                        // frames it picks frame floor(phase*10). The modulo keeps the index in
                        // range even if rounding reaches the end.
                        h.phase[i] = Mathf.Repeat(h.phase[i] + dt * speed / Mathf.Max(flip.length, 0.05f), 1f);
                        flip.draw[(int)(h.phase[i] * flip.frames.Length) % flip.frames.Length].Add(m);
                    }
                    else { vis.draw.Add(m); }
                }
            }
            // Near models are updated before the batches are drawn, so animals promoted this frame
            // are not drawn twice.
            UpdateNear();
            ShadowCastingMode casting = Shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            foreach (Visual v in visuals.Values)
            {
                DrawAll(v.parts, v.draw, casting);
                // Each flip frame has its own mesh set and matrix list, paired by index k.
                foreach (Flip f in v.flips.Values) { for (int k = 0; k < f.frames.Length; k++) { DrawAll(f.frames[k], f.draw[k], casting); } }
            }
        }

        /// <summary>Whether a predator's catch from a school really lands: the fish's drawn position (the last readback moved on by its
        /// velocity) must lie within a third of the predator's length of the line from its middle to its snout. Without a fresh
        /// readback the catch stands.</summary>
        private bool ConfirmCatch(Ecosystem.Member predator, int ci, Ecosystem.Member prey, int qi)
        {
            LiveHerd fish = (LiveHerd)prey.Tag;
            LiveHerd hunter = (LiveHerd)predator.Tag;
            // Prey that is not part of a school is always confirmed.
            if (fish == null || fish.school == null) { return true; }
            // With no readback yet, or one older than 2 s, the catch stands and is counted in
            // SchoolUnseen. Up to 12 descriptions are logged, and only while a camera exists.
            if (fish.school.Last == null || Time.time - fish.school.LastTime > 2f)
            {
                SchoolUnseen++;
                Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
                if (MissInfo.Count < 12 && cam != null)
                {
                    MissInfo.Add("taken unseen: readback " + (fish.school.Last == null ? "never" : (Time.time - fish.school.LastTime).ToString("F1") + " s old")
                        + ", that school's centre " + (SchoolFrame(fish).MultiplyPoint3x4(fish.school.Centre) - cam.transform.position).magnitude.ToString("F0")
                        + " m from the camera, its herd's spot " + (HerdWorld(fish, 0, 0) - (Vector3d)cam.transform.position).magnitude.ToString("F0") + " m");
                }
                return true;
            }
            Vector4[] pos = fish.school.Last;
            Vector4[] vel = fish.school.LastVel;
            // A fish marked dead in the readback (w below 0.5), an index past the readback, or a
            // missing hunter rejects the catch.
            if (hunter == null || pos == null || qi >= pos.Length || pos[qi].w < 0.5f) { return false; }
            Vector3 local = (Vector3)pos[qi] + (vel != null && qi < vel.Length ? (Vector3)vel[qi] * (Time.time - fish.school.LastTime) : Vector3.zero);
            Vector3 fishAt = SchoolFrame(fish).MultiplyPoint3x4(local);
            Animal a = hunter.herd.A[ci];
            Vector3d body = AnimalWorld(hunter, ci);
            Vector3d east = HerdWorld(hunter, 1, 0) - HerdWorld(hunter, 0, 0);
            Vector3d north = HerdWorld(hunter, 0, 1) - HerdWorld(hunter, 0, 0);
            // The snout lies half a body length ahead along the heading, which is measured from
            // the herd's east axis toward its north axis.
            Vector3 snout = (Vector3)(body + (east.normalized * Math.Cos(a.Heading) + north.normalized * Math.Sin(a.Heading)) * (0.5 * hunter.sp.Length));
            Vector3 middle = (Vector3)body;
            Vector3 jaw = snout - middle;
            // The fish is projected onto the segment from the middle to the snout, and t is
            // clamped so the nearest point stays on the segment.
            float t = Mathf.Clamp01(Vector3.Dot(fishAt - middle, jaw) / Mathf.Max(jaw.sqrMagnitude, 0.0001f));
            // For a 3 m predator, the fish must lie within 0.99 m of that segment.
            bool caught = (fishAt - (middle + jaw * t)).magnitude < 0.33f * (float)hunter.sp.Length;
            if (caught) { SchoolCatches++; } else { SchoolMisses++; }
            // Misses are sampled as the 1st, 21st, 41st and so on, and logging stops while
            // MissInfo holds 8 or more entries.
            if (!caught && MissInfo.Count < 8 && SchoolMisses % 20 == 1)
            {
                double lat, lon;
                ToLatLon(fish, fish.herd.A[qi].X, fish.herd.A[qi].Y, out lat, out lon);
                Vector3d logic = fish.body.GetWorldSurfacePosition(lat, lon, fish.herd.A[qi].Z);
                MissInfo.Add("fish-to-snout " + (fishAt - snout).magnitude.ToString("F2") + " m, fish-to-middle " + (fishAt - middle).magnitude.ToString("F2")
                    + " m, depth fish " + (-fish.body.GetAltitude((Vector3d)fishAt)).ToString("F1") + " / predator " + (-fish.body.GetAltitude((Vector3d)middle)).ToString("F1")
                    + " m, logic fish vs real " + ((Vector3)logic - fishAt).magnitude.ToString("F2") + " m, readback age " + (Time.time - fish.school.LastTime).ToString("F2")
                    + " s, predator speed " + a.Speed.ToString("F1"));
            }
            return caught;
        }

        /// <summary>A shoal steered and drawn on the GPU, for a swimmer whose model gives its fish count under "school"; null when the
        /// species has none or the school shaders cannot run here.</summary>
        private FishSchool NewSchool(CelestialBody b, SpeciesDef s, double lat, double lon, int seed)
        {
            int count;
            // Only water species with a model that declares a positive integer "school" count get
            // a school.
            if (s.Stats.Medium != Medium.Water || s.Model == null
                || !int.TryParse(s.Model.Get("school") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count <= 0) { return null; }
            // Shader loading happens once. A failure is remembered, so the warning appears once
            // and every later call returns null.
            if (!schoolTried)
            {
                schoolTried = true;
                AssetBundle bundle = SystemInfo.supportsComputeShaders ? Bundle("KerbinFauna/fauna.bundle") : null;
                schoolCompute = bundle?.LoadAsset<ComputeShader>("FishSchoolCompute");
                schoolShader = bundle?.LoadAsset<Shader>("FishSchoolShader");
                if (schoolShader != null && !schoolShader.isSupported) { schoolShader = null; }
                if (schoolCompute == null || schoolShader == null)
                {
                    Debug.LogWarning("[KerbinFauna] fish schools off (compute shaders " + SystemInfo.supportsComputeShaders
                        + ", school shaders in fauna.bundle " + (schoolCompute != null && schoolShader != null) + "): those swimmers are drawn as herds");
                }
            }
            if (schoolCompute == null || schoolShader == null) { return null; }
            // floor is the sea depth at the spot, the negated terrain altitude.
            double floor = -b.TerrainAltitude(lat, lon, true);
            float depth = (float)s.Stats.SwimDepth;
            // The depth range is half the water between swim depth and 1 m above the floor,
            // clamped to at least 0.5 and at most DepthRange. A 50 m floor with a swim depth of 10
            // gives 19.5 before clamping.
            float range = Mathf.Clamp((float)(floor - 1 - s.Stats.SwimDepth) / 2f, 0.5f, (float)s.Stats.DepthRange);
            FishSchool school = new FishSchool(schoolCompute, schoolShader, count, (float)s.Length, seed) { Depth = depth, DepthRange = range };
            string bundleName = s.Model.Get("bundle");
            string asset = s.Model.Get("asset");
            string pixels = s.Model.Get("schoolPixels");
            // Model meshes are loaded only when bundle, asset and schoolPixels are all given.
            AssetBundle models = bundleName != null && asset != null && pixels != null ? Bundle(bundleName) : null;
            List<Mesh> lods = new List<Mesh>();
            List<float> sizes = new List<float>();
            if (models != null)
            {
                // Level-of-detail meshes are named asset_school_0, _1 and so on, paired by order
                // with the listed pixel sizes. Loading stops at the first missing mesh, so extra
                // sizes are ignored.
                foreach (string px in pixels.Split(','))
                {
                    Mesh mesh = models.LoadAsset<Mesh>(asset + "_school_" + lods.Count);
                    if (mesh == null) { break; }
                    lods.Add(mesh);
                    sizes.Add(float.Parse(px.Trim(), CultureInfo.InvariantCulture));
                }
            }
            if (lods.Count > 0)
            {
                // The textures come from the model's most detailed skinned mesh.
                Material mat = null;
                int most = -1;
                foreach (SkinnedMeshRenderer r in models.LoadAsset<GameObject>(asset).GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r.sharedMesh != null && r.sharedMesh.vertexCount > most) { most = r.sharedMesh.vertexCount; mat = r.sharedMaterial; }
                }
                // The emission map is passed only when the chosen material has that property.
                school.UseModel(lods.ToArray(), sizes.ToArray(), mat?.mainTexture, mat != null && mat.HasProperty("_EmissionMap") ? mat.GetTexture("_EmissionMap") : null);
            }
            Debug.Log("[KerbinFauna] " + s.Name + ": school of " + count + " fish, " + s.Length.ToString("F2", CultureInfo.InvariantCulture)
                + " m, depth " + depth.ToString("F0", CultureInfo.InvariantCulture) + " +- " + range.ToString("F1", CultureInfo.InvariantCulture)
                + " m (sea floor " + floor.ToString("F0", CultureInfo.InvariantCulture) + " m)");
            return school;
        }

        /// <summary>Moves a shoal's animals to its last readback (carried on by their velocities), hands it the vessels and
        /// predators close by as threats, and draws it.</summary>
        private void DrawSchool(LiveHerd h, float dt, Camera cam)
        {
            Matrix4x4 frame = SchoolFrame(h);
            Vector4[] pos = h.school.Last;
            Vector4[] vel = h.school.LastVel;
            float age = Time.time - h.school.LastTime;
            if (pos != null)
            {
                // Each logic animal takes its readback position, carried forward by its velocity
                // over the readback's age. A w below 0.5 marks the fish as dead.
                for (int i = 0; i < h.herd.A.Length && i < pos.Length; i++)
                {
                    ref Animal a = ref h.herd.A[i];
                    if (!a.Alive) { continue; }
                    if (pos[i].w < 0.5f) { a.Alive = false; continue; }
                    Vector4 v = vel != null && i < vel.Length ? vel[i] : Vector4.zero;
                    a.X = pos[i].x + v.x * age;
                    a.Y = pos[i].y + v.y * age;
                    a.Z = pos[i].z + v.z * age;
                    // Heading and speed come from the horizontal velocity only; vertical speed
                    // goes into VZ.
                    a.Heading = Math.Atan2(v.y, v.x);
                    a.Speed = Math.Sqrt(v.x * v.x + v.y * v.y);
                    a.VZ = v.z;
                }
            }
            float far = (float)Math.Min(FogFar(), 1000);
            // Beyond fog range (capped at 1000 m) plus twice the home radius, or with no camera,
            // the school neither advances nor draws this frame.
            if (cam == null || (frame.MultiplyPoint3x4(h.school.Centre) - cam.transform.position).magnitude > far + 2f * h.school.HomeRadius) { return; }
            int count = 0;
            float reach = h.school.HomeRadius + 60f;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                // Only vessels at or below 0.5 m altitude count. Vessels fill the shared threat
                // buffer first, then predators take any remaining slots.
                if (count >= schoolThreats.Length || v.mainBody != h.body || v.altitude > 0.5) { continue; }
                Vector3 p = frame.inverse.MultiplyPoint3x4((Vector3)v.GetWorldPos3D());
                if (p.magnitude > reach) { continue; }
                // The w component carries the threat size. An EVA kerbal gives 10; a vessel whose
                // size vector has length 10 gives size 5 and w 18.
                float size = v.isEVA ? 1f : Mathf.Max(2f, v.vesselSize.magnitude * 0.5f);
                schoolThreatVel[count] = frame.inverse.MultiplyVector((Vector3)v.srf_velocity);
                schoolThreats[count++] = new Vector4(p.x, p.y, p.z, 8f + 2f * size);
            }
            bool hunted = false;
            foreach (LiveHerd o in herds)
            {
                if (o.body != h.body || o.sp.Stats.Medium != Medium.Water || o.sp.Stats.Diet != Diet.Predator) { continue; }
                for (int i = 0; i < o.herd.A.Length && count < schoolThreats.Length; i++)
                {
                    if (!o.herd.A[i].Alive) { continue; }
                    Vector3 p = frame.inverse.MultiplyPoint3x4((Vector3)AnimalWorld(o, i));
                    if (p.magnitude > reach) { continue; }
                    Animal a = o.herd.A[i];
                    // Predator velocity is rebuilt from heading, speed and VZ. A 2 m predator gets
                    // w = 12.
                    schoolThreatVel[count] = new Vector4((float)(Math.Cos(a.Heading) * a.Speed), (float)(Math.Sin(a.Heading) * a.Speed), (float)a.VZ, 0f);
                    schoolThreats[count++] = new Vector4(p.x, p.y, p.z, 4f + 4f * (float)o.sp.Length);
                    hunted = true;
                }
            }
            // A hunted school reports back more often.
            h.school.SummaryEvery = hunted ? 0.1f : 0.5f;
            // Threat positions and velocities are in school space, transformed by the inverse of
            // the frame.
            h.school.Advance(dt, schoolThreats, count, schoolThreatVel);
            h.school.Draw(frame, cam, far, drawLayer, ShadowCastingMode.Off);
        }

        /// <summary>The school's local frame: the herd's two ground axes and the body's up, placed at the herd's spot.</summary>
        private static Matrix4x4 SchoolFrame(LiveHerd h)
        {
            Vector3d origin = HerdWorld(h, 0, 0);
            Vector3 east = ((Vector3)(HerdWorld(h, 1, 0) - origin)).normalized;
            Vector3 north = ((Vector3)(HerdWorld(h, 0, 1) - origin)).normalized;
            Vector3 up = ((Vector3)(origin - h.body.position)).normalized;
            // The Matrix4x4 constructor takes columns, so east, north and up become the local axes
            // and the herd's spot becomes the translation.
            return new Matrix4x4(east, north, up, new Vector4((float)origin.x, (float)origin.y, (float)origin.z, 1f));
        }
    }
}
