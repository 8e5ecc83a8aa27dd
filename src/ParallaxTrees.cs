/*
 * Reads Parallax's scatter collision data by reflection, so tree meshes and their placements near
 * a point can be handed out with no compile-time link to Parallax. Init looks up the types and
 * fields once, keeps the outcome and logs it. Near calls Init first and returns an empty list
 * whenever that failed. Otherwise it walks each collision entry, turns every object's quad-local
 * position, spin and scale into a world matrix, and keeps the list sorted nearest first. Seen
 * holds a summary of the last pass that completed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KerbinFauna
{
    /// <summary>the Parallax scatters' collision data, read by reflection: the fields are looked up once
    /// and read thereafter. Without Parallax the list is empty and nothing else changes.</summary>
    internal static class ParallaxTrees
    {
        /// <summary>
        /// tried makes the lookup run once even when it fails; ok is its result.
        /// </summary>
        static bool tried, ok;
        static FieldInfo fData, fQuadSystem, fQuad, fLocal, fDisposed, fIndex, fScatters, fRenderer, fMesh, fDist, fAlign, fPos, fScale, fRot;

        static bool Init()
        {
            if (tried) return ok;
            tried = true;
            try
            {
                Type cm = null;
                // The first loaded assembly that defines Parallax.CollisionManager is used, and
                // the other types are taken from that same assembly.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if ((cm = a.GetType("Parallax.CollisionManager", false)) != null) break;
                if (cm == null) return false;
                Assembly asm = cm.Assembly;
                Type collider = asm.GetType("Parallax.ScatterColliderData");
                Type quad = asm.GetType("Parallax.ScatterSystemQuadData");
                Type scatter = asm.GetType("Parallax.Scatter");
                Type renderer = asm.GetType("Parallax.ScatterRenderer");
                Type dist = asm.GetType("Parallax.DistributionParams");
                Type trans = asm.GetType("Parallax.PositionData");
                // A type missing from that assembly makes its GetField throw, which the catch
                // turns into ok = false.
                fData = cm.GetField("collisionData");
                fScatters = cm.GetField("collideableScatters");
                fQuadSystem = collider.GetField("scatterSystemQuad");
                fLocal = collider.GetField("quadLocalData");
                fDisposed = collider.GetField("disposed");
                fIndex = collider.GetField("collideableScattersIndex");
                fQuad = quad.GetField("quad");
                fRenderer = scatter.GetField("renderer");
                fMesh = renderer.GetField("meshLOD1");
                fDist = scatter.GetField("distributionParams");
                fAlign = dist.GetField("alignToTerrainNormal");
                fPos = trans.GetField("localPos");
                fScale = trans.GetField("localScale");
                fRot = trans.GetField("rotation");
                ok = fData != null && fScatters != null && fQuadSystem != null && fLocal != null
                    && fDisposed != null && fIndex != null && fQuad != null && fRenderer != null
                    && fMesh != null && fDist != null && fAlign != null && fPos != null && fScale != null && fRot != null;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[KerbinFauna] Parallax trees not readable: " + e.Message);
                ok = false;
            }
            UnityEngine.Debug.Log("[KerbinFauna] Parallax trees " + (ok ? "readable: flocks can land in them" : "not found: flocks land on the ground"));
            return ok;
        }

        /// <summary>the meshes of Parallax's collideable scatters and where they stand, within the radius
        /// of the centre, ordered nearest first.</summary>
        public static List<KeyValuePair<Mesh, Matrix4x4>> Near(Vector3 centre, float radius)
        {
            var list = new List<KeyValuePair<Mesh, Matrix4x4>>();
            var key = new List<float>(); // their distances from the centre in the same order, to keep the list sorted
            if (!Init()) return list;
            try
            {
                // Both are read as static fields, hence the null instance.
                Array scatters = (Array)fScatters.GetValue(null);
                System.Collections.IEnumerable data = fData.GetValue(null) as System.Collections.IEnumerable;
                if (data == null || scatters == null) return list;
                int all = 0, live = 0;
                float near = float.MaxValue;
                foreach (object st in data)
                {
                    all++;
                    if ((bool)fDisposed.GetValue(st)) continue;
                    // Each entry names its scatter by index into collideableScatters.
                    object sc = scatters.GetValue((int)fIndex.GetValue(st));
                    object dp = fDist.GetValue(sc);
                    // Scatters whose alignToTerrainNormal reads 1 are left out.
                    if ((int)fAlign.GetValue(dp) == 1) continue;
                    Mesh mesh = fMesh.GetValue(fRenderer.GetValue(sc)) as Mesh;
                    PQ pq = fQuad.GetValue(fQuadSystem.GetValue(st)) as PQ;
                    if (mesh == null || pq == null) continue;
                    Transform t = pq.gameObject.transform;
                    var lr = (System.Collections.IEnumerable)fLocal.GetValue(st);
                    // rot turns the quad's local up onto the direction from the sphere root to the
                    // quad, so objects stand along that direction.
                    var rot = Quaternion.FromToRotation(Vector3.up, t.InverseTransformDirection((t.position - pq.sphereRoot.transform.position).normalized));
                    bool head = true; // first object of the quad: when it is out of reach the quad is skipped, otherwise the quad counts a thousand
                    foreach (object ld in lr)
                    {
                        // The reach test allows radius plus 1500 m. Example: 37 quads of which 5
                        // pass leave all at 37 + 5000 = 5037, which Seen splits back into 37 and
                        // 5.
                        if (head) { if ((t.TransformPoint((Vector3)fPos.GetValue(ld)) - centre).magnitude > radius + 1500f) break; head = false; all += 1000; }
                        Vector3 local = (Vector3)fPos.GetValue(ld);
                        float d = (t.TransformPoint(local) - centre).magnitude;
                        live++;
                        if (d < near) near = d;
                        // Objects outside the radius still count toward live and the nearest
                        // distance.
                        if (d > radius) continue;
                        // Quad transform, then the object's local position, the upright turn
                        // followed by its spin in degrees about up, then its local scale.
                        Matrix4x4 m = t.localToWorldMatrix
                            * Matrix4x4.TRS(local, rot * Quaternion.AngleAxis((float)fRot.GetValue(ld), Vector3.up), (Vector3)fScale.GetValue(ld));
                        // BinarySearch gives the complement of the insertion point when d is
                        // absent; inserting into key and list at the same index keeps them
                        // parallel and sorted.
                        int i = key.BinarySearch(d); if (i < 0) i = ~i;
                        key.Insert(i, d); list.Insert(i, new KeyValuePair<Mesh, Matrix4x4>(mesh, m));
                    }
                }
                Seen = (all % 1000) + " quads with collideable data, " + (all / 1000) + " in reach, " + live + " objects on those, nearest " + near.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " m";
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[KerbinFauna] Parallax trees: " + e.Message); list.Clear(); }
            // A failure partway through clears the list, so a caller gets all the meshes found or
            // none, and Seen keeps its earlier text.
            return list;
        }
        /// <summary>
        /// Empty until a pass completes.
        /// </summary>
        public static string Seen = "";
    }
}
