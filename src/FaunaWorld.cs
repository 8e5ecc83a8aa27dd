/*
 * Loads the fauna settings, the species catalogue and one set of visuals per species once, into
 * static state that later flights reuse; whichever of Start, CardPicture or SpeciesOn runs first
 * triggers the load. Each species' model config becomes a set of posed mesh parts, a scale and
 * rotation matrix, clip names and leg and rest data, or a capsule sized from the species data when
 * no model can be used. Meet compares each live herd with the loaded vessels and records a
 * sighting with its biome. CardPicture renders a species alone on layer 8, over black and then
 * over white, to build the colour picture and silhouette of a card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSP.Localization;
using UnityEngine;
using UnityEngine.Rendering;
using KerbinFauna.Logic;

namespace KerbinFauna
{
    // The live fauna overlay of the flight scene: it loads the species
    // catalogue and the visuals of every species, notes the herds a vessel
    // comes close to and renders the pictures of the species cards.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed partial class FaunaWorld : MonoBehaviour
    {
        /// <summary>
        /// Set in Start and cleared in OnDestroy only while it still refers to that same object.
        /// </summary>
        internal static FaunaWorld Instance;
        const double TurnStepRate = 0.15;

        // loaded data and its visuals, shared by every flight and every body
        static Catalogue catalogue;
        /// <summary>
        /// Filled in LoadAll for every catalogue species, so a lookup succeeds for any species
        /// taken from the catalogue.
        /// </summary>
        static Dictionary<SpeciesDef, Visual> visuals;

        CelestialBody frameBody = null;
        double refLat, refLon;
        float cellTimer, slowTimer;
        int cursorHerd, cursorAnimal; // round-robin across frames
        static Shader creature;
        static bool creatureTried;

        // swarm schools and flocks: their compute and draw shaders
        static ComputeShader schoolCompute;
        static Shader schoolShader;
        static bool schoolTried;
        internal static int SchoolCatches, SchoolMisses, SchoolUnseen;
        static ComputeShader flockCompute;
        static Shader flockShader;
        static bool flockTried;

        // the live world: herds by cell key, cells that rolled empty, swarms and their timers
        readonly List<LiveHerd> herds = new List<LiveHerd>();
        readonly Dictionary<string, LiveHerd> live = new Dictionary<string, LiveHerd>();
        readonly HashSet<string> empty = new HashSet<string>();
        readonly List<Swarm> swarms = new List<Swarm>();
        readonly Dictionary<SpeciesDef, double> nextSwarm = new Dictionary<SpeciesDef, double>();
        readonly System.Random swarmRng = new System.Random();
        readonly Ecosystem eco = new Ecosystem();
        readonly Dictionary<CelestialBody, List<double[]>> clearings = new Dictionary<CelestialBody, List<double[]>>();
        readonly List<KeyValuePair<double, KeyValuePair<LiveHerd, int>>> nearCandidates = new List<KeyValuePair<double, KeyValuePair<LiveHerd, int>>>();
        readonly Vector4[] flockThreats = new Vector4[BirdFlock.MaxThreats];
        readonly Vector4[] schoolThreats = new Vector4[FishSchool.MaxPredators], schoolThreatVel = new Vector4[FishSchool.MaxPredators];
        readonly Matrix4x4[] batch = new Matrix4x4[1023];
        readonly Plane[] frustum = new Plane[6];

        LiveHerd jh;
        int jsw;
        Quaternion jq1, jq2;
        Vector3 jp1, jp2;
        string jclip;
        int jn;
        float jworst, jturn;

        internal static void CardPicture(SpeciesDef s, int w, int h, out Texture2D full, out Texture2D sil)
        {
            // The lazy load lets a card be drawn before any flight object has started; the indexer
            // throws KeyNotFoundException for a species that is not in the catalogue.
            if (catalogue == null) LoadAll();
            Visual v = visuals[s];
            // a card has no world around it, so the parts are built under a
            // holder of their own, far above the origin, and drawn on layer 8
            // by a camera of their own: once over black and once over white,
            // and the difference between the two gives the silhouette
            GameObject holder = new GameObject("kfCard");
            holder.transform.position = new Vector3(0f, 20000f, 0f);
            Bounds b = new Bounds();
            bool any = false;
            foreach (DrawPart p in v.parts)
            {
                // The species' fix (scale and rotation) is applied over each part's own matrix,
                // which is then split into position (column 3), rotation and scale for the child
                // transform.
                Matrix4x4 m = v.fix * p.local;
                GameObject go = new GameObject("part", typeof(MeshFilter), typeof(MeshRenderer));
                go.layer = 8;
                go.transform.SetParent(holder.transform, false);
                go.transform.localPosition = m.GetColumn(3);
                go.transform.localRotation = m.rotation;
                go.transform.localScale = m.lossyScale;
                go.GetComponent<MeshFilter>().sharedMesh = p.mesh;
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterials = p.mats;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // The box starts from the first renderer, not from the default empty Bounds, which
                // would pull the world origin, 20000 m below the holder, into the box.
                if (!any) { b = mr.bounds; any = true; }
                else b.Encapsulate(mr.bounds);
            }

            // three quarters and a touch from above, backed off until every
            // corner of the bounds fits inside the frame
            GameObject camGo = new GameObject("kfCardCamera");
            Camera cam = camGo.AddComponent<Camera>();
            // Kept disabled so it draws only on the explicit Render calls below.
            cam.enabled = false;
            cam.cullingMask = 1 << 8;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.fieldOfView = 24f; // long lens: a near camera is what fattens
            cam.allowHDR = false;
            Vector3 dir = new Vector3(1f, 0.22f, 0.20f);
            cam.transform.rotation = Quaternion.LookRotation(-dir.normalized);
            // kv is the tangent of half the vertical field of view, less 10% as a margin, and ah
            // is its horizontal counterpart; at 24° and a 2:1 picture, kv ≈ 0.191 and ah ≈ 0.383.
            float kv = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.9f;
            float ah = kv * w / h;
            float distNear = 0.1f;
            Vector3 ext = b.extents;
            // Bits 0, 1 and 2 of i pick the sign of x, y and z, so the loop visits all eight
            // corners of the bounds.
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = Quaternion.Inverse(cam.transform.rotation)
                    * new Vector3((i & 1) != 0 ? ext.x : -ext.x,
                                  (i & 2) != 0 ? ext.y : -ext.y,
                                  (i & 4) != 0 ? ext.z : -ext.z);
                // In camera space a corner sits at depth d + p.z, and it fits when |x| ≤ ah(d +
                // p.z), that is d ≥ |x|/ah − p.z; a corner with x = 1 and z = 0 at ah 0.383 needs
                // d ≈ 2.61. The 0.1 start is a floor.
                distNear = Mathf.Max(distNear, Mathf.Abs(p.x) / ah - p.z, Mathf.Abs(p.y) / kv - p.z);
            }
            cam.transform.position = b.center - cam.transform.forward * distNear;
            cam.nearClipPlane = distNear * 0.02f;
            // ext.magnitude is half the box diagonal, so the far plane reaches two full diagonals
            // past the distance and the whole box stays inside the clip range.
            cam.farClipPlane = distNear + 4f * ext.magnitude;

            // the studio lighting: a key and a dim fill, both directional and
            // both only on the card's layer
            List<Light> lights = new List<Light>();
            // A bright key light and a fill at about a third of its strength; the fill comes from
            // a different direction, so the side the key light misses is not left black.
            foreach (var spec in new[] { new { d = new Vector3(-50f, -130f, 0f), i = 1.1f },
                                         new { d = new Vector3(-20f, 60f, 0f), i = 0.35f } })
            {
                Light light = new GameObject("kfCardLight").AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = spec.i;
                light.cullingMask = 1 << 8;
                light.shadows = LightShadows.None;
                light.transform.rotation = Quaternion.Euler(spec.d);
                lights.Add(light);
            }
            // every other enabled light that reaches the layer is switched off
            // for the shot and back on afterwards
            List<Light> disabled = FindObjectsOfType<Light>().Where(
                l => l.enabled && !lights.Contains(l) && (l.cullingMask & (1 << 8)) != 0).ToList();
            // Ambient colour, fog and the active render texture are saved here and put back in the
            // finally block.
            Color ambient = RenderSettings.ambientLight;
            bool fog = RenderSettings.fog;
            // 24-bit depth and 4x antialiasing; the softened edges are what the coverage sum below
            // turns into partial alpha.
            RenderTexture target = new RenderTexture(w, h, 24);
            target.antiAliasing = 4;
            Texture2D colourIn = new Texture2D(w, h, TextureFormat.RGB24, false);
            Texture2D silhIn = new Texture2D(w, h, TextureFormat.RGB24, false);
            RenderTexture prev = RenderTexture.active;
            try
            {
                foreach (Light light in disabled) light.enabled = false;
                RenderSettings.ambientLight = new Color(0.42f, 0.42f, 0.45f);
                RenderSettings.fog = false;
                cam.targetTexture = target;
                // Both passes use the same camera and target and differ only in the background
                // colour.
                foreach (var pass in new[] { new { bg = Color.black, into = colourIn },
                                              new { bg = Color.white, into = silhIn } })
                {
                    cam.backgroundColor = pass.bg;
                    cam.Render();
                    // ReadPixels copies from the active render texture, so the target is made
                    // active after each Render and before the copy.
                    RenderTexture.active = target;
                    pass.into.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                    pass.into.Apply();
                }
            }
            finally
            {
                // Runs even if a render throws, so scene lights, ambient, fog and the active
                // target are restored and the temporary objects removed; the null test skips
                // lights whose objects were destroyed in the meantime.
                foreach (Light light in disabled) if (light != null) light.enabled = true;
                RenderSettings.ambientLight = ambient;
                RenderSettings.fog = fog;
                RenderTexture.active = prev;
                cam.targetTexture = null;
                target.Release();
                UnityEngine.Object.DestroyImmediate(target);
                UnityEngine.Object.DestroyImmediate(camGo);
                UnityEngine.Object.DestroyImmediate(holder);
                foreach (Light light in lights) UnityEngine.Object.DestroyImmediate(light.gameObject);
            }

            Color[] colour = colourIn.GetPixels();
            Color[] silh = silhIn.GetPixels();
            Color[] merged = new Color[colour.Length];
            Color[] silOut = new Color[colour.Length];
            // coverage comes from how far the black and the white pass differ;
            // the creature is put on one flat background and its silhouette on
            // another, so every card has the same background and only the
            // creature differs. The channel sum takes the antialiased edge too
            Color fill = new Color(0.36f, 0.40f, 0.38f);
            Color bg = new Color(0.62f, 0.64f, 0.60f);
            for (int i = 0; i < colour.Length; i++)
            {
                // Over black a pixel is a·c and over white a·c + (1 − a), so each channel differs
                // by 1 − a; a half-covered pixel reading 0.2 and 0.7 gives a difference of 0.5 and
                // a = 0.5.
                float a = Mathf.Clamp01(1f - ((silh[i].r - colour[i].r) + (silh[i].g - colour[i].g) + (silh[i].b - colour[i].b)) / 3f);
                // Dividing by a undoes the darkening of the black pass (0.2 / 0.5 = 0.4 above);
                // near-empty pixels are set to black, not divided by almost zero.
                Color c = a > 0.004f ? colour[i] / a : Color.black;
                merged[i] = Color.Lerp(fill, new Color(c.r, c.g, c.b), a);
                merged[i].a = 1f;
                // The silhouette is black where the creature covers the pixel, blended toward the
                // plain background at the edges.
                silOut[i] = Color.Lerp(bg, Color.black, a);
                silOut[i].a = 1f;
            }
            UnityEngine.Object.Destroy(colourIn);
            UnityEngine.Object.Destroy(silhIn);
            full = new Texture2D(w, h, TextureFormat.RGB24, false);
            full.SetPixels(merged); full.Apply();
            sil = new Texture2D(w, h, TextureFormat.RGB24, false);
            sil.SetPixels(silOut); sil.Apply();
        }

        /// <summary>
        /// Returns a new list each call, empty for a body named in the disabled bodies and
        /// otherwise every species the catalogue allows on that body.
        /// </summary>
        internal static List<SpeciesDef> SpeciesOn(CelestialBody b)
        {
            if (catalogue == null) LoadAll();
            if (disabledBodies.Contains(b.bodyName)) return new List<SpeciesDef>();
            return catalogue.Species.Where(s => catalogue.CanLiveOn(s, b.bodyName)).ToList();
        }

        /// <summary>
        /// For each herd, stops at the first loaded vessel that comes close enough, so a herd
        /// records at most one sighting per call.
        /// </summary>
        void Meet()
        {
            foreach (LiveHerd hw in herds)
            {
                // up is the radial direction from the body's centre to the herd, used below to
                // split a vessel's offset into height and ground distance.
                Vector3d bodyNow = HerdWorld(hw, 0, 0), up = (bodyNow - hw.body.position).normalized;
                foreach (Vessel v in FlightGlobals.VesselsLoaded)
                {
                    if (v == null || v.mainBody != hw.body) continue;
                    if (v.vesselType == VesselType.Debris || v.vesselType == VesselType.Flag) continue;
                    Vector3d vp = v.GetWorldPos3D();
                    Vector3d rel = bodyNow - vp;
                    // Only the ground distance counts here, with height removed, as a cheap first
                    // cut: with a Range of 200 m, a vessel 1300 m away sideways is skipped before
                    // any animal is checked.
                    if ((rel - up * Vector3d.Dot(rel, up)).magnitude > Bestiary.MetRange + hw.herd.S.Range + 500.0) continue;
                    int near = -1;
                    // A school or flock is tested against its centre; any other herd against its
                    // living animals, the loop stopping at the first one within 500 m.
                    if (hw.school != null || hw.flock != null)
                    {
                        if ((bodyNow - vp).magnitude <= Bestiary.MetRange) near = 0;
                    }
                    else
                    {
                        for (int i = 0; i < hw.herd.A.Length && near < 0; i++)
                            if (hw.herd.A[i].Alive && (AnimalWorld(hw, i) - vp).magnitude <= Bestiary.MetRange) near = i;
                    }
                    if (near < 0) continue;
                    // the school is one body, whichever fish was nearest
                    Vector3d met = (hw.school != null || hw.flock != null) && near == 0 ? bodyNow : AnimalWorld(hw, near);
                    // The biome is looked up at the latitude and longitude of the point that was
                    // met.
                    Bestiary.Met(hw.sp, Bestiary.BiomeAt(hw.body, hw.body.GetLatitude(met), hw.body.GetLongitude(met)));
                    break;
                }
            }
        }

        /// <summary>
        /// Shadows need both the setting from the config and the player's game parameter; with no
        /// game parameters the config setting alone decides.
        /// </summary>
        static bool Shadows { get { return shadows && (player == null || player.shadows); } }

        /// <summary>
        /// An ArgumentException from the parameter lookup is treated the same as having no
        /// parameters.
        /// </summary>
        static FaunaParams player { get {
            try { return HighLogic.CurrentGame?.Parameters?.CustomParams<FaunaParams>(); }
            catch (ArgumentException) { return null; } } }
        void Start()
        {
            Instance = this;
            // The catalogue is static, so only the first flight loads it; later flights reuse it.
            if (catalogue == null) LoadAll();
            eco.Killed = OnKilled;
            eco.ConfirmCatch = ConfirmCatch;
        }

        void OnDestroy()
        {
            // Clearing only its own reference leaves in place a newer instance that has already
            // set itself.
            if (Instance == this) Instance = null;
            foreach (LiveHerd hw in herds) { ReleaseNear(hw); hw.school?.Dispose(); hw.flock?.Dispose(); }
            ForgetSwarms();
            // The pooled models are destroyed here, while the catalogue and visuals stay loaded
            // for the next flight.
            foreach (Visual v in visuals.Values)
                while (v.pool.Count > 0)
                {
                    NearModel m = v.pool.Pop();
                    if (m.go != null) UnityEngine.Object.Destroy(m.go);
                }
        }

        /// <summary>
        /// Settings are read first because the disabled species feed the catalogue load; visuals
        /// follow the catalogue, and the per-body report comes last.
        /// </summary>
        static void LoadAll()
        {
            var disabled = new List<string>();
            foreach (ConfigNode sn in GameDatabase.Instance.GetConfigNodes("FAUNA_SETTINGS"))
            {
                B(sn, "enabled", ref faunaOn);
                B(sn, "shadows", ref shadows);
                B(sn, "hearing", ref hearing);
                B(sn, "birdShadows", ref birdShadows);
                B(sn, "swarmShadows", ref swarmShadows);
                D(sn, "cellSize", ref cellSize);
                D(sn, "spawnRadius", ref spawnRadius); D(sn, "despawnRadius", ref despawnRadius);
                D(sn, "nearRange", ref nearRange); D(sn, "vesselFleeSpeed", ref vesselFleeSpeed);
                D(sn, "densityScale", ref densityScale);
                D(sn, "photoScience", ref PhotoScience);
                D(sn, "huntScience", ref Logic.Photo.MomentScience[(int)Logic.Moment.Hunt]);
                D(sn, "killScience", ref Logic.Photo.MomentScience[(int)Logic.Moment.Kill]);
                D(sn, "roostScience", ref Logic.Photo.MomentScience[(int)Logic.Moment.RoostLifting]);
                D(sn, "stampedeScience", ref Logic.Photo.MomentScience[(int)Logic.Moment.Stampede]);
                D(sn, "migrationScience", ref Logic.Photo.MomentScience[(int)Logic.Moment.Migration]);
                I(sn, "maxAnimals", ref maxAnimals);
                I(sn, "groundSamplesPerFrame", ref groundSamplesPerFrame);
                I(sn, "drawLayer", ref drawLayer);
                I(sn, "nearMax", ref nearMax);
                // The lists add up across all settings nodes; entries are trimmed and empty ones
                // dropped, so "a, ,b" gives a and b.
                foreach (string n in (sn.GetValue("disabledSpecies") ?? "").Split(','))
                    if (n.Trim().Length > 0) disabled.Add(n.Trim());
                foreach (string n in (sn.GetValue("disabledBodies") ?? "").Split(','))
                    if (n.Trim().Length > 0) disabledBodies.Add(n.Trim());
            }

            catalogue = new Catalogue();
            catalogue.Load(Nodes("FAUNA_SPECIES"), Nodes("FAUNA_BIOMES"), disabled);
            foreach (string w in catalogue.Warnings) Debug.LogWarning("[KerbinFauna] " + w);

            visuals = new Dictionary<SpeciesDef, Visual>();
            foreach (SpeciesDef s in catalogue.Species) visuals[s] = LoadVisual(s);

            var report = new List<string>();
            // Builds one entry per body that has any species, such as "Kerbin: A, B", and joins
            // the entries with "; ".
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                var on = new List<string>();
                foreach (SpeciesDef s in catalogue.Species)
                    if (catalogue.CanLiveOn(s, b.bodyName)) on.Add(s.Name);
                if (on.Count > 0) report.Add(b.bodyName + ": " + string.Join(", ", on.ToArray()));
            }
            Debug.Log("[KerbinFauna] " + catalogue.Species.Count + " species. " +
                (report.Count > 0 ? string.Join("; ", report.ToArray())
                    : "No body has fauna (no FAUNA_BIOMES map or explicit HABITAT body matches)."));
        }

        /// <summary>
        /// Each config is copied with its URL as its source, so messages from the catalogue can
        /// point to the file a node came from.
        /// </summary>
        static List<CfgNode> Nodes(string name)
        {
            var list = new List<CfgNode>();
            foreach (UrlDir.UrlConfig url in GameDatabase.Instance.GetConfigs(name))
                list.Add(Copy(url.config, url.url));
            return list;
        }

        /// <summary>
        /// A recursive deep copy: values keep their order, repeated keys stay as separate pairs,
        /// and every child node is given the same source.
        /// </summary>
        static CfgNode Copy(ConfigNode n, string source)
        {
            var copy = new CfgNode { Name = n.name, Source = source };
            foreach (ConfigNode.Value val in n.values) copy.Values.Add(new KeyValuePair<string, string>(val.name, val.value));
            foreach (ConfigNode child in n.nodes) copy.Nodes.Add(Copy(child, source));
            return copy;
        }

        /// <summary>
        /// A mu path is tried first, then a bundle with an asset name; a load that fails or throws
        /// falls through to the placeholder.
        /// </summary>
        static Visual LoadVisual(SpeciesDef s)
        {
            var v = new Visual();
            CfgNode m = s.Model;
            GameObject prefab = null;
            if (m != null)
            {
                try
                {
                    string mu = m.Get("mu"), bundle = m.Get("bundle"), asset = m.Get("asset");
                    if (!string.IsNullOrEmpty(mu)) prefab = GameDatabase.Instance.GetModelPrefab(mu);
                    else if (!string.IsNullOrEmpty(bundle) && !string.IsNullOrEmpty(asset))
                    {
                        AssetBundle b = Bundle(bundle);
                        if (b != null) prefab = b.LoadAsset<GameObject>(asset);
                    }
                    // Warns only when a model was actually named, not when the MODEL node names
                    // none.
                    if (prefab == null && (mu != null || asset != null))
                        Debug.LogWarning("[KerbinFauna] " + s.Name + ": model not found (" + (mu ?? bundle + ":" + asset) + "), using a placeholder");
                }
                catch (Exception e) { Debug.LogWarning("[KerbinFauna] " + s.Name + ": model failed to load: " + e.Message); prefab = null; }
            }
            if (prefab != null)
            {
                // the model's Standard materials are switched to the creature shader
                Shader creatureIX = Creature();
                if (creatureIX != null)
                    foreach (Renderer rd in prefab.GetComponentsInChildren<Renderer>(true))
                        foreach (Material mt in rd.sharedMaterials)
                            if (mt != null && mt.shader != null && mt.shader.name == "Standard") mt.shader = creatureIX;
                // The scale is read with the invariant culture, so "0.5" parses the same whatever
                // the game's locale.
                // A missing or unreadable scale is 1, and leaves the size correction below to act.
                float sc;
                bool ownScale = float.TryParse(m.Get("scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out sc);
                if (!ownScale) sc = 1f;
                double[] rot = Catalogue.Vec(m.Get("rotation"));
                // Euler angles in degrees are used only when exactly three values are given;
                // otherwise there is no rotation.
                Quaternion q = rot != null && rot.Length == 3 ? Quaternion.Euler((float)rot[0], (float)rot[1], (float)rot[2])
                    : Quaternion.identity;
                v.fix = Matrix4x4.TRS(Vector3.zero, q, Vector3.one * (float)sc);

                CfgNode anim = m.Nodes.Find(n => n.Name == "ANIMATION");
                v.prefab = prefab;
                Animation pa = prefab.GetComponentInChildren<Animation>(true);
                // Each role's clip name comes from the ANIMATION node or, when that node lacks it,
                // is the role name itself; clips found are set to loop.
                if (pa != null) foreach (string role in new[] { "idle", "walk", "run", "graze", "eat", "rest", "alert", "stalk", "swim", "fly", "glide" })
                {
                    AnimationClip c = pa.GetClip(anim?.Get(role) ?? role);
                    if (c != null) c.wrapMode = WrapMode.Loop;
                }
                // A spare copy is posed and measured so the prefab stays untouched; it is
                // destroyed once the parts, legs and baked clips are taken from it.
                GameObject spare = GameObject.Instantiate(prefab);
                Animation spareAnim = spare.GetComponentInChildren<Animation>();
                AnimationState si = spareAnim == null ? null : spareAnim[anim?.Get("idle") ?? "idle"];
                AnimationState sw = spareAnim == null ? null : spareAnim[anim?.Get("walk") ?? "walk"];
                // The pose comes from idle, otherwise walk, otherwise swim; a land model with walk
                // but no idle is sampled at its standing phase, any other at the clip's start.
                AnimationState sm = si ?? sw ?? (spareAnim == null ? null : spareAnim[anim?.Get("swim") ?? "swim"]);
                if (si == null && sw != null && s.Stats.Medium == Medium.Land)
                    v.standPhase = LegRig.StandPhase(spare, spareAnim, sw.name, m.Get("feet"));
                if (sm != null) { sm.enabled = true; sm.weight = 1f; sm.normalizedTime = sm == sw ? v.standPhase : 0f; spareAnim.Sample(); sm.enabled = false; }
                // Parts are stored relative to the spare's root, so the card and world drawing can
                // place them from the root alone.
                Matrix4x4 toRoot = spare.transform.worldToLocalMatrix;
                foreach (MeshFilter f in spare.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer r = f.GetComponent<MeshRenderer>();
                    if (r != null && f.sharedMesh != null)
                        v.parts.Add(Part(f.sharedMesh, r.sharedMaterials,
                            toRoot * f.transform.localToWorldMatrix));
                }
                foreach (SkinnedMeshRenderer ski in spare.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (ski.sharedMesh == null) continue;
                    Mesh baked = new Mesh();
                    // The skinned mesh is frozen in the sampled pose and placed by its renderer's
                    // position and rotation at unit scale.
                    ski.BakeMesh(baked); // vertices where the pose put them
                    v.parts.Add(Part(baked, ski.sharedMaterials,
                        toRoot * Matrix4x4.TRS(ski.transform.position, ski.transform.rotation, Vector3.one)));
                }
                // without a scale of its own, a model more than five times off
                // the species' size is drawn at the scale that matches it
                Vector3 ext = Extent(v.parts);
                float longest = Mathf.Max(ext.x, ext.y, ext.z);
                float biggest = (float)Math.Max(s.Width, Math.Max(s.Height, s.Length));
                if (!ownScale && longest > 0 && biggest > 0 &&
                    (biggest / longest > 5 || longest / biggest > 5))
                {
                    sc = biggest / longest;
                    v.fix = Matrix4x4.TRS(Vector3.zero, q, Vector3.one * (float)sc);
                    Debug.Log("[KerbinFauna] " + s.Name + ": model is " + longest.ToString("G3", CultureInfo.InvariantCulture)
                        + " across, size says " + biggest.ToString("G3", CultureInfo.InvariantCulture)
                        + " m: drawn at scale " + sc.ToString("G3", CultureInfo.InvariantCulture)
                        + " (MODEL scale = ... sets it yourself)");
                }
                if (anim != null)
                {
                    v.idle = anim.Get("idle"); v.walk = anim.Get("walk"); v.run = anim.Get("run");
                    v.graze = anim.Get("graze"); v.rest = anim.Get("rest"); v.alert = anim.Get("alert");
                    v.eat = anim.Get("eat"); v.fly = anim.Get("fly"); v.glide = anim.Get("glide"); v.takeoff = anim.Get("takeoff");
                    v.land = anim.Get("land"); v.swim = anim.Get("swim"); v.stalk = anim.Get("stalk");
                    // walkSpeed and runSpeed default to 1.3 and 10 when the keys are missing.
                    double.TryParse(anim.Get("walkSpeed") ?? "1.3", NumberStyles.Float, CultureInfo.InvariantCulture, out v.walkClipSpeed);
                    double.TryParse(anim.Get("runSpeed") ?? "10", NumberStyles.Float, CultureInfo.InvariantCulture, out v.runClipSpeed);
                }
                // The fly clip's play rate is the wingbeat from the species' mass and width times
                // the clip's length.
                if (v.fly != null && spareAnim != null && spareAnim[v.fly] != null && spareAnim[v.fly].length > 0)
                    v.flapPlay = (float)(KerbinFauna.Logic.Herd.Wingbeat(s.Mass, s.Width) * spareAnim[v.fly].length);
                if (spareAnim != null && v.rest != null && spareAnim[v.rest] != null)
                {
                    // The log calls a negative hold a calm loop and a value of zero or more the
                    // point at which the lying-down pose is held.
                    v.restHold = RestHold(spare, spareAnim, v.rest);
                    Debug.Log("[KerbinFauna] " + s.Name + " rest: " +
                        (v.restHold >= 0 ? "lies down, held at " + v.restHold.ToString("F2", CultureInfo.InvariantCulture) : "a calm loop"));
                }
                // a land animal gets its legs rigged from the model's feet
                if (s.Stats.Medium == Medium.Land && spareAnim != null)
                    Legs(s, v, spare, spareAnim, sc, m);
                // the species' clips are baked into meshes
                if (spareAnim != null) Bake(s, v, spare, spareAnim);
                DestroyImmediate(spare);
                // A model with no mesh renderers falls through to the placeholder, and its prefab
                // is cleared.
                if (v.parts.Count > 0) return v;
                Debug.LogWarning("[KerbinFauna] " + s.Name + ": model has no meshes, using a placeholder");
                v.prefab = null;
            }

            // placeholder, sized from the data
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Mesh mesh = body.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(body);
            // The creature shader is preferred, then Standard, then KSP/Diffuse; instancing is
            // enabled only with one of the first two and GPU support.
            Shader sh = Creature() ?? Shader.Find("Standard");
            var dummy = new Material(sh != null ? sh : Shader.Find("KSP/Diffuse"));
            dummy.color = ConfigNode.ParseColor(s.Colour);
            v.parts.Add(new DrawPart { mesh = mesh, mats = new[] { dummy }, local = Matrix4x4.identity,
                instanced = sh != null && SystemInfo.supportsInstancing });
            dummy.enableInstancing = v.parts[0].instanced;
            // The 2-unit capsule is scaled to width, half the length and height, then turned 90°
            // about x so its long axis runs along z and its height along y, and lifted by half the
            // height to rest on the ground; a 1 × 2 × 1.5 m species gives a capsule 2 m long
            // standing 1.5 m tall.
            v.fix = Matrix4x4.TRS(Vector3.up * (float)s.Height * 0.5f, Quaternion.Euler(90, 0, 0),
                new Vector3((float)s.Width, (float)s.Length * 0.5f, (float)s.Height));
            return v;
        }
    }
}
