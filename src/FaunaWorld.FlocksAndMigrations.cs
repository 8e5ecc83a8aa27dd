/*
 * Fills a body with bird flocks and close-up animal models, and runs seasonal migrations. NewFlock
 * loads the flock's compute and draw shaders once, then builds a BirdFlock whose ground, cover and
 * perch callbacks sample the body around the herd. Each frame, DrawFlock copies the flock's last
 * step back into the herd's animals, gathers threats into the shared flockThreats buffer
 * (CraftThreats fills it first), then advances and draws the flock. UpdateNear hands pooled
 * NearModels to the nearest animals, Pose and Clip choose their clips, and LateUpdate takes the
 * clips' root motion back off after the animations have run. Migrate spawns and retires swarms,
 * scheduled through nextSwarm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KerbinFauna.Logic;
using UnityEngine;

namespace KerbinFauna
{
    public sealed partial class FaunaWorld : MonoBehaviour
    {
        /// <summary>
        /// The birds as one flock, or null for a herd drawn as a herd: the species can fly
        /// (Stats.Medium Air, a flock size from the caller or its model), and the flock's
        /// shaders are in the bundle and run on this GPU.
        /// </summary>
        BirdFlock NewFlock(LiveHerd h, int seed, int birds = 0)
        {
            // The species must fly and have a model. A count from the caller wins; only a count of
            // zero or less reads the model's "flock" key. For example, birds = 12 gives 12 birds,
            // while birds = 0 with flock "40" gives 40, and a missing, unparsable or non-positive
            // key gives null.
            SpeciesDef s = h.sp;
            int n = birds;
            if (s.Stats.Medium != Medium.Air || s.Model == null
                || (n <= 0 && (!int.TryParse(s.Model.Get("flock") ?? "", NumberStyles.Integer,
                   CultureInfo.InvariantCulture, out n) || n <= 0)))
                return null;
            // The bundle is opened only on the first call. If it fails, the failure sticks: every
            // later call returns null at the check below without trying again.
            if (!flockTried)
            {
                flockTried = true;
                // Without compute shader support the bundle is never opened, so both shaders stay
                // null and the flocks stay off.
                AssetBundle fauna = SystemInfo.supportsComputeShaders ? Bundle("KerbinFauna/fauna.bundle") : null;
                flockCompute = fauna?.LoadAsset<ComputeShader>("BirdFlockCompute");
                flockShader = fauna?.LoadAsset<Shader>("BirdFlockShader");
                // A shader this GPU cannot run counts as missing.
                if (flockShader != null && !flockShader.isSupported) flockShader = null;
                // the shadow shader; without it the flocks just draw no shadows
                BirdFlock.ShadowShader = fauna?.LoadAsset<Shader>("BirdShadowShader");
                if (flockCompute == null || flockShader == null)
                    Debug.LogWarning("[KerbinFauna] bird flocks off (compute shaders "
                        + SystemInfo.supportsComputeShaders + ", flock shaders in fauna.bundle "
                        + (flockCompute != null && flockShader != null)
                        + "): those fliers are drawn as herds");
            }
            if (flockCompute == null || flockShader == null) return null;
            CelestialBody body = h.body;
            // the ground under a point of the flock, a little above the surface; none under the sea
            Transform frame = PartLoader.Instance.transform;
            BirdFlock.GroundFn ground = (float x, float y, out float z) => {
                Vector3d p = frame.TransformPoint(new Vector3(x, y, 0f));
                double la = body.GetLatitude(p), lo = body.GetLongitude(p), alt = body.TerrainAltitude(la, lo, true);
                z = frame.InverseTransformPoint((Vector3)body.GetWorldSurfacePosition(la, lo, alt)).z + 0.25f * (float)s.Length;
                return !body.ocean || alt >= 0; };
            float step = Mathf.Max((float)s.Length * 1.5f, 0.25f);
            // Seeded from the flock's seed, so the same seed yields the same run of perch choices;
            // every perch call shares this one generator.
            System.Random perchRng = new System.Random(seed);
            // the height of the trees the flock can settle on: the tallest within the radius
            Func<Vector2, float, float> cover = (v, radius) => {
                float top = 0f;
                foreach (var t in ParallaxTrees.Near(frame.TransformPoint(new Vector3(v.x, v.y, 0f)), radius))
                    top = Mathf.Max(top, t.Key.bounds.max.y * t.Value.MultiplyVector(Vector3.up).magnitude);
                return top; };
            // perches on the trees within the radius, baked from each mesh and moved into the
            // flock's frame, then dealt a few per tree
            BirdFlock.PerchFn perch = (c, radius, into) => {
                var trees = new List<Vector3[]>();
                foreach (var t in ParallaxTrees.Near(frame.TransformPoint(new Vector3(c.x, c.y, 0f)), radius))
                {
                    Vector3[] spots = BirdFlock.BakePerches(t.Key, step);
                    for (int i = 0; i < spots.Length; i++) spots[i] = frame.InverseTransformPoint(t.Value.MultiplyPoint3x4(spots[i]));
                    trees.Add(spots);
                }
                return BirdFlock.SpreadPerches(trees, step, into, perchRng); };
            SpeciesStats st = s.Stats;
            // The last argument is true only when the caller fixed the bird count.
            var flock = new BirdFlock(flockCompute, flockShader, n, (float)s.Length, seed, ground, perch, birds > 0)
            {
                Cruise = (float)st.FlySpeed, MinSpeed = (float)st.MinFlySpeed,
                MaxSpeed = (float)st.RunSpeed, Accel = (float)st.Accel,
                Climb = (float)st.ClimbRate, FlyHeight = (float)st.FlyHeight,
                // the flock keeps within the migration range, capped
                HomeRadius = (float)Math.Min(st.Range * 0.4, 200.0),
                WalkSpeed = (float)st.WalkSpeed,
                Wingbeat = (float)Herd.Wingbeat(s.Mass, s.Width),
                CanopyAt = cover
            };
            // The flock model needs both the "<asset>_flock" mesh and its "_flock_vat" texture.
            // The prefab's skinned renderer supplies the colour texture when it has a material,
            // otherwise null.
            string modelBundle = s.Model.Get("bundle"), modelAsset = s.Model.Get("asset");
            AssetBundle creature = modelBundle != null && modelAsset != null ? Bundle(modelBundle) : null;
            Mesh fmesh = creature?.LoadAsset<Mesh>(modelAsset + "_flock");
            Texture2D fvat = creature?.LoadAsset<Texture2D>(modelAsset + "_flock_vat");
            GameObject fprefab = creature?.LoadAsset<GameObject>(modelAsset);
            SkinnedMeshRenderer frestRenderer = fprefab != null
                ? fprefab.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            if (fmesh != null && fvat != null)
                flock.UseModel(fmesh, fvat, frestRenderer != null && frestRenderer.sharedMaterial != null
                    ? frestRenderer.sharedMaterial.mainTexture : null);
            // A comma list parsed with the invariant culture, so "2, 4,8" becomes {2, 4, 8}. A
            // malformed entry throws out of NewFlock.
            string fpixels = s.Model.Get("flockPixels");
            if (fpixels != null)
                flock.ModelPixels = Array.ConvertAll(fpixels.Split(','),
                    p => float.Parse(p.Trim(), CultureInfo.InvariantCulture));
            else Debug.LogWarning("[KerbinFauna] " + s.Name + ": no flock model in its bundle ("
                + modelAsset + "_flock): the far birds only");
            // Reports the flock's starting mode; a landed flock also reports how many birds sit on
            // branches.
            Debug.Log("[KerbinFauna] " + s.Name + ": flock of " + n + " birds, " + s.Length.ToString("F2", CultureInfo.InvariantCulture)
                + " m, wingbeat " + flock.Wingbeat.ToString("F1", CultureInfo.InvariantCulture) + " Hz, "
                + (flock.Now != BirdFlock.Mode.Landed ? "in the air"
                    : flock.Perched > 0 ? "landed, " + flock.Perched + " on branches"
                    : "on the ground"));
            return flock;
        }

        /// <summary>
        /// One flock's frame in the world: the herd's animals follow the flock's last step,
        /// carried on by its velocity to the present; within sight the flock is scared by the
        /// craft and the predators near it, advanced and drawn.
        /// </summary>
        void DrawFlock(LiveHerd h, float dt, Camera cam)
        {
            BirdFlock flock = h.flock;
            Matrix4x4 toWorld = SchoolFrame(h);
            Vector4[] step = flock.Last;
            Vector4[] stepVel = flock.LastVel;
            // Seconds since the flock's last step, used to carry each bird forward. For example, x
            // 10 with velocity 4 and frac 0.05 gives x 10.2.
            float frac = Time.time - flock.LastTime;
            // a fleeing animal startles the whole flock
            foreach (Animal a in h.herd.A)
                if (a.Alive && a.State == AnimalState.Flee) { flock.ScareUp(); break; }
            // the animals where the flock has them, between steps too
            if (step != null)
                for (int i = 0; i < h.herd.A.Length && i < step.Length; i++)
                {
                    // By reference, so the writes below land in the herd's own array.
                    ref Animal a = ref h.herd.A[i];
                    if (!a.Alive) continue;
                    // dead in the flock: dead in the herd too
                    if (step[i].w < 0.5f) { a.Alive = false; continue; }
                    // the last step's velocity while the bird still moves (w below 1.5)
                    Vector4 v = step[i].w < 1.5f && stepVel != null && i < stepVel.Length
                        ? stepVel[i] : Vector4.zero;
                    a.X = step[i].x + v.x * frac;
                    a.Y = step[i].y + v.y * frac;
                    // Height above the flock's ground at the animal's new spot, never below zero.
                    a.Z = Math.Max(step[i].z + v.z * frac - flock.GroundHeight(
                        (float)a.X, (float)a.Y), 0f);
                    // With no horizontal velocity the old heading is kept, since Atan2(0, 0) would
                    // snap it to east.
                    if (v.x != 0f || v.y != 0f) a.Heading = Math.Atan2(v.y, v.x);
                    a.Speed = Math.Sqrt(v.x * v.x + v.y * v.y);
                    a.VZ = v.z;
                }
            // Above water FogFar is infinite, so the limit is 1000 m; under water the fog distance
            // can shorten it.
            float limit = (float)Math.Min(FogFar(), 1000.0);
            // A flock farther than the limit plus twice its home radius is neither advanced nor
            // drawn this frame. With HomeRadius 200, that is beyond 1400 m. Its animals still
            // follow the last step above.
            if (cam == null || (toWorld.MultiplyPoint3x4(flock.Centre) - cam.transform.position).magnitude
                > limit + 2f * flock.HomeRadius) return;
            float reach = flock.HomeRadius + 100f;
            Matrix4x4 toLocal = toWorld.inverse;
            // Craft fill the buffer first, and predators append until it is full. A flock on the
            // ground lets CraftThreats drop craft high above the ground.
            int threats = CraftThreats(flock, h.body, toLocal, reach, flock.Now == BirdFlock.Mode.Flying);
            // and the predators of this body out of the water within reach of the flock,
            // each a threat sized by its length
            foreach (LiveHerd w in herds)
                if (w.body == h.body && w.sp.Stats.Medium != Medium.Water && w.sp.Stats.Diet == Diet.Predator)
                    for (int i = 0; i < w.herd.A.Length && threats < flockThreats.Length; i++)
                    {
                        if (!w.herd.A[i].Alive) continue;
                        Vector3 p = toLocal.MultiplyPoint3x4((Vector3)AnimalWorld(w, i));
                        if (new Vector2(p.x, p.y).magnitude > reach) continue;
                        // The threat radius grows with the predator's length: a 2 m predator
                        // scares within 18 m.
                        flockThreats[threats++] = new Vector4(p.x, p.y, p.z, 6f + 6f * (float)w.sp.Length);
                    }
            // Only the first threats entries count; older entries left past them are ignored.
            flock.Advance(dt, flockThreats, threats);
            SunFor(flock, toWorld);
            flock.Draw(toWorld, cam, limit, drawLayer);
        }

        /// <summary>
        /// Where the sun sits, for the flock's shading: its direction in the flock's frame and
        /// its apparent size.
        /// </summary>
        static void SunFor(BirdFlock f, Matrix4x4 toWorld)
        {
            // With no planetarium or sun, a zero direction goes to the flock and SunSize keeps its
            // previous value.
            if (Planetarium.fetch == null || Planetarium.fetch.Sun == null) { f.SunDir = Vector3.zero; return; }
            CelestialBody sun = Planetarium.fetch.Sun;
            Vector3d to = sun.position - toWorld.MultiplyPoint3x4(f.Centre);
            // The inverse transform takes the world direction into the flock's frame;
            // MultiplyVector ignores translation.
            f.SunDir = toWorld.inverse.MultiplyVector((Vector3)to.normalized);
            // The sun's apparent diameter in radians, using the small-angle approximation: radius
            // 1000 at distance 100000 gives 0.02.
            f.SunSize = (float)(2.0 * sun.Radius / to.magnitude);
        }

        /// <summary>
        /// The threats to a flock from the loaded craft on its body, seen in the flock's
        /// frame, written to flockThreats; the count. A craft's threat radius grows with its
        /// size and surface speed, a kerbal on EVA a fixed one.
        /// </summary>
        /// <param name="inAir">Whether the flock is flying: then craft high above the ground count too.</param>
        int CraftThreats(BirdFlock f, CelestialBody body, Matrix4x4 toLocal, float reach, bool inAir)
        {
            int n = 0;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                // A full buffer skips the remaining vessels without leaving the loop; vessels on
                // other bodies never count.
                if (n >= flockThreats.Length || v.mainBody != body) continue;
                Vector3 p = toLocal.MultiplyPoint3x4((Vector3)v.GetWorldPos3D());
                // EVA kerbals get a fixed 15 m. A craft with size magnitude 10 moving at 50 m/s
                // gets 20 + 30 + 100 = 150 m.
                float fly = v.isEVA ? 15f : 20f + 3f * v.vesselSize.magnitude + 2f * (float)v.srfSpeed;
                // Only horizontal distance in the flock's frame matters here, widened by the
                // craft's own radius.
                if (new Vector2(p.x, p.y).magnitude > reach + fly) continue;
                // a craft higher above the ground than its own threat radius leaves a landed flock alone
                if (!inAir && p.z - f.GroundHeight(p.x, p.y) > fly) continue;
                flockThreats[n++] = new Vector4(p.x, p.y, p.z, fly);
            }
            return n;
        }

        /// <summary>
        /// How far one sees under water, in metres, from the body's ocean albedo distance
        /// scalar; infinity with the camera above the water, in map view or on a body without
        /// an ocean.
        /// </summary>
        public static double FogFar()
        {
            // The camera must be below sea level on a body with an ocean, outside map view, with a
            // positive scalar; anything else means no fog limit.
            FlightCamera cam = FlightCamera.fetch;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (cam == null || body == null || !body.ocean || cam.cameraAlt >= 0f
                || MapView.MapIsEnabled || body.oceanAlbedoDistanceScalar <= 0f)
                return double.PositiveInfinity;
            // A scalar of 0.01 gives 100 m of sight.
            return 1.0 / body.oceanAlbedoDistanceScalar;
        }

        /// <summary>
        /// Draws every part of a mesh at every matrix: instanced, one call per batch of
        /// matrices, and one by one where instanced drawing fails.
        /// </summary>
        void DrawAll(List<DrawPart> parts, List<Matrix4x4> draw, UnityEngine.Rendering.ShadowCastingMode sc)
        {
            if (draw.Count == 0) return;
            foreach (DrawPart part in parts)
                for (int s = 0; s < part.mats.Length && s < part.mesh.subMeshCount; s++)
                {
                    Material mat = part.mats[s];
                    if (mat == null) continue;
                    if (part.instanced)
                        try
                        {
                            // Matrices go in chunks of the shared batch array's length, each
                            // pre-multiplied by the part's local offset. The array is reused for
                            // every part and chunk.
                            for (int at = 0; at < draw.Count; at += batch.Length)
                            {
                                int n = Math.Min(batch.Length, draw.Count - at);
                                for (int i = 0; i < n; i++) batch[i] = draw[at + i] * part.local;
                                Graphics.DrawMeshInstanced(part.mesh, s, mat, batch, n,
                                    null, sc, true, drawLayer);
                            }
                            // On success the single draws below are skipped for this submesh.
                            continue;
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning("[KerbinFauna] instanced drawing failed (" + e.Message
                                + "), drawing singly");
                            // Once instancing throws, the part stays non-instanced for every later
                            // draw, and this submesh falls through to the single draws.
                            part.instanced = false;
                        }
                    foreach (Matrix4x4 at in draw)
                        Graphics.DrawMesh(part.mesh, at * part.local, mat, drawLayer,
                            null, s, null, sc, true);
                }
        }

        /// <summary>
        /// An animal's attitude in the world: forward along its heading, up along the local
        /// pull or the slope it stands on.
        /// </summary>
        static Quaternion Rotation(LiveHerd h, int i, Vector3d p)
        {
            // The herd frame's unit steps east and north, taken in world space as differences from
            // its origin.
            Vector3d c = HerdWorld(h, 0, 0);
            return Rotation(h, i, p, ((Vector3)(HerdWorld(h, 1, 0) - c)).normalized,
                                      ((Vector3)(HerdWorld(h, 0, 1) - c)).normalized);
        }

        /// <summary>The same, with the herd's local frame already known.</summary>
        static Quaternion Rotation(LiveHerd h, int i, Vector3d p, Vector3 east, Vector3 north)
        {
            Animal a = h.herd.A[i];
            // Up starts as the radial from the body's centre through the animal.
            Vector3 up = (Vector3)(p - h.body.position).normalized;
            // land animals and fliers on the ground stand on the slope
            if (h.sp.Stats.Medium == Medium.Land || (!Herd.Airborne(a) && h.sp.Stats.Medium == Medium.Air))
                up = (up - east * (float)h.slopeX[i] - north * (float)h.slopeY[i]).normalized;
            // The heading is projected onto the plane normal to up, so forward stays square to the
            // tilted up.
            Vector3 forward = Vector3.ProjectOnPlane(
                east * (float)Math.Cos(a.Heading) + north * (float)Math.Sin(a.Heading), up)
                .normalized;
            // the body pitches with its climb, clipped at 35 degrees; land animals stay level
            double climb = h.sp.Stats.Medium == Medium.Land ? 0
                           : Math.Max(-35, Math.Min(35, Math.Atan2(a.VZ, Math.Max(a.Speed,
                               Math.Max(0.5, h.sp.Stats.MinFlySpeed))) * Mathf.Rad2Deg));
            // a flying animal leans into the turn
            double bank = Bank(h.sp, a);
            // Pitch is applied about x and bank about z, both after facing; the negative signs
            // raise the nose on a climb.
            return Quaternion.LookRotation(forward, up)
                * Quaternion.Euler((float)-climb, 0, (float)-bank);
        }

        /// <summary>
        /// How far a flying animal leans into its turn, in degrees: the bank of a level
        /// coordinated turn, tan(phi) = v * yaw rate / g, limited by the animal's height over
        /// the ground against its width so a wing never dips into it. Zero on the ground and
        /// for animals that do not fly.
        /// </summary>
        internal static double Bank(SpeciesDef sp, Animal a)
        {
            // Grounded or non-flying animals get zero.
            if (sp.Stats.Medium != Medium.Air || a.Z <= 0) return 0;
            // The limit comes from wing clearance: width 1 at height 0.25 allows asin(0.5), or 30
            // degrees. From half the width up, the limit is 90 degrees.
            double bank = Math.Asin(Math.Min(1, 2 * a.Z / Math.Max(sp.Width, 0.1)))
                * Mathf.Rad2Deg;
            // Speed 10 at a yaw rate of 0.5 rad/s gives atan(5 / 9.81), about 27 degrees, which
            // stays under a 30 degree limit.
            return Math.Max(-bank, Math.Min(bank, Math.Atan(a.Speed * a.YawRate / 9.81) * Mathf.Rad2Deg));
        }

        /// <summary>
        /// After the animations of the frame have run: the root motion of the near models'
        /// clips taken back off their root bones, so they walk where the model puts them.
        /// </summary>
        void LateUpdate()
        {
            // Clock[3] times this pass; nothing runs while fauna is off or no animal is near.
            if (!faunaOn || nearCandidates.Count == 0) return;
            Clock[3].Start();
            foreach (LiveHerd h in herds)
                for (int i = 0; i < h.near.Length; i++)
                {
                    NearModel nm = h.near[i];
                    if (nm?.rootBones == null || nm.anim == null) continue;
                    foreach (KeyValuePair<string, Transform> bone in nm.rootBones)
                    {
                        AnimationState st = nm.anim[bone.Key];
                        if (st == null || !st.enabled || st.weight <= 0f) continue;
                        // The fraction of the clip played, wrapped to 0..1 for looping time; a
                        // zero-length clip removes nothing.
                        float t = st.length > 0f
                            ? Mathf.Repeat(st.time / st.length, 1f) : 0f;
                        // compounds when clips crossfade, weighted by each clip's share
                        bone.Value.localPosition -=
                            visuals[h.sp].rootMotion[bone.Key].Value * (t * st.weight);
                    }
                }
            Clock[3].Stop();
        }

        /// <summary>
        /// The ground under an animal as a plane: four samples, ahead, behind and to either
        /// side along its heading, at least a metre out; their centre and the outward normal.
        /// </summary>
        static void GroundPlane(LiveHerd h, int i, out Vector3 p0, out Vector3 n)
        {
            Animal a = h.herd.A[i];
            CelestialBody body = h.body;
            // Half the body length, but at least 1 m, so small animals still sample a usable
            // plane; a 4 m animal samples 2 m out.
            double half = Math.Max(0.5 * h.sp.Length, 1);
            double qx = Math.Cos(a.Heading), qy = Math.Sin(a.Heading);
            var p = new Vector3[4];
            for (int j = 0; j < 4; j++)
            {
                // Samples 0 and 1 lie ahead and behind along the heading; samples 2 and 3 lie to
                // the left and right across it.
                double s = j == 0 ? half : j == 1 ? -half : 0;
                double t = j == 2 ? half : j == 3 ? -half : 0;
                ToLatLon(h, a.X + s * qx - t * qy, a.Y + s * qy + t * qx,
                    out double lat, out double lon);
                double alt;
                // The drawn ground is preferred, so the plane matches what is rendered; the
                // terrain altitude is used where no drawn sample exists.
                if (!DrawnGround.Sample(body, lat, lon, out alt, out Vector3d _))
                    alt = body.TerrainAltitude(lat, lon, true);
                // Over an ocean the plane rests on the sea surface, not the seabed.
                if (body.ocean && alt < 0) alt = 0;
                p[j] = (Vector3)body.GetWorldSurfacePosition(lat, lon, alt);
            }
            p0 = (p[0] + p[1] + p[2] + p[3]) / 4;
            // The cross product of the fore-aft and side-to-side diagonals gives the plane's
            // normal.
            n = Vector3.Cross(p[0] - p[1], p[2] - p[3]).normalized;
            if (Vector3.Dot(n, p0 - (Vector3)body.position) < 0) n = -n;   // outward, whoever's winding
        }

        /// <summary>The nearest nearMax candidates get a near model, the others give theirs back.</summary>
        void UpdateNear()
        {
            // Smallest key first, so the first nearMax entries are the ones kept.
            nearCandidates.Sort((p, q) => p.Key.CompareTo(q.Key));
            // A set, so a duplicate candidate takes one slot and the nearMax limit can cover fewer
            // distinct animals.
            var keep = new HashSet<KeyValuePair<LiveHerd, int>>();
            for (int i = 0; i < nearCandidates.Count && i < nearMax; i++) keep.Add(nearCandidates[i].Value);
            foreach (LiveHerd h in herds)
                for (int i = 0; i < h.near.Length; i++)
                    if (h.near[i] != null && !keep.Contains(new KeyValuePair<LiveHerd, int>(h, i))) Release(h, i);
            foreach (KeyValuePair<LiveHerd, int> candidate in keep)
            {
                LiveHerd h = candidate.Key;
                int i = candidate.Value;
                if (h.near[i] != null) continue;
                Visual vis = visuals[h.sp];
                // A pooled copy is reused before a new one is instantiated.
                NearModel nm = vis.pool.Count > 0 ? vis.pool.Pop() : MakeNear(vis);
                nm.go.SetActive(true);
                // A null clip makes Pose cross-fade into the animal's clip afresh.
                nm.clip = null;
                nm.seen = true;
                // a pooled copy may have been put away with its animation off
                if (nm.anim != null) nm.anim.enabled = true;
                h.near[i] = nm;
            }
        }

        /// <summary>One copy of a species' model: its animation, no collider, no rigidbody, its root bones looked up once.</summary>
        static NearModel MakeNear(Visual vis)
        {
            // Destroy is deferred to the end of the frame, so the components go away after this
            // call returns.
            GameObject go = UnityEngine.Object.Instantiate(vis.prefab);
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
            // the whole copy on the draw layer: cameras cull by layer, not by parent
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = drawLayer;
            var nm = new NearModel { go = go, anim = go.GetComponentInChildren<Animation>() };
            // AlwaysAnimate keeps clips running off screen, so root motion and poses stay
            // consistent when the model comes into view.
            if (nm.anim != null) nm.anim.cullingType = AnimationCullingType.AlwaysAnimate;
            // the root bones per clip, found once by their names; the clips' offsets are Visual's
            if (vis.rootMotion.Count > 0)
            {
                nm.rootBones = new Dictionary<string, Transform>();
                // Each rootMotion entry maps a clip name to a bone name and an offset. Every
                // transform with that bone name is assigned, so the last match found wins.
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                    foreach (KeyValuePair<string, KeyValuePair<string, Vector3>> rm in vis.rootMotion)
                        if (t.name == rm.Value.Key) nm.rootBones[rm.Key] = t;
            }
            return nm;
        }

        /// <summary>An animal's near model put away in its species' pool.</summary>
        void Release(LiveHerd h, int i)
        {
            NearModel nm = h.near[i];
            // The slot is cleared first, so it ends empty even when the model is gone; a destroyed
            // object is never pooled.
            h.near[i] = null;
            if (nm == null || nm.go == null) return;
            nm.go.SetActive(false);
            visuals[h.sp].pool.Push(nm);
        }

        /// <summary>All of a herd's near models put away.</summary>
        void ReleaseNear(LiveHerd h)
        {
            for (int i = 0; i < h.near.Length; i++)
                if (h.near[i] != null) Release(h, i);
        }

        /// <summary>A near model put where the animal stands, turned as it faces, playing the clip for what it does.</summary>
        void Pose(LiveHerd h, int i, Vector3 p, Quaternion rot)
        {
            NearModel nm = h.near[i];
            Visual vis = visuals[h.sp];
            // The species' fix matrix is applied under the animal's pose. Position, rotation and
            // scale are read back out of the combined matrix.
            Matrix4x4 root = Matrix4x4.TRS(p, rot, Vector3.one) * vis.fix;
            nm.go.transform.SetPositionAndRotation(root.MultiplyPoint3x4(Vector3.zero), root.rotation);
            nm.go.transform.localScale = root.lossyScale;
            if (nm.anim == null) return;
            string clip = Clip(h, i, vis, c => nm.anim[c] != null, out float speed);
            if (clip == null) return;
            // A clip change cross-fades over 0.3 s; staying in the same clip does not restart it.
            if (nm.clip != clip)
            {
                // the rest clip plays from its start every time it is entered
                if (clip == vis.rest) nm.anim[clip].normalizedTime = 0f;
                nm.anim.CrossFade(clip, 0.3f);
                nm.clip = clip;
            }
            // the rest clip holds its pose once it reaches restHold; a walk at speed zero
            // stands still at its standing phase
            nm.anim[clip].speed = speed;
            // A negative restHold turns the hold off.
            if (clip == vis.rest && vis.restHold >= 0 && nm.anim[clip].normalizedTime >= vis.restHold)
            {
                nm.anim[clip].speed = 0;
                nm.anim[clip].normalizedTime = vis.restHold;
            }
            // Checked after the speed is set, so the walk sits frozen at its standing phase.
            if (speed == 0 && clip == vis.walk) nm.anim[clip].normalizedTime = vis.standPhase;
        }

        /// <summary>The clip an animal shows for what it does, and the speed to play it at.</summary>
        static string Clip(LiveHerd h, int i, Visual vis, Func<string, bool> has, out float speed)
        {
            Animal a = h.herd.A[i];
            // Speed 1 unless a case below scales it.
            speed = 1;
            string clip;
            // A ground animal that has just left the ground and is climbing faster than 0.1 m/s
            // already counts as flying.
            if ((Herd.Airborne(in a) || (a.Z > 0 && a.VZ > 0.1)) && vis.fly != null)
            {
                // low and climbing: the take-off; low and landing: the landing
                if (a.Z < 3 && a.VZ > 0.3 && vis.takeoff != null) clip = vis.takeoff;
                else if (a.Z < 3 && a.State == AnimalState.Land && vis.land != null) clip = vis.land;
                else
                {
                    // gliding when sinking, or for a wide flier barely climbing at its flying speed
                    bool wide = h.sp.Width >= 2 && a.VZ < 0.5 && a.Speed >= h.sp.Stats.MinFlySpeed * 1.1;
                    clip = (a.VZ < -0.3 || wide) && vis.glide != null ? vis.glide : vis.fly;
                }
                if (clip == vis.fly) speed = vis.flapPlay;
            }
            // a water animal swims, its stroke sped to its speed
            else if (h.sp.Stats.Medium == Medium.Water && vis.swim != null)
            {
                clip = vis.swim;
                // Speed 3 with a walkClipSpeed of 1.5 plays the stroke at 2; a still animal plays
                // it as if moving at 0.2 m/s.
                speed = Mathf.Clamp((float)(Math.Max(a.Speed, 0.2) / vis.walkClipSpeed), 0.3f, 4f);
            }
            else if (a.Speed > Math.Min(0.2, 0.5 * h.sp.Stats.WalkSpeed))
            {
                // the run clip where one exists and the animal goes faster than halfway from walk to trot
                bool run = vis.run != null && a.Speed > (h.sp.Stats.WalkSpeed + h.sp.Stats.TrotSpeed) * 0.5;
                clip = a.State == AnimalState.Stalk && vis.stalk != null ? vis.stalk
                     : run ? vis.run : vis.walk;
                // Speed 2 on a 1 m/s walk clip plays at 2, within a 0.3 to 3 range.
                speed = Mathf.Clamp((float)(a.Speed / (run ? vis.runClipSpeed : vis.walkClipSpeed)), 0.3f, 3f);
            }
            else if (Math.Abs(a.YawRate) > TurnStepRate && a.State != AnimalState.Rest
                && (vis.walk != null) && h.sp.Stats.Medium == Medium.Land)
            {
                // a land animal turning on the spot steps round, sped to the turn's rate
                clip = vis.walk;
                // The stepping speed is the turn rate times half the length: 1 rad/s for a 2 m
                // animal on a 1 m/s clip plays at 1.
                speed = Mathf.Clamp((float)(Math.Abs(a.YawRate) * h.sp.Length * 0.5
                                            / vis.walkClipSpeed), 0.3f, 1.5f);
            }
            else switch (a.State)
            {
                case AnimalState.Rest: clip = vis.rest ?? vis.idle; break;
                case AnimalState.Alert: clip = vis.alert ?? vis.idle; break;
                case AnimalState.Eat: clip = vis.eat ?? vis.graze ?? vis.idle; break;
                case AnimalState.Graze: clip = vis.graze ?? vis.idle; break;
                default: clip = vis.idle; break;
            }

            // The has check covers names missing from the Animation too, not just a null entry.
            if (clip == null || !has(clip))
            {
                // a missing clip falls back to idle, else to the walk, held still if the
                // animal stands; with neither there is nothing to play
                bool stand = a.Speed <= 0.2;
                clip = vis.idle != null && has(vis.idle) ? vis.idle : vis.walk;
                if (clip == null || !has(clip)) return null;
                if (stand && clip == vis.walk) speed = 0;
            }
            return clip;
        }

        /// <summary>Double-valued config keys only take a valid value (an invalid one keeps the default).</summary>
        static void D(ConfigNode n, string k, ref double v)
        {
            // An absent or unparsable value leaves v untouched; the parse uses the invariant
            // culture.
            if (n.HasValue(k) && double.TryParse(n.GetValue(k), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double x)) v = x;
        }

        /// <summary>The Ds' integer counterpart.</summary>
        static void I(ConfigNode n, string k, ref int v)
        {
            if (n.HasValue(k) && int.TryParse(n.GetValue(k), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int x)) v = x;
        }

        /// <summary>The Ds' flag counterpart.</summary>
        static void B(ConfigNode n, string k, ref bool v)
        {
            // bool.TryParse accepts "true" or "false" in any case; anything else leaves v as it
            // was.
            if (n.HasValue(k) && bool.TryParse(n.GetValue(k), out bool x)) v = x;
        }

        /// <summary>A species' migrations, read once from its model by MigrationDef.From; null for animals that do not fly.</summary>
        static MigrationDef Migrations(SpeciesDef s)
        {
            // Null is cached too, so MigrationDef.From runs at most once per species.
            if (!migrationDefs.TryGetValue(s, out MigrationDef d))
                migrationDefs[s] = d = s.Stats.Medium == Medium.Air ? MigrationDef.From(s.Model) : null;
            return d;
        }

        /// <summary>
        /// The world's migrations: in its season a migratory species that lives on this body
        /// sends a swarm off near the camera now and then, one swarm per species at a time;
        /// the swarms fly on, and go when they are done or the body is left.
        /// </summary>
        void Migrate(float dt)
        {
            // the reference point: the camera, or the active vessel without one
            Vessel av = FlightGlobals.ActiveVessel;
            // The active vessel is used with no null check.
            CelestialBody ab = av.mainBody;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            Vector3d view = cam != null ? cam.transform.position : av.GetWorldPos3D();

            // swarms start only with the camera low enough
            double now = Planetarium.GetUniversalTime();
            // Gated by the altitude of the camera, or of the vessel, above this body: 5000 m and
            // up starts no swarms, though existing ones still fly.
            if (ab.GetAltitude(view) < 5000)
                foreach (SpeciesDef s in catalogue.Species)
                {
                    MigrationDef m = Migrations(s);
                    if (m == null) continue;                               // no migrations
                    if (!catalogue.CanLiveOn(s, ab.bodyName)) continue;
                    // Skipped before scheduling, so a swarm that is still flying when the next one
                    // falls due holds it back until the swarm ends.
                    if (swarms.Exists(w => w.sp == s)) continue;           // one swarm per species
                    if (!Migration.InSeason(now,
                        KSPUtil.dateTimeFormatter.Year, m.SeasonFrom, m.SeasonTo)) continue;
                    if (!nextSwarm.TryGetValue(s, out double first))
                        nextSwarm[s] = first = now + m.Every * swarmRng.NextDouble();
                    if (now < first) continue;
                    // Later swarms come 0.5 to 1.5 periods apart: with Every 600, between 300 and
                    // 900 s.
                    nextSwarm[s] = now + m.Every * (0.5 + swarmRng.NextDouble());
                    // Spawned at the latitude and longitude of the view point; the last argument
                    // is uniform between -600 and 600.
                    Spawn(s, ab, ab.GetLatitude(view, false), ab.GetLongitude(view, false), 1800,
                        (swarmRng.NextDouble() * 2 - 1) * 600);
                }

            // and on: every swarm flies; one with no flock left, or on another body, is gone
            for (int i = swarms.Count - 1; i >= 0; i--)
            {
                Swarm w = swarms[i];
                bool live = false;
                // Fly is called first, so every migrant flies even after one is found live.
                foreach (Migrant u in w.flocks) live = Fly(w, u, dt, cam, view) || live;
                // A swarm is dropped when no migrant is live, or once the active vessel's body
                // changes.
                if (!live || w.body != ab)
                {
                    // Its flocks are disposed before the swarm is dropped; migrants without a
                    // flock are skipped.
                    foreach (Migrant u in w.flocks) u.flock?.Dispose();
                    swarms.RemoveAt(i);
                    Debug.Log("[KerbinFauna] " + w.sp.Name + " swarm gone by");
                }
            }
        }

        /// <summary>Every swarm's flocks disposed and the swarms dropped.</summary>
        void ForgetSwarms()
        {
            // Disposes every swarm's flocks, then empties the list; nextSwarm timers are kept.
            foreach (Swarm w in swarms)
                foreach (Migrant u in w.flocks) u.flock?.Dispose();
            swarms.Clear();
        }
    }
}
