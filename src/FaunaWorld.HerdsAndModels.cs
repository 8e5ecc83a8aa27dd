/*
 * Builds and maintains herds of animals around the active vessel, and prepares each species' model
 * data for drawing. Every frame Tick checks the switches. Once a second UpdateCells drops distant
 * herds, re-projects the rest into a flat frame centred on the vessel, and offers each nearby
 * cell, nearest first, to TrySpawn for every resident species. TrySpawn seeds its random rolls
 * from the cell key, tests density and the animal cap, and then Spawn builds the herd and
 * registers it in herds, live and the ecosystem. Each frame after that, SampleGround spreads
 * terrain samples over animals with a resuming cursor. Legs and Bake work on a probe model: Legs
 * derives gait speeds and root motion, and Bake stores posed meshes for distant drawing within a
 * vertex budget.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using KerbinFauna.Logic;
using CfgNode = KerbinFauna.Logic.CfgNode;

namespace KerbinFauna
{
  public sealed partial class FaunaWorld : MonoBehaviour
  {
    /// <summary>
    /// Measures the walk and run clips on the probe to replace the catalogue's walk, trot, run and
    /// stalk speeds and to record root motion for Bake; it writes into both the species stats and
    /// the Visual.
    /// </summary>
    static void Legs(SpeciesDef s, Visual v, GameObject probe, Animation pa, float scale, CfgNode m)
    {
      var st = s.Stats;
      var found = new List<string>();
      // The motion is measured through a frame that carries the model's own rotation, so a
      // stride along the mesh reads as a heading.
      var frame = new GameObject("KerbinFauna probe frame");
      probe.transform.SetParent(frame.transform, false);
      probe.transform.localRotation = v.fix.rotation;
      var walk = GaitProbe.Measure(frame, pa, v.walk, 40);
      // A run clip that is missing or is the walk clip itself is not measured a second time.
      var trot = v.run != null && v.run != v.walk ? GaitProbe.Measure(frame, pa, v.run, 40) : default(GaitProbe.Result);
      // Clips whose root bone carries motion have it recorded, so the baked poses can undo it.
      foreach (var clip in new[] {v.walk, v.run, v.stalk})
        if (clip != null && !v.rootMotion.ContainsKey(clip))
        {
          // The walk and run results are reused here; only other clips, such as stalk, are
          // measured again.
          var g = clip == v.walk ? walk : clip == v.run ? trot : GaitProbe.Measure(frame, pa, clip, 40);
          if (g.RootBone != null)
          {
            v.rootMotion[clip] = new KeyValuePair<string, Vector3>(g.RootBone, g.RootDelta);
            found.Add(clip + " has root motion (stripped)");
          }
        }
      // The probe is detached before the frame is destroyed, because DestroyImmediate on a parent
      // also destroys its children.
      probe.transform.SetParent(null, false);
      probe.transform.localRotation = Quaternion.identity;
      UnityEngine.Object.DestroyImmediate(frame);
      if (walk.Off != 0f)
      {
        var r = v.fix.rotation.eulerAngles;
        // The suggested yaw takes the offset rounded to the nearest 90 degrees off the current yaw
        // and wraps the result into -180..180. Example: yaw 0 and an offset of 85 give 0 - 90 +
        // 180 = 90, then Repeat(90, 360) - 180 = -90.
        Debug.LogWarning("[KerbinFauna] " + s.Name + ": its walk heads " + walk.Off.ToString("F0", CultureInfo.InvariantCulture) + " degrees off its front; set MODEL { rotation = " + Vec(r.x, Mathf.Repeat(r.y - Mathf.Round(walk.Off / 90f) * 90f + 180f, 360f) - 180f, r.z) + " }");
      }
      // A walk clip that barely moves keeps the catalogue's speeds.
      if (walk.Speed > 0.05f)
      {
        // The clip's measured speed is multiplied by the model scale, so the gait matches the size
        // of the drawn animal.
        v.walkClipSpeed = walk.Speed * scale;
        st.WalkSpeed = v.walkClipSpeed;
        found.Add("walk " + st.WalkSpeed.ToString("F2", CultureInfo.InvariantCulture));
      }
      // Run counts as its own gait only when it is more than 20% faster than the walk after
      // scaling. Example: a walk of 1.0 and a run of 1.1 fail the test, so the walk-only branch
      // below runs.
      if (trot.Speed > 0.05f && trot.Speed * scale > v.walkClipSpeed * 1.2)
      {
        v.runClipSpeed = trot.Speed * scale;
        // Example: a walk clip of 1.0 and a run clip of 2.0 give a run of 2.5 and a trot of
        // max(1.25, 1.6) = 1.6.
        st.RunSpeed = v.runClipSpeed * 1.25;
        st.TrotSpeed = Math.Max(v.walkClipSpeed * 1.25, v.runClipSpeed * 0.8);
      }
      else if (walk.Speed > 0.05f)
      {
        // One gait, and it is the walk: the run clip is dropped and the faster paces follow the walk.
        v.run = null;
        // When neither clip moved enough, neither branch runs and the catalogue's trot and run
        // stay as they were.
        st.TrotSpeed = st.WalkSpeed * 1.15;
        st.RunSpeed = st.WalkSpeed * 1.25;
      }
      // Stalk is capped at 70% of the walk, whether the walk was measured or taken from the
      // catalogue.
      st.StalkSpeed = Math.Min(st.StalkSpeed, st.WalkSpeed * 0.7);
      found.Add("trot " + st.TrotSpeed.ToString("F2", CultureInfo.InvariantCulture) + ", run " + st.RunSpeed.ToString("F2", CultureInfo.InvariantCulture) + " m/s");
      Debug.Log("[KerbinFauna] " + s.Name + " legs: " + string.Join("; ", found.ToArray()));
    }

    // The pose a hold rests at: of twenty-five places in the clip, where the mesh is lowest;
    // -1 when the clip barely moves against the mesh's own size.
    static float RestHold(GameObject probe, Animation pa, string clip)
    {
      var st = pa[clip];
      // Every other state is switched off with zero weight, so Sample poses this clip alone.
      foreach (AnimationState other in pa) { other.enabled = false; other.weight = 0f; }
      st.enabled = true;
      st.weight = 1f;
      var bones = probe.GetComponentsInChildren<Transform>(true);
      float lo = float.MaxValue, hi = float.MinValue, bone = 0f, best = 0f;
      for (int i = 0; i <= 24; i++)
      {
        // Twenty-five evenly spaced times from 0 to 1; the last one is held just short of 1.
        st.normalizedTime = Mathf.Min(i / 24f, 0.999f);
        pa.Sample();
        // sy becomes the mean height of all bones in the probe's frame. bone keeps the farthest
        // any bone got from the probe origin, which stands for the model's size.
        float sy = 0f;
        foreach (var b in bones)
        {
          var p = probe.transform.InverseTransformPoint(b.position);
          sy += p.y;
          bone = Mathf.Max(bone, p.magnitude);
        }
        sy /= bones.Length;
        if (sy < lo) { lo = sy; best = st.normalizedTime; }
        hi = Mathf.Max(hi, sy);
      }
      st.enabled = false;
      // Example: a bone reach of 2.0 sets the threshold at 0.2, so a mean height that swings only
      // 0.15 gives -1 and no hold.
      return hi - lo > 0.1f * bone ? best : -1f;
    }

    /// <summary>
    /// Poses the probe through each clip and stores meshes and matrices per pose in v.flips, so
    /// distant animals can be drawn without live skinning.
    /// </summary>
    static void Bake(SpeciesDef s, Visual v, GameObject probe, Animation pa)
    {
      // Every travel clip the model has, and the rest clip where a resting pose was found.
      var clips = new List<string>();
      foreach (var clip in new[] {v.walk, v.run, v.stalk, v.swim, v.fly, v.glide})
        if (clip != null && pa[clip] != null && !clips.Contains(clip)) clips.Add(clip);
      if (v.restHold >= 0 && pa[v.rest] != null && !clips.Contains(v.rest)) clips.Add(v.rest);
      if (clips.Count == 0) return;
      int verts = 0;
      foreach (var sk in probe.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        if (sk.sharedMesh != null) verts += sk.sharedMesh.vertexCount;
      // Eight poses per clip while the baked vertices fit the budget, else four; zero leaves
      // the count to each clip below.
      int poses = verts * 8 * clips.Count <= 400000 ? 8 : verts * 4 * clips.Count <= 400000 ? 4 : 0;
      int left = 400000;
      // Among heavy models the clips are taken in order until the budget runs out; the
      // unbaked ones keep the idle pose in the far tier.
      if (poses == 0) clips.Sort((x, y) => pa[x].length.CompareTo(pa[y].length));
      var skip = new List<string>();
      foreach (var clip in clips.ToArray())
      {
        // A found rest pose takes one frame. Other clips take the shared count, or, when that is
        // 0, one frame for glide and four for the rest.
        int per = clip == v.rest && v.restHold >= 0 ? 1 : poses > 0 ? poses : clip == v.glide ? 1 : 4;
        // A clip that does not fit is dropped, but later clips that still fit the remaining budget
        // are taken.
        if (verts * per > left) { clips.Remove(clip); skip.Add(clip); }
        else left -= verts * per;
      }
      if (skip.Count > 0)
        Debug.Log("[KerbinFauna] " + s.Name + ": too heavy for far-tier animation of " + string.Join(", ", skip.ToArray()) + " (" + verts + " vertices); far animals keep the idle pose there");
      // Every part's matrix is stored relative to the probe root, not to the world.
      var to = probe.transform.worldToLocalMatrix;
      var byName = new Dictionary<string, Transform>();
      foreach (var t in probe.GetComponentsInChildren<Transform>(true))
        if (!byName.ContainsKey(t.name)) byName[t.name] = t;
      foreach (var clip in clips)
      {
        var state = pa[clip];
        bool hold = clip == v.rest && v.restHold >= 0;   // one resting pose, and only where the search found one
        int per = hold ? 1 : poses > 0 ? poses : clip == v.glide ? 1 : 4;
        var flip = new Flip {length = state.length, frames = new List<DrawPart>[per], draw = new List<Matrix4x4>[per]};
        foreach (AnimationState other in pa) { other.enabled = false; other.weight = 0f; }
        state.enabled = true;
        state.weight = 1f;
        for (int f = 0; f < per; f++)
        {
          // Poses are evenly spaced: with four they sit at 0, 0.25, 0.5 and 0.75 of the clip.
          state.normalizedTime = hold ? v.restHold : (float)f / per;
          pa.Sample();
          // Stripped root motion is taken back out of the baked poses by its progress through the clip.
          KeyValuePair<string, Vector3> rm;
          Transform rootTf;
          if (v.rootMotion.TryGetValue(clip, out rm) && byName.TryGetValue(rm.Key, out rootTf))
            rootTf.localPosition -= rm.Value * ((float)f / per);
          var parts = new List<DrawPart>();
          int i = 0;
          // The index i walks v.parts in this same order, mesh filters first and then skinned
          // meshes. Skipped filters do not advance it, so v.parts must have been built from the
          // same components in the same order.
          foreach (var mf in probe.GetComponentsInChildren<MeshFilter>(true))
          {
            if (mf.GetComponent<MeshRenderer>() == null || mf.sharedMesh == null) continue;
            parts.Add(new DrawPart {mesh = mf.sharedMesh, mats = v.parts[i].mats, local = to * mf.transform.localToWorldMatrix, instanced = v.parts[i].instanced});
            i++;
          }
          foreach (var sk in probe.GetComponentsInChildren<SkinnedMeshRenderer>(true))
          {
            if (sk.sharedMesh == null) continue;
            // Each pose of each skinned renderer gets its own new Mesh.
            var baked = new Mesh();
            sk.BakeMesh(baked);
            // The matrix carries only the renderer's position and rotation, with unit scale.
            parts.Add(new DrawPart {mesh = baked, mats = v.parts[i].mats, local = to * Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one), instanced = v.parts[i].instanced});
            i++;
          }
          flip.frames[f] = parts;
          flip.draw[f] = new List<Matrix4x4>();
        }
        state.enabled = false;
        v.flips[clip] = flip;
      }
    }

    static AssetBundle Bundle(string path)
    {
      AssetBundle b;
      // The result is cached even when it is null, so a missing file is looked for only once per
      // path.
      if (!bundles.TryGetValue(path, out b))
      {
        var f = ForThisUnity(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/" + path));
        b = File.Exists(f) ? AssetBundle.LoadFromFile(f) : null;
        bundles[path] = b;
      }
      return b;
    }

    // Builds other than Unity 2019 load a per-platform copy of the file where one exists.
    internal static string ForThisUnity(string file)
    {
      if (Application.unityVersion.StartsWith("2019")) return file;
      var platform = Application.platform == RuntimePlatform.OSXPlayer ? "macosx" : Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "windows";
      // Example: a file named fauna.bundle on Linux becomes fauna-unity6-linux.bundle. Any
      // platform other than the macOS and Linux players uses the windows name.
      var built = Path.ChangeExtension(file, null) + "-unity6-" + platform + Path.GetExtension(file);
      return File.Exists(built) ? built : file;
    }

    static Shader Creature()
    {
      // The search runs only once. creatureTried keeps a null result from repeating both the
      // lookup and the warning.
      if (creatureTried) return creature;
      creatureTried = true;
      creature = Shader.Find("KerbinFauna/Creature");
      if (creature == null) creature = Bundle("KerbinFauna/fauna.bundle")?.LoadAsset<Shader>("Creature");
      if (creature == null) Debug.LogWarning("[KerbinFauna] creature shader not found in KerbinFauna/fauna.bundle: Standard models get no underwater fog");
      return creature;
    }

    static string Vec(params float[] x)
    {
      // Rounds to whole numbers with invariant formatting. Example: (0, -90, 0) gives "0, -90, 0".
      return string.Join(", ", Array.ConvertAll(x, f => f.ToString("F0", CultureInfo.InvariantCulture)));
    }

    // The size of the box around all parts, in the model's own frame.
    static Vector3 Extent(List<DrawPart> parts)
    {
      // The bounds start inverted, so the first corner sets both of them.
      var lo = Vector3.one * float.MaxValue;
      var hi = -lo;
      foreach (var p in parts)
      {
        var b = p.mesh.bounds;
        for (int c = 0; c < 8; c++)
        {
          // The bits of c pick the sign on each axis. Example: c = 5 gives (+1, -1, +1). All eight
          // corners of each mesh box pass through the part's matrix.
          var corner = p.local.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(c % 2 * 2 - 1, c / 2 % 2 * 2 - 1, c / 4 * 2 - 1)));
          lo = Vector3.Min(lo, corner);
          hi = Vector3.Max(hi, corner);
        }
      }
      // An empty list would leave the inverted bounds, so it returns zero instead.
      return parts.Count > 0 ? hi - lo : Vector3.zero;
    }

    // A part with its own copies of the materials, instanced where the hardware allows it.
    static DrawPart Part(Mesh mesh, Material[] src, Matrix4x4 local)
    {
      var part = new DrawPart {mesh = mesh, mats = new Material[src.Length], local = local, instanced = SystemInfo.supportsInstancing};
      for (int i = 0; i < src.Length; i++)
      {
        // Null material slots stay null; every other slot gets its own copy.
        part.mats[i] = src[i] != null ? new Material(src[i]) : null;
        if (part.mats[i] != null) part.mats[i].enableInstancing = part.instanced;
      }
      return part;
    }

    void Update()
    {
      UpdateClock.Start();
      Tick();
      UpdateClock.Stop();
    }

    void Tick()
    {
      var v = FlightGlobals.ActiveVessel;
      // Turned off in the settings: everything spawned goes.
      if (player != null && !player.enabled && herds.Count + swarms.Count > 0)
      {
        for (int i = herds.Count - 1; i >= 0; i--) Despawn(i);
        ForgetSwarms();
      }
      if (!faunaOn || player != null && !player.enabled || v == null || v.mainBody == null || FlightDriver.Pause)
        return;
      BirdFlock.SharpShadows = birdShadows && (player == null || player.birdShadows);
      BirdFlock.SoftShadows = swarmShadows && (player == null || player.swarmShadows);
      // The cell timer uses unwarped frame time, so cells are checked once per real second even
      // under warp.
      cellTimer -= Time.deltaTime;
      Clock[0].Start();

      if (cellTimer <= 0f)
      {
        cellTimer = 1f;
        UpdateCells(v);
        if (FaunaParams.Photography()) Meet();
      }
      Clock[0].Stop();

      // Under rails warp the near models and the swarms are let go.
      if (TimeWarp.CurrentRate > 1f && TimeWarp.WarpMode == TimeWarp.Modes.HIGH)
      {
        foreach (var h in herds) ReleaseNear(h);
        ForgetSwarms();
        return;
      }

      // dt is capped at 0.1 s, so one long frame moves herds at most that far.
      float dt = Mathf.Min(TimeWarp.deltaTime, 0.1f);
      slowTimer -= dt;
      Clock[1].Start();
      if (slowTimer <= 0f)
      {
        // Daylight and vessel threats are updated every half second of warp-scaled time.
        slowTimer = 0.5f;
        Daylight();
        VesselThreats();
      }

      // Ages the herds; the ground samples and draws below follow them.
      eco.Step(dt, Planetarium.GetUniversalTime());
      Clock[1].Stop();
      Clock[2].Start();
      SampleGround();
      Clock[2].Stop();
      Clock[3].Start();
      Draw(dt);
      Migrate(dt);
      Clock[3].Stop();
    }

    // Herds keep their place on the body; the flat frame they are projected into follows the vessel.
    void UpdateCells(Vessel v)
    {
      var body = v.mainBody;
      var center = v.GetWorldPos3D();
      // Out of reach: gone.
      for (int i = herds.Count - 1; i >= 0; i--)
      {
        var h = herds[i];
        // A herd's origin is measured at sea level. A herd on another body than the vessel's is
        // removed as well.
        if (h.body != body || (HerdWorld(h, 0, 0) - center).magnitude > despawnRadius) Despawn(i);
      }

      // Keys that rolled empty are forgotten when the body changes, so those cells can be rolled
      // again later.
      if (frameBody != body) { empty.Clear(); frameBody = body; }
      refLat = v.latitude; refLon = v.longitude;
      // The ecosystem offsets are recomputed each pass against the vessel's current latitude and
      // longitude.
      foreach (var h in herds) Project(body, h.lat0, h.lon0, out h.member.OffsetX, out h.member.OffsetY);
      if (disabledBodies.Contains(body.bodyName)) return;

      var resident = new List<SpeciesDef>();
      foreach (var s in catalogue.Species)
        if (catalogue.CanLiveOn(s, body.bodyName)) resident.Add(s);
      // Nothing spawns while the vessel is higher above the terrain than spawnRadius.
      if (resident.Count == 0 || v.heightFromTerrain > spawnRadius) return;

      double R = body.Radius;
      // Example: a 1000 m cell on a body of radius 600000 m is about 0.0955 degrees.
      double cellDeg = cellSize / R * 180 / Math.PI;
      // The cosine is clamped at 0.1, so near the poles the longitude reach is at most ten times
      // the latitude reach.
      double coslat = Math.Max(Math.Cos(v.latitude * Math.PI / 180), 0.1);
      // Whole cells only; a spawn may sit up to 0.71 cell from its cell's centre, hence the
      // margin against the despawn radius below.
      int rlat = (int)Math.Ceiling(spawnRadius / cellSize);
      // Example: a spawnRadius of 3000, a cellSize of 1000 and coslat 0.5 give rlat 3 and rlon 6.
      int rlon = (int)Math.Ceiling(spawnRadius / (cellSize * coslat));
      int row0 = (int)Math.Floor(v.latitude / cellDeg), col0 = (int)Math.Floor(v.longitude / cellDeg);

      // Nearest cells first, so the animal budget goes to what is closest.
      var want = new List<KeyValuePair<double, KeyValuePair<int, int>>>();
      for (int d = -rlat; d <= rlat; d++)
        for (int j = -rlon; j <= rlon; j++)
        {
          int li = row0 + d, lo = col0 + j;
          var p = body.GetWorldSurfacePosition((li + 0.5) * cellDeg, (lo + 0.5) * cellDeg, 0) - center;
          double dist = p.magnitude;
          // The distance is from the vessel to the cell centre at sea level. Example: spawnRadius
          // 3000, cellSize 1000 and despawnRadius 5000 give a limit of min(4000, 4290) = 4000 m.
          if (dist <= Math.Min(spawnRadius + cellSize, despawnRadius - 0.71 * cellSize))
            want.Add(new KeyValuePair<double, KeyValuePair<int, int>>(dist, new KeyValuePair<int, int>(li, lo)));
        }
      want.Sort((x, y) => x.Key.CompareTo(y.Key));
      foreach (var c in want)
        foreach (var s in resident)
        {
          int li = c.Value.Key, lo = c.Value.Value;
          // The key names the body, row, column and species, written with invariant digits.
          string key = body.bodyName + "/" + li.ToString(CultureInfo.InvariantCulture) + "/" + lo.ToString(CultureInfo.InvariantCulture) + "/" + s.Name;
          // Cells that are already live or have already rolled empty are skipped.
          if (!live.ContainsKey(key) && !empty.Contains(key))
            TrySpawn(body, s, key, li, lo, cellDeg);
        }
    }

    void TrySpawn(CelestialBody b, SpeciesDef s, string key, int la, int lo, double cellDeg)
    {
      // Seeding from the key makes a cell give the same position, count and roll every time it is
      // tried.
      int seed = Catalogue.Seed(key);
      var rng = new System.Random(seed);
      double lat = (la + rng.NextDouble()) * cellDeg;
      double lon = (lo + rng.NextDouble()) * cellDeg;
      // The spawn chance scales with the cell's area in square kilometres.
      double tri = cellSize * cellSize * Math.Cos(lat * Math.PI / 180) / 1e6;
      int count = rng.Next(s.HerdMin, s.HerdMax + 1);
      // The chance is density times both scales times area. A failed roll adds the key to empty,
      // so the cell is not rolled again until empty is cleared.
      if (rng.NextDouble() >= Density(b, s, lat, lon) * densityScale * (player?.density ?? 1f) * tri) { empty.Add(key); return; }

      int alive = 0;
      foreach (var h in herds) alive += h.herd.AliveCount;
      if (alive + count > maxAnimals) return;   // no memory, retried next second
      Spawn(b, s, key, lat, lon, count, seed);
    }

    void Spawn(CelestialBody b, SpeciesDef s, string key, double lat, double lon, int count, int seed)
    {
      double now = Planetarium.GetUniversalTime();
      var h = new LiveHerd {sp = s, body = b, key = key, lat0 = lat, lon0 = lon};
      var here = FlightGlobals.ActiveVessel;
      // grow is set only for spawns more than 1500 m from the vessel, measured at terrain height.
      if (here != null && (b.GetWorldSurfacePosition(lat, lon, b.TerrainAltitude(lat, lon, true)) - here.GetWorldPos3D()).magnitude > 1500) h.grow = 0f;   // off camera: no fade to stage
      var herd = new Herd(s.Stats, count, seed, now);
      // The habitat test converts herd-local metres back to latitude and longitude and reuses
      // Density.
      herd.Habitable = (x, y) => { double la, lo; ToLatLon(h, x, y, out la, out lo); return Density(b, s, la, lo) > 0; };
      // A height function is given only to species that escape uphill.
      if (s.Stats.EscapeUphill > 0) herd.Height = (x, y) => { double la, lo; ToLatLon(h, x, y, out la, out lo); return b.TerrainAltitude(la, lo, true); };
      herd.Settle();
      for (int i = 0; i < count; i++)
      {
        double died;
        // An animal killed within RegrowTime before now starts dead. The key matches the one
        // RecordDeath writes.
        if (FaunaScenario.Deaths.TryGetValue(key + "#" + i, out died) && now - died < s.RegrowTime) herd.A[i].Alive = false;
      }
      double x0, y0;
      Project(b, lat, lon, out x0, out y0);
      // The herd's starting offset comes from the vessel-centred frame, just as UpdateCells
      // recomputes it.
      h.member = eco.Add(herd, s, h, x0, y0);
      h.ground = new double[count];
      h.sampledX = new double[count];
      h.sampledY = new double[count];
      h.slopeX = new double[count];
      h.slopeY = new double[count];
      h.sampledT = new double[count];
      h.shownAlt = new float[count];
      h.near = new NearModel[count];
      h.phase = new float[count];
      // Each animal is sampled once now, so the shown altitude starts on the ground instead of at
      // zero.
      for (int i = 0; i < count; i++) Sample(h, i);
      for (int i = 0; i < count; i++) h.shownAlt[i] = (float)h.ground[i];

      // On the spot: the daylight pick takes the terrain samples just made.
      if (Planetarium.fetch != null && Planetarium.fetch.Sun != null) Daylight(h);
      h.school = NewSchool(b, s, lat, lon, seed);
      h.flock = NewFlock(h, seed, 0);
      herds.Add(h);
      live[key] = h;
    }

    /// <summary>
    /// Releases everything the herd owns, then removes it from both herds and live. Callers that
    /// loop must go backwards.
    /// </summary>
    void Despawn(int i)
    {
      var h = herds[i];
      ReleaseNear(h);
      if (h.school != null) h.school.Dispose();
      if (h.flock != null) h.flock.Dispose();
      eco.Remove(h.member);
      herds.RemoveAt(i);
      live.Remove(h.key);
    }

    double Density(CelestialBody b, SpeciesDef s, double lat, double lon)
    {
      double elevation = b.TerrainAltitude(lat, lon, true);
      if (s.Stats.Medium == Logic.Medium.Water)
      {
        // Swimmers need water deeper than their depth band plus a margin.
        if (!b.ocean || elevation > -(s.Stats.SwimDepth + s.Stats.DepthRange + 2)) return 0;
      }
      else
      {
        // On a body without an ocean, ground below zero altitude stays allowed.
        if (b.ocean && elevation < 0) return 0;   // no ground life under the sea
        if (InClearing(b, lat, lon)) return 0;    // the space centre and the launch sites stay clear
      }
      return catalogue.Density(s, b.bodyName, ScienceUtil.GetExperimentBiome(b, lat, lon), elevation, lat);
    }

    // Whether a point lies in a cleared disc around the space centre or a launch site's spawn
    // points; the discs are built once per body.
    bool InClearing(CelestialBody b, double lat, double lon)
    {
      List<double[]> list;
      // Each body's clearing list is built on first use and then cached.
      if (!clearings.TryGetValue(b, out list))
      {
        list = new List<double[]>();
        var sc = SpaceCenter.Instance;
        if (sc != null && sc.cb == b) Disc(sc.Latitude, sc.Longitude, sc.AreaRadius);
        if (PSystemSetup.Instance != null)
          foreach (var site in PSystemSetup.Instance.LaunchSites)
            if (site.Body == b && site.spawnPoints != null)
              foreach (var p in site.spawnPoints)
                if (p.latlonaltSet) Disc(p.latitude, p.longitude, 800);
        // When neither source exists, nothing is cached and the next call builds the list again.
        if (sc == null && PSystemSetup.Instance == null) return false;   // first flight frame: PSystemSetup not built yet, retry (nothing cached)
        clearings[b] = list;
      }
      // Unit vectors instead of haversine: the cos of the angular distance must be at most disc[3], and the dot product gives exactly cos of it.
      double a = lat * Math.PI / 180, o = lon * Math.PI / 180;
      double ux = Math.Cos(a) * Math.Cos(o), uy = Math.Cos(a) * Math.Sin(o), uz = Math.Sin(a);
      foreach (var d in list)
        if (ux * d[0] + uy * d[1] + uz * d[2] > d[3]) return true;
      return false;

      // Adds the disc for one point.
      void Disc(double plat, double plon, double r)
      {
        var into = new Builder { Declared = list, Body = b };
        AddArea(plat, plon, r, ref into);
      }
    }

    void OnKilled(Ecosystem.Member prey, int i, SpeciesDef by)
    {
      // The member's tag is cast back to the LiveHerd that Spawn registered with the ecosystem.
      var h = (LiveHerd)prey.Tag;
      RecordDeath(h, i);
      if (h.school != null) h.school.Kill(i);
      if (h.flock != null) h.flock.Kill(i);
      FaunaApi.RaiseEaten(h.sp.Name, by.Title, AnimalWorld(h, i));
    }

    // Remembered per animal, so a respawned herd stays short until the species regrows.
    void RecordDeath(LiveHerd h, int i)
    {
      // The time is stored under the cell key plus the animal index, the same key Spawn checks.
      FaunaScenario.Deaths[h.key + "#" + i] = Planetarium.GetUniversalTime();
      if (h.near[i] != null) Release(h, i);
    }

    // Herd-local metres around the herd's origin to latitude and longitude.
    static void ToLatLon(LiveHerd h, double x, double y, out double lat, out double lon)
    {
      double R = h.body.Radius;
      lat = h.lat0 + y / R * (180 / Math.PI);
      // Example: x = 1000 at latitude 60 on a radius of 600000 gives about 0.191 degrees of
      // longitude. The cosine is clamped at 0.001.
      lon = h.lon0 + x / (R * Math.Max(Math.Cos(h.lat0 * Math.PI / 180), 0.001)) * (180 / Math.PI);
    }

    static void FromWorld(LiveHerd h, Vector3d world, out double x, out double y)
    {
      double R = h.body.Radius;
      // This reverses ToLatLon, with the longitude difference wrapped so it stays between -180 and
      // 180 across the date line.
      double dlon = Wrap180(h.body.GetLongitude(world, false) - h.lon0);
      x = dlon * (Math.PI / 180) * R * Math.Cos(h.lat0 * Math.PI / 180);
      y = (h.body.GetLatitude(world, false) - h.lat0) * (Math.PI / 180) * R;
    }

    // Latitude and longitude to metres in the flat frame around refLat, refLon.
    void Project(CelestialBody b, double lat, double lon, out double x, out double y)
    {
      // This is the same flat mapping as FromWorld, but centred on refLat and refLon, the vessel's
      // position at the last cell pass.
      x = Wrap180(lon - refLon) * (Math.PI / 180) * b.Radius * Math.Cos(refLat * Math.PI / 180);
      y = (lat - refLat) * (Math.PI / 180) * b.Radius;
    }

    static double Wrap180(double d)
    {
      while (d > 180) d -= 360;
      while (d < -180) d += 360;
      return d;
    }

    static Vector3d HerdWorld(LiveHerd h, double x, double y)
    {
      double lat, lon;
      ToLatLon(h, x, y, out lat, out lon);
      // The position is at sea level, not on the terrain.
      return h.body.GetWorldSurfacePosition(lat, lon, 0);
    }

    static Vector3d AnimalWorld(LiveHerd h, int i)
    {
      double lat, lon;
      ToLatLon(h, h.herd.A[i].X, h.herd.A[i].Y, out lat, out lon);
      return h.body.GetWorldSurfacePosition(lat, lon, Altitude(h, i));
    }

    // Swimmers keep at least a little above the sea floor.
    static double Altitude(LiveHerd h, int i)
    {
      // On land, Z is the height above the shown ground.
      if (h.sp.Stats.Medium != Logic.Medium.Water) return h.shownAlt[i] + h.herd.A[i].Z;
      // For swimmers, Z is an absolute altitude, floored 0.3 m above the shown ground. Example:
      // ground at -20 and Z at -25 give -19.7.
      return Math.Max(h.herd.A[i].Z, h.shownAlt[i] + 0.3);
    }

    // A few ground samples a frame, resuming where the last frame stopped; an animal that has
    // barely moved and was sampled recently is skipped.
    void SampleGround()
    {
      int budget = groundSamplesPerFrame;
      int left = 0;
      // left caps the loop at the total slot count, dead animals included, so a frame ends even
      // when little needs sampling.
      foreach (var herd in herds) left += herd.herd.A.Length;
      while (budget > 0 && left-- > 0 && herds.Count > 0)
      {
        if (cursorHerd >= herds.Count) { cursorHerd = 0; cursorAnimal = 0; }
        var h = herds[cursorHerd];
        if (cursorAnimal >= h.herd.A.Length) { cursorHerd++; cursorAnimal = 0; continue; }
        int i = cursorAnimal++;
        var a = h.herd.A[i];
        if (!a.Alive) continue;
        // An animal is skipped when it moved less than 0.3 m and was sampled under 2 s ago. Only
        // real samples use up the budget.
        if (Herd.Dist(a.X - h.sampledX[i], a.Y - h.sampledY[i]) < 0.3 && Time.time - h.sampledT[i] < 2) continue;
        Sample(h, i);
        budget--;
      }
    }

    // Ground height under an animal, and the slope along the herd's axes where the drawn ground answers.
    void Sample(LiveHerd h, int i)
    {
      var a = h.herd.A[i];
      h.sampledX[i] = a.X;
      h.sampledY[i] = a.Y;
      h.sampledT[i] = Time.time;
      double lat, lon;
      ToLatLon(h, a.X, a.Y, out lat, out lon);
      var b = h.body;
      // The slopes reset to zero, so any path that finds no usable normal leaves the ground flat.
      h.slopeX[i] = h.slopeY[i] = 0;
      double alt;
      Vector3d normal;
      if (DrawnGround.Sample(b, lat, lon, out alt, out normal))
      {
        var origin = HerdWorld(h, 0, 0);
        var up = (b.GetWorldSurfacePosition(lat, lon, 0) - b.position).normalized;
        double n = Vector3d.Dot(normal, up);
        // Normals less than about 0.2 upright, which means faces steeper than about 78 degrees,
        // keep a zero slope.
        if (n > 0.2)
        {
          // The slope is the rise per metre along each herd axis for a plane with this normal.
          // Example: a normal of -0.6 along x and 0.8 up gives 0.75.
          h.slopeX[i] = -Vector3d.Dot(normal, (HerdWorld(h, 1, 0) - origin).normalized) / n;
          h.slopeY[i] = -Vector3d.Dot(normal, (HerdWorld(h, 0, 1) - origin).normalized) / n;
        }
      }
      else alt = b.TerrainAltitude(lat, lon, true);
      if (b.ocean && h.sp.Stats.Medium != Logic.Medium.Water && alt < 0)
      {
        // Land animals over a sea floor are held at sea level, with a flat slope.
        alt = 0;
        h.slopeX[i] = h.slopeY[i] = 0;
      }
      h.ground[i] = alt;
    }
  }
}
