/*
 * Runs a school of fish entirely on the GPU. The constructor seeds positions, velocities and
 * per-fish state in a ball around the hold depth, and binds each compute kernel's fixed buffers
 * once. Advance turns frame time into fixed-rate Step calls; each Step counting-sorts the fish
 * into hash cells (Clear, Count, a three-pass prefix sum, Scatter), runs the Step kernel into the
 * spare buffers and swaps them. Draw rebuilds the detail-level table from pixel cutoffs, runs one
 * cull pass that fills every level's index bank and argument block, then issues one indirect draw
 * per level. Periodic readbacks feed Summarise, whose Centre, Heading and groups go back to the
 * shader on the next Step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace KerbinFauna
{
    // GPU-side shoals. A school is one chain of compute dispatches per step and
    // one indirect draw per detail level. Positions are school-local: (x, y, z)
    // with a live flag in w (1 = live).
    public sealed class FishSchool : IDisposable
    {
        // Fish spacing as a multiple of body length -- kept by growing the starting
        // tank with the group size.
        public const float Spacing = 1.5f;

        /// <summary>
        /// Sizes every per-fish buffer and the stride of each index bank in vis. Kill only clears
        /// w, so the number of living fish is known only from a readback.
        /// </summary>
        public readonly int Count;                          // fish slots; a killed fish keeps its slot

        // The live knobs -- settable every frame.
        public float Cruise = 0.8f, Burst = 4f, Accel = 6f, TurnRate = 4f;
        public float Depth = 6f;                            // hold level below the school origin
        public float DepthRange = 3f;                       // how far off that depth is allowed
        public float HomeRadius = 60f;                      // home radius, metres
        public float Sep = 1.2f, Align = 2.2f, Coh = 1f, Wave = 0.12f;
        /// <summary>
        /// Multiplied by Body to give the shader's _Cell in Step. For example, Body 0.3 with Sight
        /// 6 gives 1.8.
        /// </summary>
        public float Sight = 6f;                            // perception, body lengths

        /// <summary>
        /// Both are also uploaded as _Centre and _Heading on every Step, so the school reacts to a
        /// summary that lags by up to SummaryEvery plus the readback delay.
        /// </summary>
        public Vector3 Centre, Heading;                     // from the last readback: centre of the living fish; their mean direction of travel
        public readonly float Body;
        public readonly float Radius;                       // starting tank radius for this body length and count

        // --- simulation ---
        readonly ComputeShader cs;
        readonly int kClear, kCount, kScanBlocks, kScanSums, kAddSums, kScatter, kStep, kCull;
        /// <summary>
        /// Not readonly because Step swaps each pair after dispatching. pos and vel always name the
        /// latest completed state, so every binding of them is redone after a swap.
        /// </summary>
        ComputeBuffer pos, vel, posNext, velNext;
        readonly ComputeBuffer cellCount, cellStart, blockSum;  // count sort: heads per cell; exclusive prefix then window starts; per-block partials of the same scan
        readonly ComputeBuffer hashOf, rank, sortPos, sortVel;  // per fish's cell and rank within it; the fish re-laid in cell order
        readonly ComputeBuffer pred;                        // position, then velocity, for up to 16 predators
        readonly uint table;                                // hash-table size, fixed at construction from the count
        readonly Mesh mesh, meshFar;
        /// <summary>
        /// Empty by default, which leaves Draw with only the two built-in mesh levels.
        /// </summary>
        Mesh[] models = new Mesh[0];                        // models for the levels nearer than `mesh`, finest first
        public float SimHz = 25f;                           // the fixed school dynamics rate
        /// <summary>
        /// After Advance it stays below one step length, unless a long frame reset it to zero.
        /// </summary>
        float ahead;                                        // frame time not yet stepped (also passed to the shaders)
        public readonly Material Material;

        // --- visibility compaction + per-level indirect draw ---
        const int MaxLevels = 12;                           // up to 10 model levels plus the two meshes
        readonly ComputeBuffer vis, args;                   // survivors' indices (per level) and the per-level draw-argument blocks -- all from one cull pass
        readonly ComputeBuffer levelMin;                    // per-level minimum size in pixels (the cull's LOD criterion)
        /// <summary>
        /// Five uints per level in the layout DrawMeshInstancedIndirect reads: index count,
        /// instance count, start index, base vertex, start instance. Only the first two are ever
        /// written; the rest stay zero.
        /// </summary>
        readonly uint[] argsData = new uint[5 * MaxLevels];
        readonly float[] levelMinData = new float[MaxLevels];
        readonly Mesh[] levelMesh = new Mesh[MaxLevels];
        readonly MaterialPropertyBlock[] levelProps = new MaterialPropertyBlock[MaxLevels];
        MaterialPropertyBlock[] modelProps = new MaterialPropertyBlock[0];
        readonly MaterialPropertyBlock propsNear = new MaterialPropertyBlock();
        readonly MaterialPropertyBlock propsFar = new MaterialPropertyBlock();
        /// <summary>
        /// Rebuilt on every Draw; DrawnNow reads the count left by the last Draw.
        /// </summary>
        int levels;
        /// <summary>
        /// Reused on every Draw so culling allocates nothing. planeVecs packs each normal with its
        /// distance for SetVectorArray.
        /// </summary>
        readonly Plane[] planes = new Plane[6];
        readonly Vector4[] planeVecs = new Vector4[6];

        public float MinPixels = 1f;                        // the far mesh's cutoff in pixels
        public float LodPixels = 16f;                       // the near mesh's cutoff; the coarsest model's once models are set
        public float[] ModelPixels = new float[0];          // the cutoffs of the models, finest first

        internal const int MaxPredators = 16;
        /// <summary>
        /// Interleaved position and velocity pairs. The whole array is uploaded each step; slots
        /// past the current predator count keep what an earlier step wrote.
        /// </summary>
        readonly Vector4[] predScratch = new Vector4[2 * MaxPredators];
        /// <summary>
        /// Accumulated simulation time, sent as _Time. It advances by dt per Step, not by frame
        /// time.
        /// </summary>
        float time;

        // Readback state.
        float sinceSummary;
        /// <summary>
        /// Real time, so the timeout below runs even when the simulation is paused or slowed.
        /// </summary>
        float requestedAt;
        /// <summary>
        /// Gate that keeps at most one summary readback counted as in flight.
        /// </summary>
        bool summaryPending;
        /// <summary>
        /// Filled by the velocity readback callback and read by the position callback. If a
        /// velocity read fails, the array from the previous summary is used.
        /// </summary>
        Vector4[] velCache;
        public int Readbacks;
        public int ReadbackErrors;
        /// <summary>
        /// Incremented when a summary request passes the timeout. A callback that arrives later
        /// still runs.
        /// </summary>
        public int ReadbacksLost;

        // Per-fish roll values, uploaded once.
        readonly ComputeBuffer roll;

        // Per-fish behaviour state, one vec4 each.
        readonly ComputeBuffer state;

        /// <summary>
        /// All randomness comes from one System.Random drawn in a fixed order, so the same seed,
        /// count and body give the same start. Field initialisers have already run, but an object
        /// initializer on the caller's side runs only after this body, so its Depth or HomeRadius
        /// do not shape the starting layout.
        /// </summary>
        public FishSchool(ComputeShader compute, Shader shader, int count, float body, int seed)
        {
            Count = count;
            Body = body;
            cs = UnityEngine.Object.Instantiate(compute);           // per-instance, so uniform changes below don't leak into each other
            kClear = cs.FindKernel("Clear");
            kCount = cs.FindKernel("Count");
            kScanBlocks = cs.FindKernel("ScanBlocks");
            kScanSums = cs.FindKernel("ScanSums");
            kAddSums = cs.FindKernel("AddSums");
            kScatter = cs.FindKernel("Scatter");
            kStep = cs.FindKernel("Step");
            kCull = cs.FindKernel("Cull");
            // Stride 16 is one Vector4 per fish.
            pos = new ComputeBuffer(count, 16);
            vel = new ComputeBuffer(count, 16);
            posNext = new ComputeBuffer(count, 16);
            velNext = new ComputeBuffer(count, 16);
            // Hash table: at least twice the count, a power of two from 1024. Capped so
            // blockSum stays one ScanSums thread per block.
            table = 1024;
            while (table < (ulong)count * 2) table *= 2;
            // For count 3000 the loop doubles 1024 to 2048, 4096 and then 8192, the first size not
            // below 6000. The ulong cast keeps count * 2 from overflowing int.
            cellCount = new ComputeBuffer((int)table, 4);
            cellStart = new ComputeBuffer((int)table, 4);
            // The limit is 1024 blocks of 1024 cells. Count 524288 gives a table of 1048576 and
            // passes; count 524289 doubles to 2097152 and throws.
            if (table / 1024 > 1024) throw new ArgumentException("FishSchool: at most 512k fish (the prefix sum scans 1024 blocks)");
            // One partial sum per 1024-cell block, matching the table/1024 groups dispatched for
            // ScanBlocks.
            blockSum = new ComputeBuffer((int)table / 1024, 4);
            hashOf = new ComputeBuffer(count, 4);
            rank = new ComputeBuffer(count, 4);
            sortPos = new ComputeBuffer(count, 16);
            sortVel = new ComputeBuffer(count, 16);
            pred = new ComputeBuffer(2 * MaxPredators, 16);
            // Created here even though the field is declared with the group finder; Step's kernel
            // reads it as _Groups.
            groupBuf = new ComputeBuffer(MaxGroups, 16);
            state = new ComputeBuffer(count, 16);
            roll = new ComputeBuffer(count, 4);
            roll.SetData(new float[count]);
            // Each dispatch reads only its own kernel's bindings, so the line order
            // below is just for reading.
            cs.SetBuffer(kClear, "_CellCount", cellCount);
            cs.SetBuffer(kCount, "_CellCount", cellCount);
            cs.SetBuffer(kCount, "_HashOf", hashOf);
            cs.SetBuffer(kCount, "_Rank", rank);
            cs.SetBuffer(kScanBlocks, "_CellCount", cellCount);
            cs.SetBuffer(kScanBlocks, "_CellStart", cellStart);
            cs.SetBuffer(kScanBlocks, "_BlockSum", blockSum);
            cs.SetBuffer(kScanSums, "_BlockSum", blockSum);
            cs.SetBuffer(kAddSums, "_CellStart", cellStart);
            cs.SetBuffer(kAddSums, "_BlockSum", blockSum);
            cs.SetBuffer(kScatter, "_CellStart", cellStart);
            cs.SetBuffer(kScatter, "_HashOf", hashOf);
            cs.SetBuffer(kScatter, "_Rank", rank);
            cs.SetBuffer(kScatter, "_SortPos", sortPos);
            cs.SetBuffer(kScatter, "_SortVel", sortVel);
            cs.SetBuffer(kStep, "_CellCountR", cellCount);
            cs.SetBuffer(kStep, "_CellStartR", cellStart);
            cs.SetBuffer(kStep, "_SortPosR", sortPos);
            cs.SetBuffer(kStep, "_SortVelR", sortVel);
            cs.SetBuffer(kStep, "_Pred", pred);
            cs.SetBuffer(kStep, "_Groups", groupBuf);
            cs.SetBuffer(kStep, "_State", state);
            cs.SetBuffer(kStep, "_Roll", roll);
            var rng = new System.Random(seed);
            var pos0 = new Vector4[count];
            var vel0 = new Vector4[count];
            // Grows with the cube root of the count. With body 0.5 and 1000 fish: 0.5 * 1.5 * 0.62
            // * 10 = 4.65.
            Radius = body * Spacing * 0.62f * Mathf.Pow(count, 1f / 3f);
            // The start ball never exceeds half the home radius; with the default 60 that caps r0
            // at 30.
            float r0 = Mathf.Min(HomeRadius * 0.5f, Radius);
            // A random horizontal base heading; z is the vertical axis, since depth is laid out
            // along -z. Unity returns zero when normalising a near-zero vector.
            Vector3 base0 = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, 0f).normalized;
            for (int i = 0; i < count; i++)
            {
                Vector3 p;
                // Rejection sampling gives a uniform point in the unit ball; about 52% of draws
                // (pi/6) are kept.
                do p = new Vector3((float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1);
                while (p.sqrMagnitude > 1f);
                // The vertical spread is limited to min(r0, DepthRange). With the defaults, fish
                // start within 3 of z = -6, and w = 1 marks them live.
                pos0[i] = new Vector4(p.x * r0, p.y * r0, -Depth + p.z * Mathf.Min(r0, DepthRange), 1f);
                // The jitter adds up to ±0.15 per horizontal axis before normalising, so each fish
                // starts at exactly Cruise speed with no vertical motion.
                Vector3 d = (base0 + 0.3f * new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, 0f)).normalized * Cruise;
                // w holds a random value in [0, 1) for each fish.
                vel0[i] = new Vector4(d.x, d.y, 0f, (float)rng.NextDouble());
            }
            pos.SetData(pos0);
            vel.SetData(vel0);
            posNext.SetData(pos0);                              // first Step writes every slot anyway; this only avoids stale buffer contents
            velNext.SetData(vel0);

            // Behaviour state per fish: x spread at random, y the speed (starting at
            // cruise), z the heading angle, w a per-fish variation.
            var st0 = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                // Worked ranges: x lies in [0, 1.4), y starts at Cruise, z is atan2 of the
                // starting velocity in radians, and w lies in [0.85, 1.15).
                st0[i] = new Vector4((float)rng.NextDouble() * 1.4f, Cruise, Mathf.Atan2(vel0[i].y, vel0[i].x), 0.85f + 0.30f * (float)rng.NextDouble());
            }
            state.SetData(st0);

            mesh = BuildMesh(far: false);
            meshFar = BuildMesh(far: true);
            Material = new Material(shader);

            // Level l's survivors start at index l * Count. With Count 1000, level 2 begins at
            // 2000, matching the _VisBase that Level sets.
            vis = new ComputeBuffer(count * MaxLevels, 4);    // MaxLevels index banks, at fixed offsets
            args = new ComputeBuffer(argsData.Length, 4, ComputeBufferType.IndirectArguments);
            levelMin = new ComputeBuffer(MaxLevels, 4);
            propsNear.SetBuffer("_Visible", vis);             // per level: _VisBase plus a different mesh
            propsFar.SetBuffer("_Visible", vis);
            cs.SetBuffer(kCull, "_Vis", vis);
            // The instance counts in args are the only record of how many fish each level drew;
            // DrawnNow reads them back.
            cs.SetBuffer(kCull, "_Args", args);              // one pass writes every level's arguments
            cs.SetBuffer(kCull, "_LevelMin", levelMin);
        }

        // Models for the nearer end of the range, ordered finest first.
        public void UseModel(Mesh[] lods, float[] minPixels, Texture colour, Texture glow)
        {
            // Empty arrays are accepted: they clear the models and leave LodPixels unchanged. Ten
            // models is the maximum because the two built-in meshes take the last two of the
            // twelve slots.
            if (lods.Length != minPixels.Length || lods.Length > MaxLevels - 2) throw new ArgumentException($"FishSchool.UseModel: one size per level, at most {MaxLevels - 2}");
            models = lods;
            ModelPixels = minPixels;
            // The near mesh now shares the coarsest model's cutoff. Level skips any cutoff that is
            // not below the previous one, so Draw then drops the near mesh's level unless
            // LodPixels is lowered afterwards.
            if (lods.Length > 0) LodPixels = minPixels[lods.Length - 1];
            // Each call builds fresh blocks; the previous ones are simply dropped.
            modelProps = new MaterialPropertyBlock[lods.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                var props = modelProps[i] = new MaterialPropertyBlock();
                props.SetBuffer("_Visible", vis);
                // propsNear and propsFar never set _Model, so the two built-in meshes use the
                // material's own value.
                props.SetFloat("_Model", 1f);
                props.SetFloat("_GlowGain", glow != null ? 1 : 0);
                // Textures are set only when given.
                if (colour != null) props.SetTexture("_MainTex", colour);
                if (glow != null) props.SetTexture("_EmissionMap", glow);
            }
        }

        // Add a level at the back end of the range, unless its cutoff is not below
        // the previous level's.
        void Level(Mesh m, float minPixels, MaterialPropertyBlock props, float pixel)
        {
            // Levels must arrive in falling cutoff order. If the previous level stored 16 px and
            // this one asks for 20 px, it is skipped and draws nothing this frame.
            if (levels > 0 && minPixels * pixel >= levelMinData[levels - 1]) return;
            // Index count of submesh 0 only, the one submesh that the draw loop in Draw renders.
            argsData[5 * levels] = m.GetIndexCount(0);
            // Reset on every Draw so that the cull counts each frame's survivors from zero.
            argsData[5 * levels + 1] = 0;                   // survivors, atomically by the cull
            // Stored as an angle, in pixels times radians per pixel. At a 60° field of view on
            // 1080 rows, 16 px becomes 16 * 0.000970 ≈ 0.0155 rad.
            levelMinData[levels] = minPixels * pixel;
            levelMesh[levels] = m;
            levelProps[levels] = props;
            // Even at the maximum of 12 levels of 524288 fish, the largest base (about 6.3
            // million) is below 2^24, so the float holds it exactly.
            props.SetFloat("_VisBase", (float)levels * Count);
            levels++;
        }

        // The fixed-rate dynamics: the sim integrates on its own clock however often
        // frames come, at most three steps per frame; a longer hitch drops the rest.
        public void Advance(float frameDt, Vector4[] predators, int predatorCount, Vector4[] predatorVel = null)
        {
            // At the default 25 Hz a step is 0.04 s. A 0.1 s frame runs two steps and keeps 0.02.
            // A 0.2 s frame runs three and still holds 0.08, so the backlog is dropped to zero.
            float stepDt = 1f / SimHz;
            ahead += frameDt;
            for (int i = 0; i < 3 && ahead >= stepDt; i++) { Step(stepDt, predators, predatorCount, predatorVel); ahead -= stepDt; }
            if (ahead >= stepDt) ahead = 0f;
        }

        // One sim step; renders read the latest completed state.
        public void Step(float dt, Vector4[] predators, int predatorCount, Vector4[] predatorVel = null)
        {
            // Step is public; calling it directly bypasses the ahead accumulator in Advance.
            time += dt;
            // predators are school-local; velocities are zero when not given
            int n = Mathf.Min(predatorCount, MaxPredators);
            for (int i = 0; i < n; i++)
            {
                predScratch[2 * i] = predators[i];
                predScratch[2 * i + 1] = predatorVel != null ? predatorVel[i] : Vector4.zero;
            }
            pred.SetData(predScratch, 0, 0, 2 * MaxPredators);
            cs.SetInt("_Count", Count);
            cs.SetInt("_Table", (int)table);
            cs.SetInt("_PredCount", n);
            cs.SetInt("_Blocks", (int)table / 1024);
            cs.SetFloat("_Dt", dt);
            // Floored at 0.15: a body of 0.01 with Sight 6 gives 0.06, which is raised to 0.15.
            cs.SetFloat("_Cell", Mathf.Max(Body * Sight, 0.15f));    // the window half-width
            cs.SetFloat("_Spacing", Spacing);
            cs.SetFloat("_Radius", Radius);
            cs.SetFloat("_Time", time);
            cs.SetFloat("_Cruise", Cruise);
            cs.SetFloat("_Burst", Burst);
            cs.SetFloat("_Accel", Accel);
            cs.SetFloat("_TurnRate", TurnRate);
            cs.SetFloat("_Body", Body);
            cs.SetFloat("_Depth", Depth);
            cs.SetFloat("_DepthRange", DepthRange);
            cs.SetFloat("_HomeRadius", HomeRadius);
            cs.SetFloat("_Fear", 0f);
            cs.SetFloat("_Sep", Sep);
            cs.SetFloat("_Align", Align);
            cs.SetFloat("_Coh", Coh);
            cs.SetVector("_Centre", Centre);
            cs.SetVector("_Heading", Heading);
            // GroupCount, and the groups buffer read alongside it, come from the last completed
            // summary.
            cs.SetInt("_GroupCount", GroupCount);
            cs.SetFloat("_SeeGroups", SeeGroups);

            // One asynchronous readback of velocities and positions every SummaryEvery
            // seconds of sim time. A request in flight is waited out; after the timeout
            // it counts as lost and the next one may go.
            const float TIMEOUT = 2f;
            // Sim time, so at 25 Hz with SummaryEvery 0.5 a request goes out roughly every 13th
            // step.
            sinceSummary += dt;
            if (summaryPending && Time.realtimeSinceStartup - requestedAt > TIMEOUT) { summaryPending = false; ReadbacksLost++; }
            if (sinceSummary >= SummaryEvery && !summaryPending)
            {
                sinceSummary = 0f;
                summaryPending = true;
                requestedAt = Time.realtimeSinceStartup;
                // Both requests are issued before this step's dispatches, so they capture the
                // buffers as left by the previous step.
                AsyncGPUReadback.Request(vel, r => { if (!r.hasError) velCache = r.GetData<Vector4>(0).ToArray(); });    // velocity first
                AsyncGPUReadback.Request(pos, r =>
                {
                    summaryPending = false;   // opens the gate for the next request, errors included
                    if (r.hasError) { ReadbackErrors++; return; }
                    Readbacks++;
                    // Summarise updates Centre, Heading, Groups and groupBuf, which the next Step
                    // uploads.
                    Summarise(r.GetData<Vector4>(0).ToArray(), velCache);
                });
            }

            // These bindings are redone on every step because the swap at the end of the previous
            // step exchanged which buffers pos and vel name.
            cs.SetBuffer(kCount, "_Pos", pos);
            cs.SetBuffer(kScatter, "_Pos", pos);
            cs.SetBuffer(kScatter, "_Vel", vel);
            cs.SetBuffer(kStep, "_PosR", pos);
            cs.SetBuffer(kStep, "_VelR", vel);
            cs.SetBuffer(kStep, "_PosNext", posNext);
            cs.SetBuffer(kStep, "_VelNext", velNext);

            // Rounded up to whole 256-thread groups: 1000 fish give 4 groups, and table 8192 gives
            // 32 below.
            int groups = (Count + 255) / 256;
            int tableGroups = ((int)table + 255) / 256;
            // The order is fixed by data flow through the bindings. Clear and Count fill
            // cellCount, hashOf and rank. The three scan passes turn cellCount into cellStart via
            // blockSum. Scatter lays pos and vel out in cell order. Step reads the sorted copies
            // and writes posNext and velNext.
            cs.Dispatch(kClear, tableGroups, 1, 1);
            cs.Dispatch(kCount, groups, 1, 1);
            cs.Dispatch(kScanBlocks, (int)table / 1024, 1, 1);
            // One group scans every block partial, which is why the constructor caps the table at
            // 1024 blocks.
            cs.Dispatch(kScanSums, 1, 1, 1);
            cs.Dispatch(kAddSums, tableGroups, 1, 1);
            cs.Dispatch(kScatter, groups, 1, 1);
            cs.Dispatch(kStep, groups, 1, 1);
            (pos, posNext) = (posNext, pos);                    // next frame reads this frame's result
            (vel, velNext) = (velNext, vel);
        }

        // Cull + draw, once per school per camera. toWorld maps school-local to world;
        // maxDistance is the cull's distance limit. One cull pass compacts the
        // survivors into a per-level index bank and writes one argument block per
        // level; one indirect draw per level.
        public void Draw(Matrix4x4 toWorld, Camera camera, float maxDistance, int layer, ShadowCastingMode shadows)
        {
            // Without a camera, nothing is culled or drawn, and the args keep their previous
            // counts.
            if (camera == null) return;
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            for (int i = 0; i < 6; i++)
                planeVecs[i] = new Vector4(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z, planes[i].distance);
            // Example: a 60° field of view on 1080 rows gives 1.0472 / 1080 ≈ 0.000970 rad per
            // pixel.
            float pixel = camera.fieldOfView * Mathf.Deg2Rad / Mathf.Max(camera.pixelHeight, 1);  // radians per pixel
            // One level per model and then the pair of mesh levels:
            // `mesh` holds the LodPixels edge, `meshFar` the far one.
            levels = 0;
            for (int l = 0; l < models.Length; l++) Level(models[l], ModelPixels[l], modelProps[l], pixel);
            Level(mesh, LodPixels, propsNear, pixel);
            Level(meshFar, MinPixels, propsFar, pixel);
            // Uploads the index counts with every instance count reset to zero before the cull
            // adds survivors.
            args.SetData(argsData);
            levelMin.SetData(levelMinData);
            cs.SetInt("_Levels", levels);
            // Rebound here because Step swaps the buffers; the cull reads the latest completed
            // state.
            cs.SetBuffer(kCull, "_Pos", pos);
            cs.SetBuffer(kCull, "_Vel", vel);
            cs.SetInt("_Count", Count);
            cs.SetFloat("_Body", Body);
            cs.SetMatrix("_ToWorld", toWorld);
            cs.SetVectorArray("_Planes", planeVecs);
            cs.SetVector("_CamPos", camera.transform.position);
            cs.SetFloat("_MaxDist", maxDistance);
            cs.SetFloat("_Ahead", ahead);
            // One thread per fish slot, in the same 256-wide groups as Step.
            cs.Dispatch(kCull, (Count + 255) / 256, 1, 1);

            // The material also reads pos and vel directly, so it must be rebound after every
            // swap.
            Material.SetBuffer("_Pos", pos);
            Material.SetBuffer("_Vel", vel);
            Material.SetBuffer("_Roll", roll);
            Material.SetMatrix("_ToWorld", toWorld);
            Material.SetFloat("_Scale", Body);
            Material.SetFloat("_Wave", Wave);
            Material.SetFloat("_Ahead", ahead);
            // Bounds large enough to hold the whole home range at depth.
            float far = HomeRadius * 1.6f + Depth + DepthRange * 2f;
            // Only the centre is transformed. The box stays axis-aligned in world space, and its
            // size ignores any scale in toWorld.
            var bounds = new Bounds(toWorld.MultiplyPoint3x4(new Vector3(0f, 0f, -Depth)), Vector3.one * (2f * far));
            for (int l = 0; l < levels; l++)
                Graphics.DrawMeshInstancedIndirect(levelMesh[l], 0, Material, bounds, args, l * 20, levelProps[l], shadows, false, layer, camera);
        }

        // Diagnostic: how many fish were drawn last frame, per level read back from
        // the cull pass's instance counts.
        public int[] DrawnNow()
        {
            // GetData blocks until the GPU finishes the cull pass, so this stalls the frame.
            var data = new uint[5 * MaxLevels];
            args.GetData(data);
            // Sized by the levels of the last Draw, so it is empty before the first Draw.
            var drawn = new int[levels];
            for (int l = 0; l < levels; l++) drawn[l] = (int)data[5 * l + 1];
            return drawn;
        }
        // Diagnostic: the same drawn counts split two ways -- the far mesh's level,
        // and all the nearer levels together.
        public void DrawnNow(out int near, out int far)
        {
            int[] drawn = DrawnNow();
            // The last level is reported as far. If Level dropped the far mesh's level, far holds
            // the coarsest remaining level instead.
            far = drawn.Length > 0 ? drawn[drawn.Length - 1] : 0; near = 0;
            for (int l = 0; l < drawn.Length - 1; l++) near += drawn[l];
        }

        // The group finder: living fish binned on a coarse grid; cells holding at
        // least three fish are joined with their 26 neighbours into groups.
        public const int MaxGroups = 16;
        /// <summary>
        /// At most MaxGroups, even when more clusters are found.
        /// </summary>
        public int GroupCount { get; private set; }
        public float SeeGroups = 40f;               // perception, metres
        /// <summary>
        /// Entries past GroupCount keep the values of an earlier summary.
        /// </summary>
        public readonly Vector4[] Groups = new Vector4[MaxGroups];    // (x,y,z, fish count), largest first
        readonly ComputeBuffer groupBuf;

        /// <summary>
        /// Each axis keeps 20 bits, so cell coordinates from -524288 to 524287 map to distinct
        /// keys; beyond that they wrap onto other cells.
        /// </summary>
        static long CellKey(int x, int y, int z) => ((long)(x & 0xFFFFF) << 40) | ((long)(y & 0xFFFFF) << 20) | (uint)(z & 0xFFFFF);
        readonly Dictionary<long, int> cellFill = new Dictionary<long, int>();
        /// <summary>
        /// Keeps a running position sum and count per cell; FindGroups divides by the count to get
        /// each group's centroid.
        /// </summary>
        readonly Dictionary<long, Vector4> cellSum = new Dictionary<long, Vector4>();   // xyz = position sum, w = count
        readonly List<Vector4> found = new List<Vector4>();

        void FindGroups(Vector4[] p)
        {
            // Scales with body length but never goes below 4: Body 0.3 gives 2.4, raised to 4,
            // while Body 1 gives 8.
            float cell = Mathf.Max(4f, 8f * Body);
            cellFill.Clear();
            cellSum.Clear();
            found.Clear();
            foreach (var q in p)
            {
                // Killed fish, whose w is 0, are left out of every cell.
                if (q.w < 0.5f) continue;
                long key = CellKey(Mathf.FloorToInt(q.x / cell), Mathf.FloorToInt(q.y / cell), Mathf.FloorToInt(q.z / cell));
                // A missing key yields 0 (or a zero sum below), so the first fish in a cell starts
                // its count at 1.
                cellFill.TryGetValue(key, out int fill);
                cellFill[key] = fill + 1;
                cellSum.TryGetValue(key, out Vector4 sum);
                cellSum[key] = sum + new Vector4(q.x, q.y, q.z, 1f);
            }
            var seen = new HashSet<long>();
            var open = new Stack<long>();
            foreach (var kv in cellFill)
            {
                // Only cells with at least 3 fish seed or join a group. A cell holding 1 or 2 fish
                // is never counted, even when it touches a group.
                if (kv.Value < 3 || seen.Contains(kv.Key)) continue;
                Vector4 total = Vector4.zero;
                seen.Add(kv.Key);
                open.Push(kv.Key);
                while (open.Count > 0)
                {
                    long key = open.Pop();
                    // Sums the positions and fish counts of every connected dense cell into one
                    // group total.
                    total += cellSum[key];
                    // sign-extend the 20-bit fields back to cell coordinates
                    int x = (int)((key >> 40) & 0xFFFFF) << 12 >> 12;
                    int y = (int)((key >> 20) & 0xFFFFF) << 12 >> 12;
                    int z = (int)(key & 0xFFFFF) << 12 >> 12;
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                            for (int dz = -1; dz <= 1; dz++)
                            {
                                long next = CellKey(x + dx, y + dy, z + dz);
                                if (!seen.Contains(next) && cellFill.TryGetValue(next, out int nextFill) && nextFill >= 3)
                                {
                                    seen.Add(next);
                                    open.Push(next);
                                }
                            }
                }
                // Centroid of all fish in the component, with the fish count in w; w is at least
                // 3, so the division is never by zero.
                found.Add(new Vector4(total.x / total.w, total.y / total.w, total.z / total.w, total.w));
            }
            // Largest first. List.Sort is not stable, so groups of equal size come out in no fixed
            // order.
            found.Sort((a, b) => b.w.CompareTo(a.w));
            GroupCount = Mathf.Min(found.Count, MaxGroups);
            for (int i = 0; i < GroupCount; i++) Groups[i] = found[i];
            // Uploads all 16 slots, including stale ones past GroupCount.
            groupBuf.SetData(Groups, 0, 0, MaxGroups);
        }

        // Readback cadence, seconds of sim time.
        public float SummaryEvery = 0.5f;

        public Vector4[] Last { get; private set; }      // last summarised positions (xyz + flag in w)
        public Vector4[] LastVel { get; private set; }   // the velocities read with them; null when not supplied
        public float LastTime { get; private set; }      // Time.time at the last summary

        /// <summary>
        /// Public, so callers may pass their own arrays. v, when given, must not be longer than p,
        /// because it is indexed against p.
        /// </summary>
        public void Summarise(Vector4[] p, Vector4[] v)
        {
            Last = p;
            LastVel = v;
            LastTime = Time.time;
            FindGroups(p);
            Vector3 sum = Vector3.zero; int n = 0;
            foreach (var q in p) if (q.w > 0.5f) { sum += (Vector3)q; n++; }
            // With no living fish, Centre keeps its previous value.
            if (n > 0) Centre = sum / n;
            if (v == null) return;          // without velocities the heading stays as it was
            Vector3 dirs = Vector3.zero;
            // Fish that are dead or almost still are skipped, and each moving fish counts once
            // whatever its speed.
            for (int i = 0; i < v.Length; i++) if (p[i].w > 0.5f && ((Vector3)v[i]).sqrMagnitude > 1e-8f) dirs += ((Vector3)v[i]).normalized;
            // Opposing motions cancel: one fish moving +x and one moving -x give zero, so Heading
            // becomes zero.
            Heading = dirs.sqrMagnitude > 1e-8f ? dirs.normalized : Vector3.zero;
        }

        // Destroy a fish: move it far below the school and clear its live flag.
        // Immediate -- the next Draw culls it.
        public void Kill(int i)
        {
            // Writes only the current position buffer, which the next Step and Draw read; the
            // fish's velocity and state are left as they were.
            pos.SetData(new[] { new Vector4(0f, 0f, -1e6f, 0f) }, 0, i, 1);
        }

        // Asynchronous position readback; `done` is not called on error.
        public void ReadBack(Action<Vector4[]> done)
        {
            // Independent of the summary cadence: it does not touch summaryPending, Last or the
            // counters.
            AsyncGPUReadback.Request(pos, r => { if (!r.hasError) done(r.GetData<Vector4>(0).ToArray()); });
        }

        // Blocking reads of the current buffers.
        public Vector4[] ReadNow()
        {
            var data = new Vector4[Count];
            // Blocks until the GPU has finished writing pos.
            pos.GetData(data);
            return data;
        }
        public Vector4[] ReadVelNow()
        {
            var data = new Vector4[Count];
            vel.GetData(data);
            return data;
        }
        public float[] ReadRollNow()
        {
            var data = new float[Count];
            roll.GetData(data);
            return data;
        }

        public void Dispose()
        {
            // Releases every buffer created in the constructor; meshes and textures passed to
            // UseModel are not destroyed here.
            foreach (var b in new[] { pos, vel, posNext, velNext, cellCount, cellStart, blockSum, hashOf, rank,
                    sortPos, sortVel, pred, groupBuf, state, roll, vis, args, levelMin })
                b?.Release();
            Gone(mesh); Gone(meshFar); Gone(Material); Gone(cs);
        }
        static void Gone(UnityEngine.Object o)
        {
            // Destroy is used in play mode and DestroyImmediate in the editor, where Destroy is
            // not allowed.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
        }

        // --- meshes: a unit-length fish along x, nose at +0.5 ---
        // Far: three crossed triangles. Near: a nose, three rings of four vertices,
        // a tail point and a two-sided tail fin.
        static Mesh BuildMesh(bool far)
        {
            // Mesh axes: x runs along the body, y is up and z is to the side.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var normals = new List<Vector3>();
            if (far)
            {
                verts.AddRange(new[]
                {
                    new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 0f),
                    new Vector3(0f, 0f, 0.17f), new Vector3(0f, 0f, -0.17f),
                    new Vector3(0f, 0.12f, 0f), new Vector3(0f, -0.12f, 0f),
                });
                // Four triangles, all sharing the nose and tail: two through the side points and
                // two through the top and bottom points.
                tris.AddRange(new[] { 0, 2, 1, 0, 1, 3, 0, 4, 1, 0, 1, 5 });
                var slant = new Vector3(0f, 0.7071f, 0.7071f);
                normals.AddRange(new[] { slant, slant, Vector3.up, Vector3.up, Vector3.forward, Vector3.forward });
            }
            else
            {
                // rings: x, half-height, half-width
                var rings = new[] { new[] { 0.28f, 0.1f, 0.15f }, new[] { 0f, 0.12f, 0.19f }, new[] { -0.28f, 0.05f, 0.08f } };
                // Index 0 is the nose; the rings take indices 1-4, 5-8 and 9-12; the tail is 13
                // and the fin tips are 14 and 15.
                verts.Add(new Vector3(0.5f, 0f, 0f));
                foreach (var ring in rings)
                {
                    verts.Add(new Vector3(ring[0], 0f, ring[2]));
                    verts.Add(new Vector3(ring[0], ring[1], 0f));
                    verts.Add(new Vector3(ring[0], 0f, -ring[2]));
                    verts.Add(new Vector3(ring[0], -ring[1], 0f));
                }
                int tail = verts.Count;
                verts.Add(new Vector3(-0.36f, 0f, 0f));
                int finA = verts.Count;
                verts.Add(new Vector3(-0.5f, 0f, 0.16f));
                int finB = verts.Count;
                verts.Add(new Vector3(-0.5f, 0f, -0.16f));

                // Nose cap: four triangles from the nose to the first ring.
                for (int k = 0; k < 4; k++) tris.AddRange(new[] { 0, 1 + (k + 1) % 4, 1 + k });
                // Joins ring 0 to 1 and ring 1 to 2 with four quads each, which makes 16
                // triangles.
                for (int ring = 0; ring < 2; ring++)
                    for (int k = 0; k < 4; k++)
                    {
                        int a = 1 + ring * 4 + k;
                        int b = 1 + ring * 4 + (k + 1) % 4;
                        tris.AddRange(new[] { a, b, b + 4, a, b + 4, a + 4 });
                    }
                // Closes the last ring (indices 9-12) onto the tail point.
                for (int k = 0; k < 4; k++) tris.AddRange(new[] { 9 + k, 9 + (k + 1) % 4, tail });
                // The fin is listed with both windings so it shows from either side.
                tris.AddRange(new[] { tail, finA, finB, tail, finB, finA });

                // smooth normals from a throwaway mesh; the fin faces up
                var scratch = new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray() };
                scratch.RecalculateNormals();
                normals.AddRange(scratch.normals);
                Gone(scratch);
                // The fin normals are overwritten because its two windings would otherwise cancel
                // in the smoothed result.
                normals[finA] = normals[finB] = Vector3.up;
            }
            var uvs = new List<Vector2>();
            // u runs from 0 at the tail to 1 at the nose. v spreads the width: z = 0.19 maps to
            // 0.975 and z = -0.19 to 0.025, clamped to [0, 1].
            foreach (var v in verts) uvs.Add(new Vector2(v.x + 0.5f, Mathf.Clamp01(0.5f + v.z * 2.5f)));
            var result = new Mesh { vertices = verts.ToArray(), normals = normals.ToArray(), triangles = tris.ToArray() };
            result.SetUVs(0, uvs);
            return result;
        }
    }
}
