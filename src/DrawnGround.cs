/*
 * Finds the rendered terrain height and surface normal under a latitude and longitude by casting a
 * ray from the body centre against the triangles of the built terrain quads. Sample turns the
 * point into a direction in the root quads' parent frame and takes the root quad most aligned with
 * it. It descends to a leaf and hands that leaf, then its neighbours, to Hit, which tests grid
 * cells outward from a starting cell with Ray. Tree walks the same quad tree to build a diagnostic
 * line, and the static counters and strings tally how lookups end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbinFauna
{
    // Ground under any point, by RAY INTERSECTION with the vertex grid of the terrain quads.
    // The root quad nearest the direction is found first, then the leaf whose cell holds it.
    // If the ray misses that leaf, the leaves next to it are tried.
    internal static class DrawnGround
    {
        // Diagnostics: how this resolves in practice, and why it sometimes does not.
        public static int Hits, Rescued, NoPqs, NoQuad, Missed;
        public static string LastMiss = "", LastHit = "";

        /// <summary>
        /// Returns false with alt 0 and a zero normal when no ground is found; alt is measured from
        /// the PQS sphere's radius, and normal is a unit vector in world space.
        /// </summary>
        public static bool Sample(CelestialBody b, double lat, double lon, out double alt, out Vector3d normal)
        {
            alt = 0;
            normal = Vector3d.zero;
            var pqs = b.pqsController;
            if (pqs == null || pqs.quads == null) { NoPqs++; return false; }

            Vector3d wp = b.GetWorldSurfacePosition(lat, lon, 0);
            // The frame the quads are built in is the parent of the root quads.
            var frame = Frame(pqs);
            if (frame == null) { NoPqs++; return false; }
            // The direction is taken into the local frame of the quads' parent, the same frame Hit
            // casts in.
            Vector3d up = ((Vector3d)frame.InverseTransformDirection((wp - b.position).normalized)).normalized;
            var q = Nearest(pqs.quads, up);
            if (q == null) { NoQuad++; return false; }
            // Dividing by the dot product scales the direction so that its dot with the root
            // quad's positionPlanePosition is exactly 1; Leaf compares this point with the
            // children's plane positions.
            Vector3d onFace = up / Vector3d.Dot(up, q.positionPlanePosition);
            q = Leaf(q, onFace);
            if (q == null) { NoQuad++; return false; }

            // Where the ray actually falls on that leaf.
            int missed = Missed;
            if (Hit(b, q, up, frame, out alt, out normal)) return true;

            // Not within the quad itself: try the leaves around it as well.
            foreach (var lin in new[] { q.north, q.south, q.east, q.west })
            {
                // Each neighbour is descended to its own leaf at the same point; a neighbour that
                // lands back on q is skipped.
                var lq = lin != null ? Leaf(lin, onFace) : null;
                // Hit adds to Missed whenever its rings find no triangle, so a neighbour's success
                // puts back the count from before this lookup.
                if (lq != null && lq != q && Hit(b, lq, up, frame, out alt, out normal)) { Missed = missed; return true; }
            }
            return false;
        }

        // The quad tree under a body's surface point, for the diagnosis bar: how many quads,
        // how many visible, how deep the subdivision goes, the nearest visible quad, and the
        // path of nearest quads from the root down.
        public static string Tree(CelestialBody b, double lat, double lon)
        {
            var pqs = b.pqsController;
            var frame = Frame(pqs);
            if (frame == null) return "tree: no terrain quads";
            Vector3d wp = b.GetWorldSurfacePosition(lat, lon, 0);
            Vector3d up = ((Vector3d)frame.InverseTransformDirection((wp - b.position).normalized)).normalized;

            // Every quad under the roots is counted with an explicit stack. Among the visible
            // ones, it keeps the quad whose positionPlanetRelative has the largest dot with the
            // direction.
            int deepest = 0, visible = 0, n = 0;
            PQ under = null; double underDot = -2;
            var work = new Stack<PQ>();
            foreach (var root in pqs.quads) if (root != null) work.Push(root);
            while (work.Count > 0)
            {
                var q = work.Pop();
                n++;
                deepest = Math.Max(deepest, q.subdivision);
                if (q.isVisible)
                {
                    visible++;
                    double d = Vector3d.Dot(q.positionPlanetRelative, up);
                    if (d > underDot) { underDot = d; under = q; }
                }
                if (q.subNodes != null) foreach (var c in q.subNodes) if (c != null) work.Push(c);
            }

            // The descent: root and children each by nearest against the direction.
            var g = Nearest(pqs.quads, up);
            string path = "";
            while (g != null)
            {
                // Each step writes the subdivision level, then S if subdivided, V if visible and n
                // if subNodes is null, e.g. "0S 1S 2V ".
                path += g.subdivision + (g.isSubdivided ? "S" : "") + (g.isVisible ? "V" : "") + (g.subNodes == null ? "n" : "") + " ";
                if (!g.isSubdivided || g.subNodes == null) break;
                // Unlike Sample's descent through Leaf, this takes the child with the largest dot
                // product, so the two paths can differ.
                g = Nearest(g.subNodes, up);
            }
            return "tree: " + n + " quads, " + visible + " visible, deepest subdiv " + deepest + ", maxLevel " + pqs.maxLevel + "; nearest visible quad subdiv " + (under != null ? under.subdivision + " dot " + underDot.ToString("F7") : "-") + "; descent path " + path;
        }

        // The leaf on this direction: the child whose cell holds it.
        private static PQ Leaf(PQ q, Vector3d onFace)
        {
            while (q.isSubdivided && q.subNodes != null)
            {
                PQ next = null; double nearest = double.MaxValue;
                foreach (var c in q.subNodes)
                {
                    if (c == null) continue;
                    var d = onFace - c.positionPlanePosition;
                    double m = Math.Max(Math.Abs(d.x), Math.Max(Math.Abs(d.y), Math.Abs(d.z)));
                    if (m < nearest) { nearest = m; next = c; }
                }
                if (next == null) break;
                q = next;
            }
            return q;
        }

        /// <summary>
        /// The quad with the largest dot product with dir wins; nulls are skipped, and an empty or
        /// all-null array gives null.
        /// </summary>
        private static PQ Nearest(PQ[] qs, Vector3d dir)
        {
            PQ best = null; double bestDot = double.MinValue;
            foreach (var q in qs)
            {
                if (q == null) continue;
                double d = Vector3d.Dot(q.positionPlanetRelative, dir);
                if (d > bestDot) { bestDot = d; best = q; }
            }
            return best;
        }

        // The parent of the root quads; null without a terrain controller or its quads.
        private static Transform Frame(PQS pqs)
        {
            if (pqs == null || pqs.quads == null) return null;
            foreach (PQ q in pqs.quads)
                if (q != null && q.transform.parent != null) return q.transform.parent;
            return null;
        }

        // The ray against one quad's vertex grid: the cell under the ray first, then the rings
        // of cells around it. Cell (x,y) is two triangles, split along the diagonal between
        // G[x+1+y*s] and G[x+(y+1)*s].
        private static bool Hit(CelestialBody b, PQ q, Vector3d u, Transform frame, out double alt, out Vector3d normal)
        {
            alt = 0;
            normal = Vector3d.zero;
            Vector3[] v = q.verts;
            // Vertex (x,y) is v[x + y*s], so the grid has s-1 cells per side.
            int s = PQS.cacheSideVertCount;
            PQS root = q.sphereRoot;
            // The ray starts at the body centre, in the quad's vertex frame.
            Vector3d off = -q.positionPlanet;
            if (!q.isBuilt || v == null || v.Length < s * s) { NoQuad++; return false; }
            Vector3d o0 = (Vector3d)v[0];
            Vector3d e1 = (Vector3d)v[s - 1] - o0;
            Vector3d e2 = (Vector3d)v[(s - 1) * s] - o0;
            // Where u meets the plane through the first corner, relative to that corner:
            // it picks the starting cell.
            Vector3d w = off + u * Vector3d.Dot(o0 - off, u) - o0;
            e1 -= u * Vector3d.Dot(e1, u);
            e2 -= u * Vector3d.Dot(e2, u);
            double a11 = Vector3d.Dot(e1, e1), a12 = Vector3d.Dot(e1, e2), a22 = Vector3d.Dot(e2, e2);
            // This is the Gram determinant of the edges projected across the ray; zero or less
            // means they line up and no cell can be picked.
            double det = a11 * a22 - a12 * a12;
            if (det <= 0) { Missed++; return false; }
            double wx = Vector3d.Dot(w, e1), wy = Vector3d.Dot(w, e2);
            // This line and the next solve w = a·e1 + b·e2 for the fractions a and b across the
            // grid, then scale them to a cell. With s = 5, a = 0.6 gives (int)2.4 = 2, and a = 1.0
            // gives 4, which is clamped to the last cell, 3.
            int x0 = Mathf.Clamp((int)((wx * a22 - wy * a12) / det * (s - 1)), 0, s - 2);
            int y0 = Mathf.Clamp((int)((wy * a11 - wx * a12) / det * (s - 1)), 0, s - 2);
            // Rings 0-1 count as hits, ring 2 as rescues.
            for (int ring = 0; ring <= 2; ring++)
            {
                for (int y = y0 - ring; y <= y0 + ring; y++)
                {
                    for (int x = x0 - ring; x <= x0 + ring; x++)
                    {
                        if (x < 0 || y < 0 || x > s - 2 || y > s - 2) continue;
                        // Only cells exactly ring steps away on the larger axis are tested. Inner
                        // cells were already tried, and cells off the grid were skipped by the
                        // line above.
                        if (Math.Max(Math.Abs(x - x0), Math.Abs(y - y0)) != ring) continue;
                        int i = x + y * s;
                        double d; Vector3d n;
                        if (Ray(off, u, (Vector3d)v[i], (Vector3d)v[i + s], (Vector3d)v[i + 1], out d, out n) ||
                            Ray(off, u, (Vector3d)v[i + 1], (Vector3d)v[i + s], (Vector3d)v[i + s + 1], out d, out n))
                        {
                            if (ring <= 1) Hits++; else Rescued++;
                            // LastHit is rebuilt while Hits stands at 1, 401, 801 and so on; a
                            // rescue leaves Hits unchanged, so it can rebuild it too.
                            if (Hits % 400 == 1)
                            {
                                var lp = (Vector3d)q.transform.localPosition;
                                LastHit = "h " + d.ToString("F1") + ", alt " + (d - root.radius).ToString("F2") +
                                    ", pqs.radius " + root.radius.ToString("F1") + ", body.Radius " + b.Radius.ToString("F1") +
                                    ", |localPosition| " + lp.magnitude.ToString("F1") + ", |positionPlanet| " + q.positionPlanet.magnitude.ToString("F1") +
                                    ", |lp+v[mid]| " + (lp + (Vector3d)v[s * s / 2]).magnitude.ToString("F1") +
                                    ", |positionPlanet+v[mid]| " + (q.positionPlanet + (Vector3d)v[s * s / 2]).magnitude.ToString("F1") +
                                    ", lp dir dot " + Vector3d.Dot(lp.normalized, q.positionPlanetRelative).ToString("F6") +
                                    ", parent " + (q.transform.parent != null ? q.transform.parent.name : "-") + ", subdiv " + q.subdivision;
                            }
                            // u is a unit vector from the centre, so d is the ground point's
                            // distance from the centre.
                            alt = d - root.radius;
                            normal = ((Vector3d)frame.TransformDirection(n)).normalized;
                            return true;
                        }
                    }
                }
            }
            Missed++;
            // LastMiss is written only on the 1st, 501st and so on miss.
            if (Missed % 500 == 1)
                LastMiss = "subdiv " + q.subdivision + ", leaf " + !q.isSubdivided + ", dir.dot " + Vector3d.Dot(q.positionPlanetRelative, u).ToString("F6") +
                    ", quad localPosition " + q.transform.localPosition.ToString("F0") + ", positionPlanet " + ((Vector3)q.positionPlanet).ToString("F0") +
                    ", v0 " + v[0].ToString("F1") + ", cell " + x0 + "," + y0;
            return false;
        }

        /// <summary>
        /// Möller-Trumbore ray-triangle test: uu and vv are the crossing point's barycentric
        /// coordinates, and h is its distance along u from o.
        /// </summary>
        private static bool Ray(Vector3d o, Vector3d u, Vector3d a, Vector3d b, Vector3d c, out double h, out Vector3d n)
        {
            h = 0; n = Vector3d.zero;
            Vector3d ab = b - a, ac = c - a;
            Vector3d p = Vector3d.Cross(u, ac);
            double det = Vector3d.Dot(ab, p);
            if (Math.Abs(det) < 1e-12) return false;
            double inv = 1 / det;
            Vector3d t = o - a;
            double uu = Vector3d.Dot(t, p) * inv;
            // The 1e-6 slack keeps a ray exactly on a shared edge from slipping between two
            // triangles.
            if (uu < -1e-6 || uu > 1.000001) return false;
            Vector3d qv = Vector3d.Cross(t, ab);
            double vv = Vector3d.Dot(u, qv) * inv;
            if (vv < -1e-6 || uu + vv > 1.000001) return false;
            h = Vector3d.Dot(ac, qv) * inv;
            n = Vector3d.Cross(ab, ac).normalized;
            // The normal is flipped to point along u, outward, whatever the vertex winding.
            if (Vector3d.Dot(n, u) < 0) n = -n;
            return true;
        }
    }
}
