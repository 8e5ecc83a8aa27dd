/*
 * Reads an animated skinned model in two ways. LegRig.Detect samples the walk clip at 24 phases
 * and finds the foot bones. It either takes the names it is given or picks bones whose lowest
 * point nears the floor, climbs each up its leg and adds left/right mirrors. StandPhase samples
 * those feet again and returns the phase where every foot is closest to its own lowest.
 * GaitProbe.Measure takes a clip's speed from a bone that travels forward with the body, or else
 * from how fast vertices on the ground slide backwards, and also flags a sideways or backward
 * heading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinFauna
{
    /// The foot bones of a skeleton, and the point of its walk cycle where they stand, from the animation and the mesh alone.
    internal sealed class LegRig
    {
        /// <summary>
        /// Names of the foot bones, at least two whenever Detect returns a rig; StandPhase matches
        /// them against transform names under the probe.
        /// </summary>
        public string[] Feet;            // one bone per foot
        public static string LastDebug;  // each contact bone and the bone it was taken to as its foot

        /// <summary>where along the walk cycle the feet are all nearest their lowest; 0 when no feet are found</summary>
        public static float StandPhase(GameObject probe, Animation pa, string walk, string feet)
        {
            // A null or empty feet string lets Detect search the skeleton; otherwise the
            // comma-separated names are matched to bones after trimming.
            LegRig r = Detect(probe, pa, walk, string.IsNullOrEmpty(feet) ? null : feet.Split(','));
            if (r == null) return 0f;
            Dictionary<string, Transform> named = new Dictionary<string, Transform>();
            // Where several transforms share a name, the first one found keeps it.
            foreach (Transform t in probe.GetComponentsInChildren<Transform>(true)) if (!named.ContainsKey(t.name)) named[t.name] = t;
            List<Transform[]> feetBones = new List<Transform[]>();
            // Each foot takes its whole subtree, itself included, so toes below the foot bone
            // count toward its lowest point; names matching no transform are dropped.
            foreach (string f in r.Feet) if (named.TryGetValue(f, out Transform ft)) feetBones.Add(ft.GetComponentsInChildren<Transform>(true));
            float[,] low = new float[24, feetBones.Count];
            AnimationState st = pa[walk];
            if (st == null) return 0f;
            // Every other state is muted so each sample shows the walk alone at full weight.
            foreach (AnimationState s in pa) { s.enabled = false; s.weight = 0f; }
            st.enabled = true; st.weight = 1f;
            for (int i = 0; i < 24; i++)
            {
                // 24 evenly spaced phases, from 0 to 23/24.
                st.normalizedTime = i / 24f;
                pa.Sample();
                for (int f = 0; f < feetBones.Count; f++)
                {
                    float y = float.MaxValue;
                    // A foot's height at this phase is the lowest point of its subtree, in the
                    // probe's own space, so where the probe sits in the world does not matter.
                    foreach (Transform t in feetBones[f]) y = Mathf.Min(y, probe.transform.InverseTransformPoint(t.position).y);
                    low[i, f] = y;
                }
            }
            st.enabled = false;
            // Example: with two feet, at phase 6/24 foot A is 0.02 above its own lowest and foot B
            // 0.05 above, so that phase scores 0.05; the smallest worst-foot gap wins, and on a
            // tie the earlier phase stays.
            float best = 0f, bestWobble = float.MaxValue;
            for (int i = 0; i < 24; i++)
            {
                float wobble = 0f;
                for (int f = 0; f < feetBones.Count; f++)
                {
                    float lowest = float.MaxValue;
                    // Each foot is judged against its own lowest over the cycle, so feet at
                    // different heights are not compared with each other.
                    for (int j = 0; j < 24; j++) lowest = Mathf.Min(lowest, low[j, f]);
                    wobble = Mathf.Max(wobble, low[i, f] - lowest);
                }
                // With no matched feet every wobble is 0, so phase 0 is kept.
                if (wobble < bestWobble) { bestWobble = wobble; best = i / 24f; }
            }
            return best;
        }

        /// <summary>the foot bones of a mesh and which of them takes the ground, from the skeleton alone</summary>
        public static LegRig Detect(GameObject probe, Animation anim, string walk, string[] named)
        {
            Transform root = probe.transform;
            List<Transform> bones = new List<Transform>();
            // Bones come from every skinned renderer under the probe, each taken once; transforms
            // that no renderer lists are never considered.
            foreach (SkinnedMeshRenderer r in probe.GetComponentsInChildren<SkinnedMeshRenderer>())
                foreach (Transform t in r.bones) if (t != null && !bones.Contains(t)) bones.Add(t);
            if (bones.Count == 0) return null;
            // Without an Animation or a clip name the loop below reads the current pose once and
            // stops.
            AnimationState walkState = anim != null && walk != null ? anim[walk] : null;
            float[] low = new float[bones.Count];
            for (int i = 0; i < low.Length; i++) low[i] = float.MaxValue;
            float top = float.MinValue, floor = float.MaxValue;
            for (int i = 0; i < 24; i++)
            {
                if (walkState != null)
                {
                    foreach (AnimationState s in anim) { s.enabled = false; s.weight = 0f; }
                    walkState.enabled = true; walkState.weight = 1f;
                    walkState.normalizedTime = i / 24f;
                    anim.Sample();
                }
                for (int b = 0; b < bones.Count; b++)
                {
                    float y = root.InverseTransformPoint(bones[b].position).y;
                    // low holds each bone's own lowest height over the cycle, while top and floor
                    // span every bone at every phase.
                    low[b] = Mathf.Min(low[b], y);
                    top = Mathf.Max(top, y);
                    floor = Mathf.Min(floor, y);
                }
                if (walkState == null) break;
            }
            if (walkState != null) walkState.enabled = false;

            List<int> feet = new List<int>();
            // Given names bypass the search: each trimmed name picks the first bone of that name,
            // fewer than two matches gives null, and LastDebug is left as it was.
            if (named != null && named.Length > 0)
            {
                foreach (string name in named)
                {
                    int i = bones.FindIndex(b => b.name == name.Trim());
                    if (i >= 0) feet.Add(i);
                }
                return feet.Count >= 2 ? new LegRig { Feet = feet.ConvertAll(i => bones[i].name).ToArray() } : null;
            }

            // first the bones that come near the ground, lowest of their chain, and not on a tail, head, neck or jaw
            float range = top - floor;
            // Example: floor 0 and top 2 give range 2, so a bone is planted when its lowest is
            // under 0.24 and planting when under 0.5; planted picks contacts, and planting bounds
            // how far up a leg the climb goes.
            Func<int, bool> planted = k => low[k] < floor + 0.12f * range;
            Func<int, bool> planting = k => low[k] < floor + 0.25f * range;
            List<int> contact = new List<int>();
            Func<Transform, bool> appendage = t =>
            {
                // Bones with these prefixes are always excluded; the loop below stops at the
                // grandparent or the root, so only the bone and its parent are checked by name.
                if (t.name.StartsWith("MCH-") || t.name.StartsWith("ORG-")) return true;
                for (Transform p = t; p != null && p != root && p != t.parent?.parent; p = p.parent)
                {
                    string n = p.name.ToLowerInvariant();
                    if (n.Contains("tail") || n.Contains("head") || n.Contains("neck") || n.Contains("jaw")) return true;
                }
                return false;
            };
            for (int i = 0; i < bones.Count; i++)
                if (planted(i) && !appendage(bones[i]))
                {
                    // A contact must have no planted bone beneath it, so a toe is taken over the
                    // foot above it.
                    bool inner = false;
                    for (int j = 0; j < bones.Count && !inner; j++)
                        inner = j != i && planted(j) && bones[j].IsChildOf(bones[i]);
                    if (!inner) contact.Add(i);
                }

            // Bone positions in root space, from the pose the last sample left.
            Vector3[] rest = new Vector3[bones.Count];
            float wMin = float.MaxValue, wMax = float.MinValue, dMin = float.MaxValue, dMax = float.MinValue;
            for (int i = 0; i < bones.Count; i++)
            {
                rest[i] = root.InverseTransformPoint(bones[i].position);
                wMin = Mathf.Min(wMin, rest[i].x); wMax = Mathf.Max(wMax, rest[i].x);
                dMin = Mathf.Min(dMin, rest[i].z); dMax = Mathf.Max(dMax, rest[i].z);
            }
            // 30% of the skeleton's larger horizontal extent; for example, 1 m wide and 3 m long
            // gives 0.9 m.
            float spread = 0.3f * Mathf.Max(wMax - wMin, dMax - dMin);
            // True when two contacts under t lie further apart than spread on the ground plane,
            // marking a hip or chest that joins two legs, where a climb must stop.
            Func<Transform, bool> split = t =>
            {
                List<Vector3> below = new List<Vector3>();
                foreach (int c in contact) if (bones[c].IsChildOf(t)) below.Add(rest[c]);
                for (int i = 0; i < below.Count; i++)
                    for (int j = i + 1; j < below.Count; j++)
                    {
                        Vector3 d = below[i] - below[j]; d.y = 0f;
                        if (d.magnitude > spread) return true;
                    }
                return false;
            };
            Func<string, bool> handLike = nm =>
            {
                string n = nm.ToLowerInvariant();
                return n.Contains("ankle") || n.Contains("foot") || n.Contains("hand") || n.Contains("paw")
                    || n.Contains("hoof") || n.Contains("wrist");
            };
            var diag = new System.Text.StringBuilder("floor " + floor.ToString("F3") + " top " + top.ToString("F3") + "; contacts:");
            foreach (int start in contact)
            {
                int b = start, handBone = -1;
                // Climb while the parent is a listed bone still in the planting band and none of
                // parent, grandparent and great-grandparent joins distant contacts; any of them
                // missing also stops it.
                for (;;)
                {
                    // handBone ends as the highest hand-like bone passed on the climb.
                    if (handLike(bones[b].name)) handBone = b;
                    Transform p = bones[b].parent; int up = p != null ? bones.IndexOf(p) : -1;
                    if (up < 0 || !planting(up) || split(p) || p.parent == null || split(p.parent)
                        || p.parent.parent == null || split(p.parent.parent)) break;
                    b = up;
                }
                // A hand-like name met on the way takes precedence over the topmost bone reached.
                if (handBone >= 0) b = handBone;
                Transform parent = bones[b].parent, gp = parent != null ? parent.parent : null;
                diag.Append(" " + bones[start].name + "->" + bones[b].name);
                // A foot needs a grandparent other than the root and a parent that joins no
                // distant contacts; two contacts climbing to the same bone add it once.
                if (gp != null && gp != root && !split(parent) && !appendage(bones[b]) && !feet.Contains(b))
                    feet.Add(b);
            }
            // each foot's mirror on the other side is a foot too
            foreach (int f in feet.ToArray())
            {
                // Mirrors are sought only for feet found by the climb, as the loop runs over a
                // copy; Replace swaps every occurrence, e.g. Foot.L gives Foot.R, and a mirror is
                // added only if it exists, is new and has a grandparent.
                string[][] sides = new[] { new[] { " L ", " R " }, new[] { ".L", ".R" }, new[] { "_L", "_R" },
                    new[] { "Left", "Right" }, new[] { "LF", "RF" }, new[] { "LB", "RB" }, new[] { "L_", "R_" } };
                foreach (string[] pair in sides)
                    for (int side = 0; side < 2; side++)
                    {
                        string nm = bones[f].name;
                        if (!nm.Contains(pair[side])) continue;
                        int o = bones.FindIndex(x => x.name == nm.Replace(pair[side], pair[1 - side]));
                        if (o >= 0 && !feet.Contains(o) && bones[o].parent != null && bones[o].parent.parent != null) feet.Add(o);
                    }
            }
            LastDebug = diag.ToString();
            // Fewer than two feet, even after mirroring, gives no rig.
            if (feet.Count < 2) return null;
            return new LegRig { Feet = feet.ConvertAll(i => bones[i].name).ToArray() };
        }

    }

    /// <summary>one animation's travel and speed, off the clip itself, for a model that did not record it</summary>
    public static class GaitProbe
    {
        /// <summary>
        /// The default Result, with zero Samples and Speed, is what Measure returns when it cannot
        /// judge the clip.
        /// </summary>
        public struct Result
        {
            public float Speed;        // m/s under the clip's own timing
            public float Contact;      // share of vertex samples that stayed on the ground
            /// <summary>
            /// How many on-ground vertex movements were gathered.
            /// </summary>
            public int Samples;
            public string RootBone;    // set when one bone carries the body
            public Vector3 RootDelta;  // that bone's local offset for one cycle
            public float Off;          // degrees the forward direction is turned about up
        }

        /// <summary>the clip against its own mesh in a probe; the displacement between successive samples
        /// of the vertices that stay on the ground, and the share of vertices that do</summary>
        public static Result Measure(GameObject inst, Animation anim, string clip, int n = 40)
        {
            Result none = new Result();
            AnimationState a = anim != null && clip != null ? anim[clip] : null;
            // A missing clip or one of zero length gives the empty result.
            if (a == null || a.length <= 0f) return none;
            SkinnedMeshRenderer[] rs = inst.GetComponentsInChildren<SkinnedMeshRenderer>();
            if (rs.Length == 0) return none;
            foreach (AnimationState s in anim) { s.enabled = false; s.weight = 0f; }
            a.enabled = true; a.weight = 1f;
            // the bone that moves furthest forward over the cycle, or the highest of those close to it, may carry the body
            Transform root = inst.transform, holder = null;
            Vector3 best = Vector3.zero, holderDelta = Vector3.zero;
            List<Transform> bones = new List<Transform>();
            foreach (SkinnedMeshRenderer r in rs) foreach (Transform b in r.bones) if (b != null && !bones.Contains(b)) bones.Add(b);
            Vector3[] at0 = new Vector3[bones.Count], at1 = new Vector3[bones.Count];
            a.normalizedTime = 0f;
            anim.Sample();
            // at0 is in the instance's space for measuring travel; at1 is in each bone's parent
            // space for RootDelta.
            for (int i = 0; i < bones.Count; i++) { at0[i] = root.InverseTransformPoint(bones[i].position); at1[i] = bones[i].localPosition; }
            // The end sample is taken at 0.999 of the cycle; dividing by 0.999 later stretches its
            // offset to one full cycle.
            a.normalizedTime = 0.999f;
            anim.Sample();
            Vector3[] delta = new Vector3[bones.Count];
            // best is the offset with the most forward (z) travel; it starts at zero, so when
            // nothing moves forward no holder is chosen.
            for (int i = 0; i < bones.Count; i++) { delta[i] = root.InverseTransformPoint(bones[i].position) - at0[i]; if (delta[i].z > best.z) best = delta[i]; }
            for (int i = 0; i < bones.Count; i++)
                if (delta[i].z > 0.9f * best.z && (holder == null || holder.IsChildOf(bones[i]))) { holder = bones[i]; holderDelta = bones[i].localPosition - at1[i]; }
            Mesh m = new Mesh();
            List<Vector3[]> samples = new List<Vector3[]>();
            Matrix4x4 toLocal = inst.transform.worldToLocalMatrix;
            // n+1 samples from 0 to 1 give n intervals; vertex j lines up across samples because
            // the renderers are baked in the same order each time.
            for (int i = 0; i <= n; i++)
            {
                a.normalizedTime = (float)i / n;
                anim.Sample();
                List<Vector3> v = new List<Vector3>();
                foreach (SkinnedMeshRenderer r in rs)
                {
                    r.BakeMesh(m);
                    // Each renderer's baked vertices are placed by its position and rotation, then
                    // brought into the instance's local space.
                    Matrix4x4 map = toLocal * Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                    foreach (Vector3 p in m.vertices) v.Add(map.MultiplyPoint3x4(p));
                }
                samples.Add(v.ToArray());
            }
            a.enabled = false;
            UnityEngine.Object.DestroyImmediate(m);
            // the body's spread up and down in the first sample, for how far above the lowest vertex a vertex still counts as on the ground
            float lo0 = float.MaxValue, hi0 = float.MinValue;
            foreach (Vector3 p in samples[0]) { lo0 = Mathf.Min(lo0, p.y); hi0 = Mathf.Max(hi0, p.y); }
            // Example: a body 2 m tall in the first sample gives a grace of 0.03 m, while at 0.2 m
            // tall the 0.005 m minimum applies.
            float grace = Mathf.Max(0.005f, 0.015f * (hi0 - lo0));
            List<float> fwd = new List<float>(), side = new List<float>();
            int still = 0, all = 0;
            // Seconds per interval.
            float span = a.length / n;
            for (int i = 0; i < n; i++)
            {
                Vector3[] v0 = samples[i], v1 = samples[i + 1];
                float lo = float.MaxValue, lo1 = float.MaxValue;
                foreach (Vector3 p in v0) lo = Mathf.Min(lo, p.y);
                foreach (Vector3 p in v1) lo1 = Mathf.Min(lo1, p.y);
                for (int j = 0; j < v0.Length; j++)
                {
                    all++;
                    // A vertex counts only if it is within grace of the lowest point in both
                    // samples of the interval, so a foot lifting or landing mid-interval is left
                    // out.
                    if (v0[j].y > lo + grace || v1[j].y > lo1 + grace) continue;
                    still++;
                    // Ground contacts stay put while the body walks, so they slide backwards in
                    // model space; negating makes forward walking positive.
                    fwd.Add(-(v1[j].z - v0[j].z) / span);
                    side.Add(-(v1[j].x - v0[j].x) / span);
                }
            }
            if (holder != null)
            {
                // a bone that carries the body forward by a tenth of its length or more: the clip is judged by that bone
                float ownFwd = 0f;
                // ownFwd is the furthest any vertex reaches along z in the first pose; a body
                // reaching 1 m needs the holder to travel over 0.1 m.
                foreach (Vector3 p in samples[0]) ownFwd = Mathf.Max(ownFwd, Mathf.Abs(p.z));
                if (best.z > 0.1f * ownFwd)
                {
                    // Contact and Off stay zero here; Speed is the holder's full-cycle travel over
                    // the clip length, e.g. 0.5 m in a 1 s clip gives about 0.5005 m/s.
                    Result h = new Result
                    {
                        RootBone = holder.name,
                        RootDelta = holderDelta / 0.999f,
                        Speed = best.z / 0.999f / a.length,
                        Samples = fwd.Count,
                    };
                    return h;
                }
            }
            // Fewer ground samples than intervals is too little to judge.
            if (fwd.Count < n) return none;
            fwd.Sort();
            // Speed is the 75th percentile of the sorted forward speeds, held at zero or above;
            // Contact is the share of all vertex-interval pairs found on the ground.
            Result r2 = new Result { Speed = Mathf.Max(0f, fwd[(int)(fwd.Count * 0.75f)]), Contact = (float)still / all, Samples = fwd.Count };
            // the clip walks sideways or backwards when the ground vertices move clearly more that way than forwards
            float Fast(List<float> xs, float sign)
            {
                // The 75th percentile after multiplying by sign, so a sign of -1 reads the fastest
                // movement the other way.
                List<float> take = xs.ConvertAll(v => sign * v);
                take.Sort();
                return take[(int)(take.Count * 0.75f)];
            }
            // sideways is read from fwd negated, so it measures backward travel; among equals
            // Speed before the clamp.
            float left = Fast(side, 1f), right = Fast(side, -1f), sideways = Fast(fwd, -1f), among = fwd[(int)(fwd.Count * 0.75f)];
            // Example: Speed 0.1 with left 0.6 and right -0.5 gives 90; the backward case needs
            // sideways above 0.05 and among below zero.
            if (left > 4f * r2.Speed && right < 0f) r2.Off = 90f;
            else if (right > 4f * r2.Speed && left < 0f) r2.Off = -90f;
            else if (sideways > 0.05f && among < 0f) r2.Off = 180f;
            return r2;
        }
    }
}
