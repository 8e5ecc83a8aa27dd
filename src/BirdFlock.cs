/*
 * Runs a bird flock whose per-bird state lives in GPU buffers. The constructor allocates and binds
 * the buffers, samples the ground into a height grid, and places the birds either aloft or already
 * landed. Each frame, Advance drives the Flying/Landing/Landed mode machine from the latest
 * summary and the threats, refreshes a slice of ground samples, moves perched birds and runs up to
 * three fixed-rate steps; each step bins birds into a spatial grid, scans it and solves new
 * positions into ping-pong buffers. Asynchronous reductions feed back the centre, counts and
 * spread. Draw culls birds into detail levels, issues indirect draws and, once per frame, projects
 * a soft ground shadow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbinFauna
{
    /// <summary>One flock: positions, velocities and states solved on the GPU, then
    /// drawn with one instance per bird. The caller supplies the camera, the compute
    /// shader and a ground sampler.</summary>
    public sealed class BirdFlock : IDisposable
    {
        /// <summary>Whether the model casts shadows through the scene's lights.</summary>
        public static bool SharpShadows = true;

        /// <summary>Whether the flock's projected ground shadow is drawn. Checked each
        /// time the flock is shaded, so switching it takes effect without a restart.</summary>
        public static bool SoftShadows = true;

        /// <summary>
        /// Number of birds; fixes the length of every per-bird buffer, and the constructor rejects
        /// values above 65536.
        /// </summary>
        public readonly int Count;
        /// <summary>
        /// Body size, used to derive the default sight, spacing, landing radius, grid bin width and
        /// shadow size.
        /// </summary>
        public readonly float Body;
        /// <summary>
        /// Neighbour ranges sent to the step kernel; the constructor sets Sight to max(8, 25·Body)
        /// and Spacing to 3·Body, so a 0.4 body gives 10 and 1.2.
        /// </summary>
        public float Sight, Spacing;
        /// <summary>Direction the flock travels in (x-y); zero to circle home.</summary>
        public Vector2 Travel = Vector2.zero;
        /// <summary>Canopy height around a point within a radius; sampled every few seconds
        /// at the flock's centre.</summary>
        public Func<Vector2, float, float> CanopyAt;

        /// <summary>
        /// Animation frames in the vertex animation texture; UseModel requires the texture to be
        /// exactly 2·Frames = 114 rows high.
        /// </summary>
        public const int Frames = 57;

        /// <summary>
        /// Birds counted by the latest summary and how many of them are down; Fold overwrites both,
        /// and the constructor sets both to Count for a flock that starts landed.
        /// </summary>
        public int Alive, Grounded;
        public Mode Now { get; private set; }
        public float Canopy { get; private set; }
        /// <summary>
        /// Countdown in seconds for the current mode. Landing starts it at zero, so a negative
        /// value measures how long landing has run over.
        /// </summary>
        public float ModeLeft;
        /// <summary>The flock's centroid, from the latest summary.</summary>
        public Vector3 Centre;
        /// <summary>
        /// Centre and radius of the chosen landing place, set by PickLanding, PickPerches and Patch
        /// and sent to the kernel as _LandAt.
        /// </summary>
        public Vector2 LandAt { get; private set; }
        public float LandRadius { get; private set; }

        /// <summary>
        /// Flight tuning, uploaded to the step kernel on every step, so changes take effect on the
        /// next step.
        /// </summary>
        public float Cruise = 9f, MinSpeed = 5f, MaxSpeed = 15f, Accel = 5f, Climb = 3f;
        public float FlyHeight = 20f, HomeRadius = 150f, Wingbeat = 7f;

        /// <summary>
        /// Ground speed and the separation, alignment and cohesion weights, uploaded every step
        /// like the flight values above.
        /// </summary>
        public float WalkSpeed = 0.17f, Sep = 1.5f, Align = 1f, Coh = 0.6f;

        /// <summary>How often the simulation steps.</summary>
        public float SimHz = 30f;

        /// <summary>Depth of the flock, from its measured extent each summary.</summary>
        public float Depth { get; private set; } = float.NaN;

        /// <summary>
        /// Starts at float.MaxValue so the first Fold with a CanopyAt callback samples the canopy
        /// at once, then every 5 seconds of summary time.
        /// </summary>
        float sinceCanopy = float.MaxValue;

        /// <summary>
        /// Sent unchanged to the step kernel as _ClipSecs on every step.
        /// </summary>
        public Vector4 ClipSeconds = new Vector4(3.96f, 1.46f, 0.96f, 0f);

        /// <summary>
        /// Mean seconds between hop attempts for each perched bird; Hop builds up Perched/HopEvery
        /// attempts per second.
        /// </summary>
        public float HopEvery = 90f;
        /// <summary>
        /// Indices into perchFound of perches no bird holds. Hop swaps entries with held, so every
        /// found perch is in exactly one of the two lists.
        /// </summary>
        readonly List<int> spare = new List<int>();

        /// <summary>
        /// Nodes per side of both height grids.
        /// </summary>
        const int GridN = 24;
        /// <summary>
        /// Grid frames as (origin x, origin y, node spacing, nodes per side). fine stays zero until
        /// Patch lays it, and GroundHeight and SampleNode test its w to see whether it exists.
        /// </summary>
        Vector4 coarse, fine;
        /// <summary>
        /// Next node the per-frame ground refresh in Advance will resample.
        /// </summary>
        int cursor;
        /// <summary>
        /// Coarse heights in the first GridN² entries and fine heights in the second half, uploaded
        /// whole to groundBuf every frame.
        /// </summary>
        readonly float[] heights = new float[GridN * GridN * 2];
        /// <summary>
        /// Whether the ground callback found landable ground at each coarse node; PickLanding
        /// rejects any candidate that touches a false node.
        /// </summary>
        readonly bool[] dry = new bool[GridN * GridN];
        public int GroundSamplesPerFrame = 24;
        /// <summary>
        /// Fixed at MaxThreats entries so each upload fills the whole pred buffer; entries past the
        /// current threat count keep old values, and the kernel gets _PredCount to ignore them.
        /// </summary>
        readonly Vector4[] predScratch = new Vector4[MaxThreats];
        /// <summary>
        /// The caller's threat array from the last Advance: xy position and w radius, as the
        /// distance tests in PickLanding, Filter and Advance read them.
        /// </summary>
        Vector4[] threats = new Vector4[0];
        /// <summary>
        /// Indirect draw arguments, five uints per slot: one slot per detail level plus the shadow
        /// slot at index MaxLevels.
        /// </summary>
        readonly uint[] argsData = new uint[5 * (MaxLevels + 1)];
        readonly float[] levelMinData = new float[MaxLevels];
        /// <summary>
        /// One property block per baked model level, each pointing at its own count-sized region of
        /// vis; there are three, which caps the number of model levels Draw uses.
        /// </summary>
        readonly MaterialPropertyBlock[] propsModel = { new MaterialPropertyBlock(), new MaterialPropertyBlock(), new MaterialPropertyBlock() };
        readonly MaterialPropertyBlock propsFar = new MaterialPropertyBlock(), propsShadow = new MaterialPropertyBlock();
        /// <summary>
        /// Frustum planes filled by Draw, then packed as (normal, distance) vectors for the cull
        /// kernel.
        /// </summary>
        readonly Plane[] planes = new Plane[6];
        readonly Vector4[] planeVecs = new Vector4[6];

        /// <summary>
        /// Pixel-size thresholds for the model levels, nearest first; Draw converts them to angles
        /// with the camera's radians per pixel.
        /// </summary>
        public float[] ModelPixels = { 6f };
        public float MinPixels = 1f;
        /// <summary>
        /// Seconds of simulated time between summary requests; it also scales the drift prediction
        /// and the canopy timer.
        /// </summary>
        public float SummaryEvery = 0.5f;
        /// <summary>
        /// Most threats passed to the kernel.
        /// </summary>
        internal const int MaxThreats = 16;

        readonly GroundFn ground;
        /// <summary>
        /// Optional perch source; with none, PickPerches finds nothing and landing falls back to
        /// open ground.
        /// </summary>
        readonly PerchFn perches;
        /// <summary>
        /// Seeded from the constructor's seed, so start-up placement, landing choices and hops
        /// repeat for the same seed and the same sequence of calls.
        /// </summary>
        readonly System.Random rng;
        int threatCount;
        /// <summary>
        /// Simulated seconds since creation, which drives the wandering goal; and unspent frame
        /// time under one step, passed to the cull kernel and the material as _Ahead.
        /// </summary>
        float time, ahead;

        readonly ComputeShader cs;
        readonly int kStep, kCull, kClear, kBin, kScan, kScanTops, kScanAdd, kFill, kSummary,
                     kShadeClear, kShadeSplat, kShadeBlurX, kShadeBlurY;
        /// <summary>
        /// Spatial binning buffers. cells counters are cleared, filled by Bin, prefix-summed by
        /// Scan in 1024-cell blocks with one total per block, and then used by Fill to list bird
        /// indices in cell order.
        /// </summary>
        readonly ComputeBuffer cellCount, cellStart, cellFill, sorted, cellOf, blockSum;
        /// <summary>
        /// A power of two of at least 1024 and at least twice Count, so it divides evenly into
        /// 1024-cell scan blocks and 64-thread clear groups.
        /// </summary>
        readonly int cells;
        /// <summary>
        /// Read and write halves of the position and velocity double buffer; Step swaps them after
        /// each dispatch, so pos and vel always hold the newest state.
        /// </summary>
        ComputeBuffer pos, vel, posNext, velNext;
        readonly ComputeBuffer anim, state, roll, groundBuf, pred, alarm;
        /// <summary>
        /// Step counter, incremented before each step and sent as _StepN.
        /// </summary>
        uint stepN;
        /// <summary>
        /// Set when a scare sends the flock up; Step then sends _Lead as 0 rather than 0.06.
        /// </summary>
        bool flushed;

        public readonly Material Material;
        /// <summary>
        /// The seven-vertex arrow from FarMesh, used as the last detail level.
        /// </summary>
        readonly Mesh far;
        Mesh model;
        /// <summary>
        /// vis holds five count-sized index regions (up to three model levels, the arrow after
        /// them, and the shadow at 4·Count); args and levelMin feed the cull kernel and the
        /// indirect draws.
        /// </summary>
        readonly ComputeBuffer vis, args, levelMin;
        const int MaxLevels = 4;
        /// <summary>
        /// Number of levels Draw set up in its latest call, arrow included; DrawnNow reads this
        /// many slots.
        /// </summary>
        int levels;

        /// <summary>
        /// Summary timing. sinceSummary counts simulated time, and requestedAt is real time, so a
        /// readback that never returns stops blocking new requests after 2 seconds.
        /// </summary>
        float sinceSummary, requestedAt;
        bool summaryPending, partialOk;
        /// <summary>
        /// Birds whose positions and velocities are read back each summary; flocks larger than this
        /// also switch the step kernel to nearest-neighbour mode.
        /// </summary>
        const int Tracked = 512;
        Vector4[] posCache, velCache;
        /// <summary>
        /// Histogram bins for distance from the centre.
        /// </summary>
        const int Bins = 64;
        /// <summary>
        /// partial holds two entries per 256-bird group: summed offsets with a bird count in w,
        /// then the grounded count in x. hist holds the distance histogram.
        /// </summary>
        readonly ComputeBuffer partial, hist;
        readonly Vector4[] partialData;
        /// <summary>
        /// histZero stays all zero and is uploaded to clear hist before each reduction.
        /// </summary>
        readonly uint[] histData = new uint[Bins], histZero = new uint[Bins];
        /// <summary>
        /// Width of one histogram bin in world units. Fold resizes it so the 90th-percentile
        /// distance falls near bin 40 of 64.
        /// </summary>
        float binW;
        /// <summary>
        /// Centre velocity per second from the last two summaries, clamped to twice MaxSpeed, used
        /// to predict where the centre will be when the next reduction runs.
        /// </summary>
        Vector3 drift;

        /// <summary>Ground height at a ground-plane position; false where there is nowhere to land.</summary>
        public delegate bool GroundFn(float x, float y, out float z);

        /// <summary>
        /// Writes perch positions found within a radius of a centre into the given array, which
        /// holds 2·Count entries, and returns how many it wrote.
        /// </summary>
        public delegate int PerchFn(Vector2 centre, float radius, Vector3[] into);

        /// <summary>
        /// Flying, heading for LandAt, or settled; the step kernel only sees 0 for Flying and 1 for
        /// the other two.
        /// </summary>
        public enum Mode { Flying, Landing, Landed }

        /// <summary>
        /// Builds everything at once. It binds kernel buffers, then samples the coarse grid, since
        /// the landing choice and bird heights depend on it. A 60% roll then decides whether the
        /// flock starts landed, unless airborne is set; that needs PickLanding to succeed, with
        /// Centre still at the origin and no threats known. Fine nodes are sampled only when a
        /// landing patch exists.
        /// </summary>
        public BirdFlock(ComputeShader compute, Shader shader, int count, float body, int seed,
                         GroundFn groundAt, PerchFn perchesAt = null, bool airborne = false)
        {
            // The limit is checked before any buffer is allocated, so a rejected count leaves
            // nothing to release.
            if (count > Logic.Migration.MaxBirds) throw new ArgumentException("BirdFlock: at most 65536 birds");
            Count = count; Body = body; ground = groundAt;
            Sight = Mathf.Max(8f, body * 25f);
            Spacing = body * 3f;
            perches = perchesAt;
            perchFound = new Vector3[2 * count];
            held = new int[count];
            perchData = new Vector4[count];
            // One Vector4 per bird: perch xyz and w = 1 when the bird has one; uploaded zeroed so
            // no bird has a perch until PickPerches fills it.
            perchBuf = new ComputeBuffer(count, 16);
            perchBuf.SetData(perchData);
            rng = new System.Random(seed);

            // A copy of the compute shader, so each flock's buffer bindings and uniforms stay
            // apart from other flocks sharing the asset.
            cs = UnityEngine.Object.Instantiate(compute);
            kStep = cs.FindKernel("Step");
            kCull = cs.FindKernel("Cull");
            kClear = cs.FindKernel("Clear");
            kBin = cs.FindKernel("Bin");
            kScan = cs.FindKernel("Scan");
            kScanTops = cs.FindKernel("ScanTops");
            kScanAdd = cs.FindKernel("ScanAdd");
            kFill = cs.FindKernel("Fill");
            kSummary = cs.FindKernel("Summary");
            kShadeClear = cs.FindKernel("ShadeClear");
            kShadeSplat = cs.FindKernel("ShadeSplat");
            kShadeBlurX = cs.FindKernel("ShadeBlurX");
            kShadeBlurY = cs.FindKernel("ShadeBlurY");
            // Two entries per group of 256 birds, rounded up: 1000 birds give 4 groups and 8
            // entries.
            partial = new ComputeBuffer(2 * ((count + 255) / 256), 16);
            partialData = new Vector4[partial.count];
            hist = new ComputeBuffer(Bins, 4);
            cs.SetBuffer(kSummary, "_Partial", partial);
            cs.SetBuffer(kSummary, "_Hist", hist);
            // A first guess from the flock's size; each summary refines it.
            binW = Mathf.Max(0.25f, body * 3f * Mathf.Sqrt(count) / 40f);
            // For example, 1000 birds give NextPowerOfTwo(2000) = 2048 cells and two scan blocks;
            // 300 birds stay at the floor of 1024 cells and one block.
            cells = Mathf.Max(1024, Mathf.NextPowerOfTwo(2 * count));
            cellCount = new ComputeBuffer(cells, 4);
            cellStart = new ComputeBuffer(cells, 4);
            cellFill = new ComputeBuffer(cells, 4);
            sorted = new ComputeBuffer(count, 4);
            cellOf = new ComputeBuffer(count, 4);
            blockSum = new ComputeBuffer(cells / 1024, 4);
            foreach (int k in new[] { kClear, kBin, kScan, kScanTops, kScanAdd, kFill })
            {
                cs.SetBuffer(k, "_CellCount", cellCount); cs.SetBuffer(k, "_CellStart", cellStart);
                cs.SetBuffer(k, "_CellFill", cellFill); cs.SetBuffer(k, "_Sorted", sorted);
                cs.SetBuffer(k, "_CellOf", cellOf); cs.SetBuffer(k, "_BlockSum", blockSum);
            }

            pos = new ComputeBuffer(count, 16);
            vel = new ComputeBuffer(count, 16);
            posNext = new ComputeBuffer(count, 16);
            velNext = new ComputeBuffer(count, 16);
            anim = new ComputeBuffer(count, 16);
            state = new ComputeBuffer(count, 16);
            roll = new ComputeBuffer(count, 4);
            groundBuf = new ComputeBuffer(2 * GridN * GridN, 4);
            pred = new ComputeBuffer(MaxThreats, 16);
            // Five count-sized regions of visible bird indices, matching the _VisBase offsets set
            // below for each level and the shadow.
            vis = new ComputeBuffer((MaxLevels + 1) * count, 4);
            args = new ComputeBuffer(5 * (MaxLevels + 1), 4, ComputeBufferType.IndirectArguments);
            levelMin = new ComputeBuffer(MaxLevels, 4);
            // A 128×128 grid of counters bound to the step kernel as _Alarm; it is zeroed once
            // here and the kernel works with the cell size set in Step.
            alarm = new ComputeBuffer(128 * 128, 4);
            alarm.SetData(new uint[128 * 128]);
            cs.SetBuffer(kStep, "_Alarm", alarm);
            cs.SetBuffer(kStep, "_CountR", cellCount); cs.SetBuffer(kStep, "_StartR", cellStart);
            cs.SetBuffer(kStep, "_SortedR", sorted); cs.SetBuffer(kStep, "_Anim", anim);
            cs.SetBuffer(kStep, "_State", state); cs.SetBuffer(kStep, "_Roll", roll);
            cs.SetBuffer(kStep, "_Ground", groundBuf);
            cs.SetBuffer(kStep, "_Pred", pred);
            cs.SetBuffer(kStep, "_Perch", perchBuf);
            cs.SetBuffer(kCull, "_Vis", vis); cs.SetBuffer(kCull, "_Args", args);
            cs.SetBuffer(kCull, "_LevelMin", levelMin); cs.SetBuffer(kShadeSplat, "_Ground", groundBuf);
            cs.SetBuffer(kCull, "_Ground", groundBuf);

            Material = new Material(shader);
            far = FarMesh();
            // The arrow's _VisBase depends on how many model levels exist, so Draw sets it each
            // call rather than here.
            propsFar.SetBuffer("_Visible", vis); propsFar.SetFloat("_Model", 0f);
            for (int k = 0; k < propsModel.Length; k++)
            {
                propsModel[k].SetBuffer("_Visible", vis); propsModel[k].SetFloat("_Model", 1f);
                propsModel[k].SetFloat("_VisBase", k * count);
            }
            propsShadow.SetBuffer("_Visible", vis); propsShadow.SetFloat("_Model", 1f);
            propsShadow.SetFloat("_VisBase", MaxLevels * count);

            // Centres the coarse grid on the origin with a 30% margin past HomeRadius: for 150,
            // the origin is −195 and the spacing 390/23 ≈ 16.96, covering ±195.
            coarse = new Vector4(-HomeRadius * 1.3f, -HomeRadius * 1.3f, 2.6f * HomeRadius / (GridN - 1), GridN);
            for (int k = 0; k < GridN * GridN; k++) SampleNode(k);
            // PickLanding tries perches first and falls back to open ground; it sets LandRadius
            // and, on success, LandAt and the fine grid.
            bool land = !airborne && rng.NextDouble() < 0.6 && PickLanding();
            if (land) for (int k = GridN * GridN; k < heights.Length; k++) SampleNode(k);

            // Birds start in a cube of half-width r = 3·Body·∛Count around the origin, each lifted
            // FlyHeight above the ground under it, all heading the same random way at Cruise.
            float r = body * 3f * Mathf.Pow(count, 1f / 3f), heading = (float)(rng.NextDouble() * 2 * Math.PI);
            var p = new Vector4[count]; var v = new Vector4[count];
            var st = new Vector4[count]; var an = new Vector4[count];
            for (int k = 0; k < count; k++)
            {
                var o = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f,
                                    (float)rng.NextDouble() - 0.5f) * 2 * r;
                o.z += GroundHeight(o.x, o.y) + FlyHeight;
                float ph = (float)rng.NextDouble();
                // w = 1 marks a bird in the air; landed birds below get w = 2.
                p[k] = new Vector4(o.x, o.y, o.z, 1);
                v[k] = new Vector4(Mathf.Cos(heading) * Cruise, Mathf.Sin(heading) * Cruise, 0, (float)rng.NextDouble());
                st[k] = new Vector4((float)rng.NextDouble(), 0, 1, ph);
                an[k] = new Vector4(0, 0, 0, 1);
                if (land)
                {
                    // Already landed: on their perch, or spread over the landing patch.
                    float a = k * 2.3999631f, rr = LandRadius * Mathf.Sqrt((k + 0.5f) / count);
                    Vector2 p0 = LandAt + rr * new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    p[k] = perchData[k].w > 0.5f
                        ? new Vector4(perchData[k].x, perchData[k].y, perchData[k].z, 2)
                        : new Vector4(p0.x, p0.y, GroundHeight(p0.x, p0.y), 2);
                    float h = (float)(rng.NextDouble() * 2 * Math.PI);
                    // A tiny velocity with a random heading gives a grounded bird a facing without
                    // moving it.
                    v[k] = new Vector4(Mathf.Cos(h) * 0.0001f, Mathf.Sin(h) * 0.0001f, 0, (float)rng.NextDouble());
                    st[k] = new Vector4((float)rng.NextDouble() * 3, -1, 0, ph);
                    an[k] = new Vector4(2, 2, 0, 1);
                }
            }
            // Both halves of each double buffer get the same start, so the first step reads and
            // writes consistent data whichever half it uses.
            pos.SetData(p); posNext.SetData(p); vel.SetData(v);
            velNext.SetData(v); state.SetData(st); anim.SetData(an);
            roll.SetData(new float[count]);
            Now = land ? Mode.Landed : Mode.Flying;
            // A landed flock stays 20–80 seconds; an airborne one flies 20–50 seconds before
            // trying to land.
            ModeLeft = land ? 20 + 60 * (float)rng.NextDouble() : 20 + 30 * (float)rng.NextDouble();
            if (land)
            {
                // Without a summary yet, the centre is set to the landing place so the first
                // reduction is taken around the right point.
                Centre = new Vector3(LandAt.x, LandAt.y, GroundHeight(LandAt.x, LandAt.y));
                Alive = Grounded = count;
            }
        }

        /// <summary>Move the coarse grid over new ground and resample it.</summary>
        public void Regrid(float radius, Vector2 centre = new Vector2())
        {
            // Only the coarse nodes are resampled, refreshing dry as well; an existing fine patch
            // and LandAt are left as they were.
            coarse = new Vector4(centre.x - radius * 1.3f, centre.y - radius * 1.3f,
                                 2.6f * radius / (GridN - 1), GridN);
            for (int k = 0; k < GridN * GridN; k++) SampleNode(k);
        }


        /// <summary>Use the model, and any baked level of detail between it and the
        /// seven-vertex arrow, nearest first (closer than <c>ModelPixels[0]</c>, the
        /// model; then a level per entry until the last, which takes over before
        /// <c>MinPixels</c>). One texture must animate every mesh: they share the vertex index.</summary>
        public void UseModel(Mesh mesh, Texture2D vat, Texture colour)
        {
            // The VAT has one column per mesh vertex and 2·Frames rows; every submesh used as a
            // level indexes the same columns.
            if (vat.height != 2 * Frames || mesh.vertexCount != vat.width)
                throw new ArgumentException($"BirdFlock.UseModel: the vertex animation texture must be {mesh.vertexCount} x {2 * Frames}, not {vat.width} x {vat.height}");
            model = mesh;
            Material.SetTexture("_VAT", vat);
            if (colour != null) Material.SetTexture("_MainTex", colour);
        }

        /// <summary>Upward-facing points on a mesh, on a grid of the given spacing, to use as perches.</summary>
        public static Vector3[] BakePerches(Mesh mesh, float spacing)
        {
            var go = new GameObject("KerbinFauna perch bake");
            var collider = go.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
            // Makes the new collider visible to raycasts at once instead of after the next physics
            // update.
            Physics.SyncTransforms();
            var found = new List<Vector3>();
            Bounds b = mesh.bounds;
            // The grid runs over the mesh's own x and z with y as up, and all work is in mesh
            // space; the caller must move the results into place.
            for (float x = b.min.x; x <= b.max.x; x += spacing)
                for (float z = b.min.z; z <= b.max.z; z += spacing)
                {
                    RaycastHit hit;
                    // Each ray starts 1 unit above the top of the bounds and reaches 1 unit past
                    // the bottom. Only faces whose normal has y above 0.7 count as upward, so
                    // steep sides and undersides are skipped.
                    if (collider.Raycast(new Ray(new Vector3(x, b.max.y + 1f, z), Vector3.down), out hit, b.size.y + 2f)
                        && hit.normal.y > 0.7f) found.Add(hit.point);
                }
            UnityEngine.Object.DestroyImmediate(go);
            return found.ToArray();
        }

        /// <summary>Deals perches from several trees into <paramref name="into"/>, a few per
        /// tree in turn, each at least <paramref name="step"/> from the others on its tree.</summary>
        public static int SpreadPerches(List<Vector3[]> trees, float step, Vector3[] into, System.Random rng)
        {
            if (trees.Count == 0) return 0;
            // The per-tree quota is the target divided evenly, rounded up, with a floor of 2: ten
            // slots over three trees gives 4 each.
            int perTree = Math.Max(2, (into.Length + trees.Count - 1) / trees.Count);
            var picks = new List<List<Vector3>>();
            foreach (var tree in trees)
            {
                var chosen = new List<Vector3>();
                // Picks start at a random point on each tree; an empty tree adds no picks, and the
                // loop does not run for it.
                int start = tree.Length != 0 ? rng.Next(tree.Length) : 0;
                for (int k = 0; k < tree.Length && chosen.Count < perTree; k++)
                {
                    // Stepping by 7919 modulo the tree's length scatters successive picks over the
                    // array rather than taking neighbouring points; the long arithmetic keeps the
                    // product from overflowing.
                    Vector3 p = tree[(int)((start + k * 7919L) % tree.Length)];
                    bool apart = true;
                    foreach (var q in chosen) if ((q - p).magnitude < step) { apart = false; break; }
                    if (apart) chosen.Add(p);
                }
                picks.Add(chosen);
            }
            int n = 0;
            // Deals round-robin: every tree's first pick, then every second pick, and so on, so a
            // short array still draws from every tree. It stops when the array is full.
            for (int k = 0; k < perTree && n < into.Length; k++)
                foreach (var chosen in picks)
                    if (k < chosen.Count && n < into.Length) into[n++] = chosen[k];
            return n;
        }

        // ---- Ground: a coarse grid over the home area, a fine one over the landing patch ----
        public float GroundHeight(float x, float y)
        {
            // Fine-grid coordinates of the point, used only to test whether it lies inside the
            // landing patch.
            var f = new Vector2((x - fine.x) / fine.z, (y - fine.y) / fine.z);
            // The fine grid wins inside its square once Patch has laid it (w above 1); everywhere
            // else, including outside both grids, the coarse grid answers.
            if (fine.w > 1f && f.x >= 0 && f.y >= 0 && f.x <= fine.w - 1 && f.y <= fine.w - 1)
                return Grid(x, y, fine, GridN * GridN);
            return Grid(x, y, coarse, 0);
        }

        /// <summary>
        /// Bilinear height from one grid. Coordinates are clamped to just under the last node, so
        /// ix+1 and iy+1 stay in range and points outside the grid take the edge height.
        /// </summary>
        float Grid(float x, float y, Vector4 g, int offset)
        {
            float gx = Mathf.Clamp((x - g.x) / g.z, 0, g.w - 1.001f), gy = Mathf.Clamp((y - g.y) / g.z, 0, g.w - 1.001f);
            int ix = (int)gx, iy = (int)gy, i = offset + iy * GridN + ix;
            float fx = gx - ix, fy = gy - iy;
            return Mathf.Lerp(Mathf.Lerp(heights[i], heights[i + 1], fx),
                              Mathf.Lerp(heights[i + GridN], heights[i + GridN + 1], fx), fy);
        }

        /// <summary>
        /// Node indices below GridN² are coarse, the rest fine; n is the node within its grid, with
        /// x = n mod GridN and y = n / GridN.
        /// </summary>
        void SampleNode(int k)
        {
            bool isFine = k >= GridN * GridN;
            Vector4 g = isFine ? fine : coarse;
            // Before any patch exists, fine nodes are skipped rather than sampled at a
            // zero-spacing grid.
            if (isFine && g.w < 1f) return;
            int n = k % (GridN * GridN);
            float z;
            bool found = ground(g.x + n % GridN * g.z, g.y + n / GridN * g.z, out z);
            // The height is stored even where the callback reports no ground; only dry records
            // that the node can't be landed on.
            heights[k] = z;
            // dry is kept for the coarse grid only, because PickLanding judges patches against
            // coarse nodes.
            if (!isFine) dry[n] = found;
        }

        /// <summary>Chooses where to land: perches if there are enough, otherwise a dry,
        /// level patch clear of threats, near the flock first and anywhere at home after.</summary>
        bool PickLanding()
        {
            // The landing radius grows with √Count: for Body 0.5 and 100 birds,
            // 0.5·2.5·√(100/π)·1.3 ≈ 9.2.
            float r = LandRadius = Body * 2.5f * Mathf.Sqrt(Count / Mathf.PI) * 1.3f;
            if (PickPerches(r)) return true;
            for (int tries = 0; tries < 40; tries++)
            {
                // The first 20 tries land within 80 units of the flock's centre; the last 20 land
                // anywhere within HomeRadius of the origin. Candidates beyond HomeRadius are
                // skipped.
                Vector2 from = tries < 20 ? new Vector2(Centre.x, Centre.y) : Vector2.zero;
                float a = (float)(rng.NextDouble() * 2 * Math.PI);
                float d = (float)rng.NextDouble() * (tries < 20 ? 80f : HomeRadius);
                Vector2 at = from + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
                if (at.magnitude > HomeRadius) continue;
                bool ok = true;
                float lo = float.MaxValue, hi = float.MinValue;
                for (int k = 0; k < GridN * GridN && ok; k++)
                {
                    // Only coarse nodes within one grid spacing of the patch's rim count, and all
                    // of them must be dry.
                    if ((new Vector2(coarse.x + k % GridN * coarse.z, coarse.y + k / GridN * coarse.z) - at).magnitude > r + coarse.z) continue;
                    ok = dry[k]; lo = Mathf.Min(lo, heights[k]); hi = Mathf.Max(hi, heights[k]);
                }
                for (int k = 0; k < 8 && ok; k++)
                {
                    // Eight samples on the rim, about 45° apart, catch water or drops between
                    // coarse nodes. Their heights widen the range too, and the patch is refused if
                    // that range exceeds max(r, 2).
                    Vector2 o = at + new Vector2(Mathf.Cos(k * 0.785f), Mathf.Sin(k * 0.785f)) * r;
                    float z;
                    ok = ground(o.x, o.y, out z);
                    lo = Mathf.Min(lo, z); hi = Mathf.Max(hi, z);
                }
                if (!ok || hi - lo > Mathf.Max(r, 2f)) continue;
                for (int k = 0; k < threatCount && ok; k++)
                    ok = new Vector2(threats[k].x - at.x, threats[k].y - at.y).magnitude > threats[k].w + r + 15f;
                if (ok) { Patch(at); return true; }
            }
            return false;
        }

        /// <summary>Lays the fine grid over the landing place, seeded from the coarse one.</summary>
        void Patch(Vector2 at)
        {
            LandAt = at;
            // The fine grid's square reaches 4 units past the landing radius on every side.
            float half = LandRadius + 4f;
            fine = new Vector4(at.x - half, at.y - half, 2f * half / (GridN - 1), GridN);
            for (int k = 0; k < GridN * GridN; k++)
                heights[GridN * GridN + k] = Grid(fine.x + k % GridN * fine.z, fine.y + k / GridN * fine.z, coarse, 0);
            // Points the refresh cursor at the first fine node, so the new patch gets true samples
            // ahead of the coarse grid.
            cursor = GridN * GridN;
        }

        /// <summary>
        /// Asks for perches at widening radii, stopping once there are at least min(Count, 3) and a
        /// quarter of the flock. With fewer than min(Count, 3) it assigns none and returns false,
        /// leaving every perch slot zeroed. Otherwise birds 0 to n−1 take perches in order, and
        /// extra perches become spares.
        /// </summary>
        bool PickPerches(float r)
        {
            int n = 0;
            if (perches != null)
                foreach (float radius in new[] { 80f, 200f, 500f })
                {
                    n = Filter(perches(new Vector2(Centre.x, Centre.y), radius, perchFound));
                    if (n >= Mathf.Min(Count, 3) && n >= Count / 4) break;
                }
            if (n < Mathf.Min(Count, 3)) n = 0;
            spare.Clear();
            // Perches past the first Count become spares for hopping; perchFound holds up to
            // 2·Count, so there can be up to Count spares.
            for (int k = Count; k < n; k++) spare.Add(k);
            n = Mathf.Min(n, Count);
            Perched = n;
            for (int k = 0; k < n; k++) held[k] = k;
            Vector2 mid = Vector2.zero;
            for (int k = 0; k < Count; k++)
            {
                perchData[k] = k < n ? new Vector4(perchFound[k].x, perchFound[k].y, perchFound[k].z, 1) : Vector4.zero;
                if (k < n) mid += new Vector2(perchFound[k].x, perchFound[k].y) / n;
            }
            perchBuf.SetData(perchData);
            if (n == 0) return false;
            float reach = 0;
            for (int k = 0; k < n; k++)
                reach = Mathf.Max(reach, (new Vector2(perchFound[k].x, perchFound[k].y) - mid).magnitude);
            // The landing radius covers the farthest perch from their mean, and is never less than
            // the open-ground radius.
            LandRadius = Mathf.Max(r, reach);
            Patch(mid);
            return true;
        }

        /// <summary>Drops found perches too close to a threat; returns how many are left.</summary>
        int Filter(int found)
        {
            // Compacts perchFound in place; kept never passes k, so no perch is overwritten before
            // it is read.
            int kept = 0;
            for (int k = 0; k < found; k++)
            {
                bool safe = true;
                for (int t = 0; t < threatCount && safe; t++)
                    safe = new Vector2(threats[t].x - perchFound[k].x, threats[t].y - perchFound[k].y).magnitude > threats[t].w + 15f;
                if (safe) perchFound[kept++] = perchFound[k];
            }
            return kept;
        }

        // ---- Birds that land ----
        readonly Vector3[] perchFound;
        /// <summary>
        /// held[i] is the perchFound index bird i now sits on; Hop swaps it with a spare when the
        /// bird moves.
        /// </summary>
        readonly int[] held;
        public int Perched { get; private set; }
        public int Hops { get; private set; }
        /// <summary>Bird <paramref name="i"/>'s perch: position in xyz, w 1 when it has one.</summary>
        public Vector4 PerchOf(int i) { return perchData[i]; } readonly Vector4[] perchData;
        readonly ComputeBuffer perchBuf;
        /// <summary>
        /// Fractional hop attempts carried between frames.
        /// </summary>
        float hopsDue;

        /// <summary>Sends a landing or landed flock back into the air.</summary>
        public void ScareUp() { if (Now != Mode.Flying) { flushed = true; Now = Mode.Flying; ModeLeft = 25 + 35 * (float)rng.NextDouble(); } }

        /// <summary>
        /// Order matters: the mode changes first, using Alive and Grounded from the last summary;
        /// then hops, ground samples and threats are uploaded before the steps that read them.
        /// Threats beyond MaxThreats are ignored, and the array is kept for PickLanding and Filter.
        /// </summary>
        public void Advance(float frameDt, Vector4[] threats, int threatCount)
        {
            ModeLeft -= frameDt;
            threatCount = Mathf.Min(threatCount, MaxThreats);
            this.threats = threats; this.threatCount = threatCount;

            // A landed flock mostly back in the air, or a landing place under threat, sends it off.
            bool shy = Now == Mode.Landed && Alive > 0 && Alive - Grounded > 0.5f * Alive;
            // While landing, a threat whose radius plus the landing radius plus 10 covers LandAt
            // also scares the flock.
            for (int k = 0; k < threatCount && Now == Mode.Landing; k++)
                if (new Vector2(threats[k].x - LandAt.x, threats[k].y - LandAt.y).magnitude
                    < threats[k].w + LandRadius + 10) shy = true;
            // A flock still mostly aloft half a minute into landing has nowhere to sit here.
            bool stuck = Now == Mode.Landing && ModeLeft <= -30f;
            // A stuck flock with at least half down does not take off here; the branch below
            // settles it as landed instead.
            if (shy || (Now == Mode.Landed && ModeLeft <= 0f)
                    || (stuck && Grounded < 0.5f * Alive))
            {
                if (Application.isPlaying)
                    Debug.Log($"[KerbinFauna] flock of {Count}: {Now} -> Flying ({(shy ? "scared" : Now == Mode.Landed ? "time to go" : "no room to land")}, {Grounded} of {Alive} down)");
                // flushed is set only by a scare, so a timed take-off keeps the 0.06 lead.
                flushed = shy; Now = Mode.Flying; ModeLeft = 25 + 35 * (float)rng.NextDouble();
            }
            else if (Now == Mode.Flying && ModeLeft <= 0f)
            {
                // ModeLeft is zeroed so the landing overtime counts from here; when no landing
                // place is found, the flock tries again in 10 seconds.
                if (PickLanding()) { Now = Mode.Landing; ModeLeft = 0; }
                else ModeLeft = 10;
            }
            else if (Now == Mode.Landing && Alive > 0 && (Grounded >= 0.9f * Alive || stuck))
            { Now = Mode.Landed; ModeLeft = 30 + 60 * (float)rng.NextDouble(); }

            Hop(frameDt);

            // A few ground samples refreshed each frame.
            int nodes = fine.w > 1f ? GridN * GridN * 2 : GridN * GridN;
            for (int k = 0; k < GroundSamplesPerFrame; k++)
            { SampleNode(cursor % nodes); cursor = (cursor + 1) % nodes; }
            groundBuf.SetData(heights);
            for (int k = 0; k < threatCount; k++) predScratch[k] = threats[k];
            pred.SetData(predScratch);

            // Fixed-rate steps, at most three per frame; a backlog beyond that is dropped.
            float dt = 1f / SimHz;
            ahead += frameDt;
            // For example, at 30 Hz a 0.1 s frame runs three steps. A 0.2 s frame also runs three,
            // then its leftover 0.1 s is dropped rather than carried into later frames.
            for (int k = 0; k < 3 && ahead >= dt; k++) { Step(dt, threatCount); ahead -= dt; }
            if (ahead >= dt) ahead = 0f;
        }

        /// <summary>Perched birds now and then move to a spare perch nearby.</summary>
        void Hop(float dt)
        {
            // Hopping only runs while settled, with perched birds and at least one spare.
            if (Now != Mode.Landed || Perched == 0 || spare.Count == 0) return;
            // With 20 perched birds and HopEvery 90, hopsDue grows by about 0.22 per second, so
            // there is one attempt roughly every 4.5 seconds.
            hopsDue += dt * Perched / HopEvery;
            while (hopsDue >= 1)
            {
                int i = rng.Next(Perched), s = rng.Next(spare.Count);
                Vector3 t = perchFound[spare[s]];
                float d = (t - (Vector3)perchData[i]).magnitude;
                // Attempts to a spare nearer than 3 or farther than 40 units are spent without
                // moving anyone.
                if (d >= 3 && d <= 40)
                {
                    int h = held[i]; held[i] = spare[s]; spare[s] = h;   // the old one goes back for others
                    perchData[i] = new Vector4(t.x, t.y, t.z, 1);
                    // Uploads just bird i's entry, not the whole perch array.
                    perchBuf.SetData(perchData, i, i, 1);
                    Hops++;
                }
                hopsDue--;
            }
        }

        /// <summary>
        /// Sets every uniform, maybe starts a summary, then bins the birds and runs the solver. The
        /// summary reduction is dispatched before the step, so it sees positions from the previous
        /// step.
        /// </summary>
        void Step(float dt, int threats)
        {
            time += dt;
            cs.SetInt("_Count", Count); cs.SetInt("_PredCount", threats);
            cs.SetFloat("_Dt", dt); cs.SetFloat("_Time", time); cs.SetFloat("_Body", Body);
            cs.SetFloat("_Cruise", Cruise);
            cs.SetFloat("_MinSpeed", MinSpeed); cs.SetFloat("_MaxSpeed", MaxSpeed);
            cs.SetFloat("_Accel", Accel); cs.SetFloat("_Climb", Climb);
            cs.SetFloat("_FlyHeight", FlyHeight);
            cs.SetFloat("_Canopy", Canopy);
            cs.SetFloat("_Depth", float.IsNaN(Depth) ? 0.5f * FlyHeight : Depth);
            // When Travel is set, the home radius is made huge, so the home area stops holding the
            // flock in.
            cs.SetFloat("_HomeRadius", Travel != Vector2.zero ? 1e9f : HomeRadius);
            cs.SetFloat("_Wingbeat", Wingbeat);
            // Large flocks look only as far as their nearest neighbours.
            float sight = Count > Tracked ? Mathf.Min(Sight, 1.5f * Spacing) : Sight;
            cs.SetFloat("_Sight", sight);
            cs.SetFloat("_Spacing", Spacing);
            // _Reach is at least the rough radius of a disc of Count birds at Spacing apart: 100
            // birds at 1.5 give 1.5·√(100/π) ≈ 8.5.
            cs.SetFloat("_Reach", Mathf.Max(sight, Spacing * Mathf.Sqrt(Count / Mathf.PI)));
            cs.SetFloat("_WalkSpeed", WalkSpeed);
            cs.SetFloat("_Sep", Sep); cs.SetFloat("_Align", Align); cs.SetFloat("_Coh", Coh);
            cs.SetInt("_StepN", (int)++stepN);
            cs.SetFloat("_AlarmCell", 5f);
            cs.SetFloat("_Lead", flushed ? 0f : 0.06f);
            cs.SetFloat("_Mode", Now == Mode.Flying ? 0f : 1f);
            cs.SetVector("_LandAt", new Vector4(LandAt.x, LandAt.y, LandRadius, 0));
            // Travelling flocks aim 1000 units ahead of their centre; otherwise the goal wanders
            // slowly around the home area, at up to 0.55·HomeRadius along each axis.
            Vector2 Goal = Travel != Vector2.zero ? new Vector2(Centre.x, Centre.y) + Travel.normalized * 1000f
                : new Vector2(Mathf.Cos(time * 0.031f) * HomeRadius * 0.55f,
                              Mathf.Sin(time * 0.047f) * HomeRadius * 0.55f);
            cs.SetVector("_Goal", Goal);
            cs.SetVector("_Flock", new Vector4(Centre.x, Centre.y, 0, 0));
            cs.SetVector("_Coarse", coarse); cs.SetVector("_Fine", fine);
            cs.SetVector("_ClipSecs", ClipSeconds);
            sinceSummary += dt;
            if (summaryPending && Time.realtimeSinceStartup - requestedAt > 2)
                summaryPending = false;   // a lost request does not block the next one
            if (sinceSummary >= SummaryEvery && !summaryPending)
            {
                sinceSummary = 0;
                summaryPending = true; requestedAt = Time.realtimeSinceStartup;
                Vector3 around = SummaryOnGpu();
                // Only a sample of the birds is read back.
                int sampled = Mathf.Min(Count, Tracked);
                // The caches are allocated once and reused, so Last and LastVel point at arrays
                // that later readbacks overwrite.
                if (posCache == null) { posCache = new Vector4[sampled]; velCache = new Vector4[sampled]; }
                AsyncGPUReadback.Request(vel, sampled * 16, 0, r =>
                { if (!r.hasError) r.GetData<Vector4>().CopyTo(velCache); });
                AsyncGPUReadback.Request(pos, sampled * 16, 0, r =>
                {
                    if (!r.hasError)
                    {
                        r.GetData<Vector4>().CopyTo(posCache);
                        // Last and LastVel are published only when the position readback succeeds;
                        // LastVel is whatever velCache holds at that moment.
                        Last = posCache;
                        LastVel = velCache;
                        LastTime = Time.time;
                    }
                });
                AsyncGPUReadback.Request(partial, r =>
                {
                    partialOk = !r.hasError;
                    if (partialOk) r.GetData<Vector4>().CopyTo(partialData);
                });
                AsyncGPUReadback.Request(hist, r =>
                {
                    // Clears the pending flag even on error; Fold runs only if the partial
                    // readback reported no error too.
                    summaryPending = false;
                    if (partialOk && !r.hasError) { r.GetData<uint>().CopyTo(histData); Fold(around); }
                });
            }
            cs.SetInt("_Cells", cells);
            // Flocks within the tracked size may consider every bird; larger ones are capped at 32
            // neighbours and use the _Topo mode.
            cs.SetInt("_MaxSeen", Count <= Tracked ? Count : 32);
            cs.SetInt("_Topo", Count > Tracked ? 1 : 0);
            // Clear runs one 64-thread group per 64 cells; Bin and Fill run one per 64 birds,
            // rounded up.
            cs.Dispatch(kClear, cells / 64, 1, 1);
            cs.SetBuffer(kBin, "_PosR", pos);
            cs.Dispatch(kBin, (Count + 63) / 64, 1, 1);
            // Three passes: within a block, across the blocks, within the blocks' totals.
            cs.Dispatch(kScan, cells / 1024, 1, 1);
            // With a single 1024-cell block there are no block totals to combine, so the extra
            // passes are skipped.
            if (cells > 1024) { cs.Dispatch(kScanTops, 1, 1, 1); cs.Dispatch(kScanAdd, cells / 1024, 1, 1); }
            cs.Dispatch(kFill, (Count + 63) / 64, 1, 1);

            // Binds each buffer every step because the swap below changes which buffer is current.
            cs.SetBuffer(kStep, "_PosR", pos); cs.SetBuffer(kStep, "_VelR", vel);
            cs.SetBuffer(kStep, "_PosNext", posNext); cs.SetBuffer(kStep, "_VelNext", velNext);
            cs.Dispatch(kStep, (Count + 63) / 64, 1, 1);
            (pos, posNext) = (posNext, pos);
            (vel, velNext) = (velNext, vel);
        }

        /// <summary>Most recent readback: a sample of the flock's positions and
        /// when the snapshot was taken.</summary>
        public Vector4[] Last { get; private set; }
        public Vector4[] LastVel { get; private set; }
        public float LastTime { get; private set; }
        /// <summary>The distance from the centre within which nine birds in ten fly, from the latest summary.</summary>
        public float Width { get; private set; }

        /// <summary>Starts a reduction of the flock's positions about its predicted centre.</summary>
        Vector3 SummaryOnGpu()
        {
            // The centre moves on while the reduction is in flight, so it is predicted from its drift.
            Vector3 around = Centre + drift * SummaryEvery;
            // The histogram is cleared from the CPU before each reduction, since the kernel adds
            // to its counts.
            hist.SetData(histZero);
            cs.SetInt("_Count", Count);
            cs.SetBuffer(kSummary, "_Pos", pos);
            cs.SetVector("_Flock3", around);
            cs.SetFloat("_BinW", binW);
            // One group per 256 birds, matching the two partial entries each writes.
            cs.Dispatch(kSummary, partialData.Length / 2, 1, 1);
            return around;
        }

        /// <summary>Folds one finished reduction into the flock, as its readback arrives.</summary>
        void Fold(Vector3 around)
        {
            double sx = 0, sy = 0, sz = 0, sw = 0, g = 0;
            for (int k = 0; k < partialData.Length; k += 2)
            {
                var b = partialData[k];
                sx += b.x; sy += b.y; sz += b.z; sw += b.w;
                g += partialData[k + 1].x;
            }
            // The counts are sums of the per-group w and grounded values; bird w values are set to
            // 1 and 2 above, and to 0 by Kill.
            Alive = (int)sw; Grounded = (int)g;
            var previous = Centre;
            // With no birds counted, Centre keeps its old value and drift becomes zero.
            if (sw > 0)
                Centre = around + new Vector3((float)(sx / sw), (float)(sy / sw), (float)(sz / sw));
            drift = Vector3.ClampMagnitude((Centre - previous) / SummaryEvery, 2 * MaxSpeed);
            // The 90th-percentile distance from the centre, interpolated within its bin.
            long total = 0, cum = 0; foreach (uint c in histData) total += c;
            float width = 0;
            for (int k = 0; k < Bins && total > 0; k++)
            {
                // The target rank is (9·total + 9)/10 in integer arithmetic: 100 birds give 90. If
                // 85 lie below bin 7 and bin 7 holds 10, width = binW·(7 + 5/10) = 7.5·binW.
                if (cum + histData[k] >= (total * 9 + 9) / 10)
                { width = binW * (k + ((total * 9 + 9) / 10 - cum) / (float)histData[k]); break; }
                cum += histData[k];
            }
            // Resizing to width/40 places the next 90th percentile near bin 40, leaving room to
            // grow before the 64 bins overflow. The 0.25 floor stops bins from shrinking to
            // nothing.
            if (total > 0) binW = Mathf.Max(width / 40f, 0.25f);
            Width = width;
            // Depth is width/1.4, but never less than half the flight height.
            Depth = Mathf.Max(2f * width / 2.8f, 0.5f * FlyHeight);
            if (CanopyAt != null)
            {
                sinceCanopy += SummaryEvery;
                // Centre converts to a Vector2 here, so the canopy query uses only x and y.
                if (sinceCanopy >= 5f) { sinceCanopy = 0; Canopy = CanopyAt(Centre, HomeRadius); }
            }
        }

        /// <summary>Runs a reduction and reads it back at once, blocking until it is done.</summary>
        public void SummariseNow()
        {
            // Uses the same reduction as the asynchronous path, but GetData stalls until the GPU
            // has finished.
            Vector3 around = SummaryOnGpu();
            partial.GetData(partialData);
            hist.GetData(histData);
            Fold(around);
        }

        /// <summary>Moves a bird far below the flock, out of the way; for scripted
        /// disturbances (a plane crashing among them).</summary>
        public void Kill(int i)
        {
            // w = 0 takes the bird out of the summary counts. Only the current position buffer is
            // written, and the next step reads that one.
            if (i < Count) pos.SetData(new[] { new Vector4(0, 0, -1e6f, 0) }, 0, i, 1);
        }

        /// <summary>
        /// Must run every frame the flock is visible. It rewrites the indirect arguments, runs the
        /// cull kernel to fill vis and the instance counts, then issues one indirect draw per
        /// level, plus the optional shadow-only draw. Any call with no camera does nothing.
        /// </summary>
        public void Draw(Matrix4x4 toWorld, Camera camera, float maxDistance, int layer)
        {
            if (camera == null) return;
            // Levels nearest first; the arrow last.
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            for (int k = 0; k < 6; k++)
                planeVecs[k] = new Vector4(planes[k].normal.x, planes[k].normal.y, planes[k].normal.z, planes[k].distance);
            // Radians per pixel: a 60° view on a 1080-pixel-high screen gives about 0.00097, so a
            // 6-pixel threshold becomes about 0.0058 rad.
            float scale = camera.fieldOfView * Mathf.Deg2Rad / Mathf.Max(camera.pixelHeight, 1);
            levels = 0;
            // The number of model levels is limited by submeshes, thresholds and the three
            // property blocks; with no model, only the arrow is drawn.
            int baked = model != null ? Mathf.Min(new[] { model.subMeshCount, ModelPixels.Length, propsModel.Length }) : 0;
            for (int k = 0; k <= baked; k++)
            {
                var m = k < baked ? model : far; int sub = k < baked ? k : 0;
                argsData[5 * k] = m.GetIndexCount(sub);
                // Instance counts start at zero for the cull kernel to fill; the fifth uint of
                // each slot is left as zero.
                argsData[5 * k + 1] = 0;
                argsData[5 * k + 2] = m.GetIndexStart(sub);
                argsData[5 * k + 3] = m.GetBaseVertex(sub);
                // Level k shows down to the next level's threshold; the last down to MinPixels.
                levelMinData[k] = (k == baked ? MinPixels : k == baked - 1 ? ModelPixels[ModelPixels.Length - 1] : ModelPixels[k]) * scale;
                levels++;
            }
            // The arrow's indices live in the region after the last model level; with one model
            // level that is Count onward.
            propsFar.SetFloat("_VisBase", (levels - 1) * Count);
            // The shadow slot is index MaxLevels, past every level slot, and exists only when a
            // model is loaded.
            int shadow = baked > 0 ? MaxLevels : 0;
            // A separate shadow-only draw, from the model's second level when there is one.
            int detail = baked >= 2 ? 1 : 0;
            if (shadow > 0)
            {
                argsData[5 * shadow] = model.GetIndexCount(detail);
                argsData[5 * shadow + 1] = 0;
                argsData[5 * shadow + 2] = model.GetIndexStart(detail);
                argsData[5 * shadow + 3] = model.GetBaseVertex(detail);
            }
            args.SetData(argsData);
            levelMin.SetData(levelMinData);
            cs.SetInt("_Levels", levels);
            cs.SetInt("_ShadowSlot", shadow);
            cs.SetInt("_Count", Count);
            cs.SetFloat("_Body", Body);
            cs.SetFloat("_Umbra", Umbra);
            cs.SetVector("_Coarse", coarse);
            cs.SetVector("_Fine", fine);
            cs.SetBuffer(kCull, "_Pos", pos);
            cs.SetBuffer(kCull, "_Vel", vel);
            cs.SetMatrix("_ToWorld", toWorld);
            cs.SetVectorArray("_Planes", planeVecs);
            cs.SetVector("_CamPos", camera.transform.position);
            cs.SetFloat("_MaxDist", maxDistance);
            cs.SetFloat("_Ahead", ahead);
            Material.SetMatrix("_ToWorld", toWorld);
            Material.SetFloat("_Scale", Body);
            Material.SetFloat("_Ahead", ahead);
            cs.Dispatch(kCull, (Count + 63) / 64, 1, 1);
            Material.SetBuffer("_Pos", pos); Material.SetBuffer("_Vel", vel);
            Material.SetBuffer("_Anim", anim);
            Material.SetBuffer("_Roll", roll);
            float spread = HomeRadius * 1.6f + FlyHeight * 2f;
            // One box, centred on the flock and 2·(1.6·HomeRadius + 2·FlyHeight) wide (560 for the
            // defaults), is what Unity culls each indirect draw against.
            var bounds = new Bounds(toWorld.MultiplyPoint3x4(new Vector3(Centre.x, Centre.y, Centre.z)),
                                    Vector3.one * (2f * spread));
            for (int k = 0; k < levels; k++)
            {
                bool far = k == levels - 1;
                // Slot k's arguments start at byte k·20, five 4-byte uints per slot.
                Graphics.DrawMeshInstancedIndirect(far ? this.far : model, far ? 0 : k, Material, bounds,
                    args, k * 20, far ? propsFar : propsModel[k], ShadowCastingMode.Off, false, layer, camera);
            }
            if (shadow > 0 && SharpShadows)
                Graphics.DrawMeshInstancedIndirect(model, detail, Material, bounds,
                    args, shadow * 20, propsShadow, ShadowCastingMode.ShadowsOnly, false, layer, camera);
            // Shaded once per frame, however many cameras draw the flock.
            if (Time.frameCount != shadedFrame || !Application.isPlaying)
            {
                shadedFrame = Time.frameCount;
                Shade(toWorld);
            }
        }
        /// <summary>The radius of each bird's full shadow, for the sun's apparent size.</summary>
        public float Umbra => 1.8f * Body / SunSize;

        /// <summary>The sun's apparent size, in radians.</summary>
        public float SunSize = 0.0385f;
        /// <summary>How dark the projected shadow is.</summary>
        public float ShadowStrength = 0.8f;

        /// <summary>Direction toward the sun, in the flock's frame.</summary>
        public Vector3 SunDir;
        /// <summary>The shader for the projected shadow; the flock's shadow is off without it.</summary>
        public static Shader ShadowShader;

        /// <summary>
        /// The soft shadow grid is 128 cells per side; the clear and blur passes run in groups of
        /// 64 cells.
        /// </summary>
        const int ShadeN = 128;
        ComputeBuffer shadeN, shadeTmp;
        RenderTexture shadeTex;
        GameObject shadeGo;
        Projector projector;
        Material shadeMat;
        /// <summary>
        /// The frame in which Shade last ran; it keeps several cameras from recomputing the shadow.
        /// </summary>
        int shadedFrame = -1;

        /// <summary>The projector that casts the flock's shadow on the ground.</summary>
        public Projector ShadowProjector => projector;

        /// <summary>Accumulates every bird's soft footprint, projected along the sun, into a
        /// grid over the flock, blurs it, and projects it onto the ground below.</summary>
        void Shade(Matrix4x4 toWorld)
        {
            Vector3 sun = SunDir.normalized;
            // The shadow is hidden when it is turned off, has no shader, the sun is within about
            // 5° of the horizon (z ≤ 0.09), or no bird is airborne.
            if (!SoftShadows || ShadowShader == null || sun.z <= 0.09f || Alive <= Grounded)
            {
                if (shadeGo != null) shadeGo.SetActive(false);
                return;
            }
            // Buffers, texture, material and projector are created on first need and then reused;
            // Dispose releases them only if they were created.
            if (shadeGo == null)
            {
                shadeN = new ComputeBuffer(ShadeN * ShadeN, 4);
                shadeTmp = new ComputeBuffer(ShadeN * ShadeN, 4);
                shadeTex = new RenderTexture(ShadeN, ShadeN, 0, RenderTextureFormat.RFloat) { enableRandomWrite = true };
                shadeTex.Create();
                cs.SetBuffer(kShadeClear, "_ShadeN", shadeN);
                cs.SetBuffer(kShadeSplat, "_ShadeN", shadeN);
                cs.SetBuffer(kShadeBlurX, "_ShadeN", shadeN);
                cs.SetBuffer(kShadeBlurX, "_ShadeTmp", shadeTmp);
                cs.SetBuffer(kShadeBlurY, "_ShadeTmp", shadeTmp);
                cs.SetTexture(kShadeBlurY, "_Shade", shadeTex);
                shadeMat = new Material(ShadowShader);
                shadeMat.SetTexture("_Shade", shadeTex);
                shadeGo = new GameObject("KerbinFauna flock shadow");
                projector = shadeGo.AddComponent<Projector>();
                projector.orthographic = true; projector.aspectRatio = 1f; projector.nearClipPlane = 0.1f;
                projector.material = shadeMat;
                projector.ignoreLayers = -32770;
            }
            shadeGo.SetActive(true);
            // The projector sits toward the sun from the flock's centre and reaches the ground below it.
            float hg = Mathf.Max(Centre.z - GroundHeight(Centre.x, Centre.y), 1f);
            // Distance along the sun ray from the centre to the ground: 20 units up with sun.z 0.5
            // gives 40.
            float drop = hg / sun.z;
            float coneGrow = SunSize * drop / 4f;
            // The projected square covers the flock's spread and depth plus the blur and a body's
            // margin; Width and Depth come from the latest summary.
            float halfSpan = 1.6f * Width + Depth + 3f * coneGrow + 2f * Body;
            Vector3 worldSun = toWorld.MultiplyVector(sun).normalized;
            var t = shadeGo.transform;
            t.position = toWorld.MultiplyPoint3x4(Centre) + worldSun * (Depth + 5f);
            // World up is swapped for forward when the sun is nearly vertical in world y, where
            // LookRotation would have no usable up vector.
            t.rotation = Quaternion.LookRotation(-worldSun,
                                                 Mathf.Abs(worldSun.y) < 0.99f ? Vector3.up : Vector3.forward);
            projector.orthographicSize = halfSpan;
            // The far plane reaches past the ground under the flock by 300 units, so sloping
            // ground below still receives the shadow.
            projector.farClipPlane = Depth + 5f + drop + 300f;

            Matrix4x4 localFromWorld = toWorld.inverse;
            float cell = 2 * halfSpan / ShadeN;
            cs.SetInt("_Count", Count);
            cs.SetFloat("_Umbra", Umbra);
            cs.SetVector("_Coarse", coarse);
            cs.SetVector("_Fine", fine);
            cs.SetVector("_ShadeC", Centre);
            // The projector's right and up axes in the flock's frame; MultiplyVector drops
            // translation, so only direction is converted.
            cs.SetVector("_ShadeR", localFromWorld.MultiplyVector(t.right));
            cs.SetVector("_ShadeU", localFromWorld.MultiplyVector(t.up));
            cs.SetFloat("_ShadeCell", cell);
            cs.SetFloat("_ShadeArea", 0.9f * Body * Body);
            // The blur width in cells grows with the sun's cone, but is at least half a cell.
            cs.SetFloat("_ShadeSigma", Mathf.Max(coneGrow / cell, 0.5f));
            cs.SetBuffer(kShadeSplat, "_Pos", pos);
            // Clear, splat, horizontal blur and vertical blur must run in this order; the last
            // pass writes the texture the projector samples.
            cs.Dispatch(kShadeClear, ShadeN * ShadeN / 64, 1, 1);
            cs.Dispatch(kShadeSplat, (Count + 63) / 64, 1, 1);
            cs.Dispatch(kShadeBlurX, ShadeN * ShadeN / 64, 1, 1);
            cs.Dispatch(kShadeBlurY, ShadeN * ShadeN / 64, 1, 1);

            shadeMat.SetFloat("_Strength", ShadowStrength);
            shadeMat.SetVector("_SunW", new Vector4(worldSun.x, worldSun.y, worldSun.z, 0));
            shadeMat.SetVector("_ShadeO", new Vector4(t.position.x, t.position.y, t.position.z, 0));
            shadeMat.SetFloat("_Near", Depth + 5f);
            shadeMat.SetFloat("_Far", projector.farClipPlane);
        }

        // ---- Diagnostics ----
        public int[] DrawnNow()
        {
            // Reads the instance counts the cull kernel wrote; GetData waits for the GPU, so this
            // is only for diagnostics.
            var a = new uint[5 * MaxLevels]; args.GetData(a);
            var n = new int[levels];
            for (int k = 0; k < levels; k++) n[k] = (int)a[5 * k + 1];
            return n;
        }
        public int ShadowCastersNow()
        {
            var a = new uint[5 * (MaxLevels + 1)]; args.GetData(a);
            // Instance count of the shadow slot at index MaxLevels.
            return (int)a[5 * MaxLevels + 1];
        }
        /// <summary>
        /// Overwrites the current positions only; velocities and states keep their values.
        /// </summary>
        public void Place(Vector4[] p) => pos.SetData(p);
        /// <summary>
        /// These readers copy the whole buffer and wait for the GPU, unlike the sampled
        /// asynchronous readback in Step.
        /// </summary>
        public Vector4[] ReadNow() { var p = new Vector4[Count]; pos.GetData(p); return p; }
        public Vector4[] ReadVelNow() { var v = new Vector4[Count]; vel.GetData(v); return v; }
        public Vector4[] ReadAnimNow() { var v = new Vector4[Count]; anim.GetData(v); return v; }

        /// <summary>Releases the GPU buffers and the per-flock objects (material, mesh,
        /// shadow objects, compute shader instance); the shared shadow shader asset is
        /// the caller's to unload.</summary>
        public void Dispose()
        {
            // The null-conditional covers the shadow buffers, which exist only after Shade has run
            // once.
            foreach (var b in new[] { pos, vel, posNext, velNext, anim, state, roll, groundBuf, pred, alarm, perchBuf,
                                      cellCount, cellStart, cellFill, sorted, cellOf, blockSum, vis, args, levelMin,
                                      partial, hist, shadeN, shadeTmp })
                b?.Release();
            Gone(far); Gone(Material); Gone(cs);
            if (shadeGo != null) { Gone(shadeGo); Gone(shadeMat); shadeTex.Release(); Gone(shadeTex); }
        }

        /// <summary>
        /// Destroy is deferred and only works in play mode; in the editor, DestroyImmediate is used
        /// instead.
        /// </summary>
        static void Gone(UnityEngine.Object o)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        // ---- A small arrow: "far", a bird reduced to a glint ----
        static Mesh FarMesh()
        {
            // The arrow's vertices lie in a plane 0.1 units up in z (0.12 for one), spanning ±0.5
            // along x and ±0.95 along y.
            var v = new[] { new Vector3(0.5f, 0, .1f), new Vector3(-.5f, 0, .1f),
                            new Vector3(-.05f, .95f, .1f), new Vector3(-.05f, -.95f, .1f),
                            new Vector3(.15f, 0, .12f), new Vector3(.05f, .08f, .1f), new Vector3(.05f, -.08f, .1f) };
            var u = new Vector2[7];
            // Only the two wingtip vertices carry u = 1, so the shader can tell them apart from
            // the body.
            u[2] = Vector2.right; u[3] = Vector2.right;
            var m = new Mesh();
            m.vertices = v; m.uv = u; m.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            // Three triangles: two wings joined at vertex 4, and a small head at the front.
            m.triangles = new[] { 4, 2, 1, 4, 1, 3, 0, 5, 6 };
            // Set explicitly to a 2-unit cube around the origin, which holds every vertex.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 2);
            return m;
        }

    }
}
