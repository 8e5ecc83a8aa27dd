/*
 * Checks movement and rendering helpers: flushed flocks, fish schools, swarm migration, finding
 * feet on a skeleton, and sampling the drawn terrain. HerdOf flies a craft only to load species
 * stats, then builds and settles a free-standing Herd that the tests step by hand in 0.05 s steps.
 * The skeleton and quad tests build their own GameObjects and need no species.
 */
using System;
using System.Linq;
using KerbinFauna.Example;
using KerbinFauna.Logic;
using UnityEngine;
using Xunit;

namespace KerbinFauna.Tests
{
    // Without compute shaders the code draws fliers and swimmers as herds; these follow that path.
    public class VisualTests
    {
        static Herd HerdOf(string species, int n)
        {
            FaunaWorld w = Host.Fly(0, 0.1);
            var h = new Herd(w.TestSpecies(species).Stats, n, 5, 0);
            h.Settle();
            return h;
        }

        [Fact]
        public void AFlushedFlockFliesAndComesDown()
        {
            Herd birds = HerdOf("flitter", 20);
            // Threatening 10 m from the first bird flushes the flock, so after 5 s at least one
            // bird must be in the air. The loop then runs up to 300 s until every bird has landed.
            birds.Threaten(birds.A[0].X + 10, birds.A[0].Y, 5, 50);
            double t = 0;
            for (; t < 5; t += 0.05) birds.Step(0.05, t);
            Assert.Contains(birds.A, a => Herd.Airborne(a));
            for (; t < 300 && birds.A.Any(a => Herd.Airborne(a)); t += 0.05) birds.Step(0.05, t);
            Assert.DoesNotContain(birds.A, a => Herd.Airborne(a));
        }

        [Fact]
        public void ASchoolKeepsTogether()
        {
            Herd fish = HerdOf("lumenfin", 60);
            for (double t = 0; t < 120; t += 0.05) fish.Step(0.05, t);
            double cx = fish.A.Average(a => a.X), cy = fish.A.Average(a => a.Y);
            // After two minutes every fish lies within twice the species' Spread of the school's
            // mean position.
            Assert.All(fish.A, a => Assert.True(Herd.Dist(a.X - cx, a.Y - cy) < 2 * fish.S.Spread));
        }

        [Fact]
        public void AMigrationFliesTowardTheEquatorButNotAtIt()
        {
            FaunaWorld w = Host.Fly(0, 0.3);
            // Here the flitter is already at the equator and striders have no migration flock, so
            // both calls refuse and end with their reason.
            Assert.EndsWith("is at the equator here)", w.TestMigrate("flitter", Host.Craft.GetWorldPos3D(), 600, 0));
            Assert.EndsWith("has no migrationFlock)", w.TestMigrate("strider", Host.Craft.GetWorldPos3D(), 600, 0));
            w = Host.Fly(25, 0.3);
            Vector3d craft = Host.Craft.GetWorldPos3D();
            Assert.Equal("swarm sent", w.TestMigrate("flitter", craft, 600, 0));
            Vector3d before = w.TestSwarmFlock(0, craft);
            Host.Frames(10);
            Vector3d after = w.TestSwarmFlock(0, craft);
            Assert.Equal(90, (after - before).magnitude, 0);                  // 9 m/s for 10 s
            // Latitude must fall, so a swarm sent from the north flies toward the equator.
            Assert.True(Host.Kerbin.GetLatitude(after) < Host.Kerbin.GetLatitude(before));
        }

        static Transform Bone(string name, Transform parent, float x, float y, float z)
        {
            Transform t = new GameObject(name).transform;
            // SetParent with false keeps the local values, and the position is then set in world
            // terms as an offset from the parent.
            t.SetParent(parent, false);
            t.position = parent.position + new Vector3(x, y, z);
            return t;
        }

        [Fact]
        public void TheFeetAreFoundOnASkeletonAndNotOnTheTail()
        {
            GameObject probe = new GameObject("probe");
            Transform spine = Bone("Spine", probe.transform, 0, 1, 0);
            var bones = new System.Collections.Generic.List<Transform> { spine };
            // Four legs, front and back on each side, each end in a foot at height 1 - 0.5 - 0.48
            // = 0.02. The tail tip sits at 1 - 0.1 - 0.85 = 0.05, nearly as low, so height alone
            // cannot tell feet from the tail.
            foreach (var (side, x) in new[] { ("L", -0.3f), ("R", 0.3f) })
                foreach (var (end, z) in new[] { ("Front", 0.8f), ("Back", -0.8f) })
                {
                    Transform leg = Bone("Leg" + end + "." + side, spine, x, -0.5f, z);
                    bones.Add(leg);
                    bones.Add(Bone("Foot" + end + "." + side, leg, 0, -0.48f, 0));
                }
            Transform tail = Bone("Tail", spine, 0, -0.1f, -1);
            bones.Add(tail);
            bones.Add(Bone("TailTip", tail, 0, -0.85f, -0.5f));
            probe.AddComponent<SkinnedMeshRenderer>().bones = bones.ToArray();

            // With no names given, Detect must find exactly the four foot bones.
            LegRig rig = LegRig.Detect(probe, null, null, null);
            Assert.Equal(new[] { "FootBack.L", "FootBack.R", "FootFront.L", "FootFront.R" }, rig.Feet.OrderBy(f => f, StringComparer.Ordinal));
            Assert.Null(LegRig.Detect(probe, null, null, new[] { "FootFront.L", "Nothing" }));   // fewer than two named feet
            Assert.Equal(0f, LegRig.StandPhase(probe, probe.AddComponent<Animation>(), "walk", "FootFront.L, FootBack.L"));   // no such clip
        }

        // A built quad of 15 x 15 vertices 100 m above the sphere, over latitudes and longitudes lat0..lat0+0.01, lon0..lon0+0.01.
        static PQ Quad(CelestialBody b, PQS pqs, double lat0, double lon0)
        {
            PQ q = new GameObject("quad").AddComponent<PQ>();
            q.transform.SetParent(b.transform, false);
            q.sphereRoot = pqs;
            q.isBuilt = true;
            // The quad centre is placed at the midpoint of its square at height 0, and each vertex
            // is stored relative to that centre.
            q.positionPlanePosition = q.positionPlanetRelative = Vector3.right;
            q.positionPlanet = b.GetWorldSurfacePosition(lat0 + 0.005, lon0 + 0.005, 0) - b.position;
            int s = PQS.cacheSideVertCount;
            q.verts = new Vector3[s * s];
            // Vertex x + y * s steps longitude along x and latitude along y, each by 0.01 / (s -
            // 1), at 100 m above the sphere.
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                    q.verts[x + y * s] = (Vector3)(b.GetWorldSurfacePosition(lat0 + 0.01 * y / (s - 1), lon0 + 0.01 * x / (s - 1), 100) - b.position - q.positionPlanet);
            return q;
        }

        [Fact]
        public void TheDrawnGroundIsFoundOnItsQuadOrTheNextAndNowhereElse()
        {
            CelestialBody b = new GameObject("body").AddComponent<CelestialBody>();
            b.pqsController = b.gameObject.AddComponent<PQS>();
            b.pqsController.radius = b.Radius;
            // Only west is listed as a root quad, and east is reachable only through west.east, so
            // a hit on east proves the neighbour is searched.
            PQ west = Quad(b, b.pqsController, 0, -0.01), east = Quad(b, b.pqsController, 0, 0);
            west.east = east;
            b.pqsController.quads = new[] { west };

            // A point inside west gives the 100 m of its vertices and a normal almost parallel to
            // the sphere's up there.
            Assert.True(DrawnGround.Sample(b, 0.004, -0.004, out double alt, out Vector3d normal));
            Assert.Equal(100, alt, 1);
            Assert.True(Vector3d.Dot(normal, b.GetSurfaceNVector(0.004, -0.004)) > 0.999);
            Assert.True(DrawnGround.Sample(b, 0.004, 0.006, out alt, out _));    // off the root quad: its east neighbour
            Assert.Equal(100, alt, 1);
            Assert.False(DrawnGround.Sample(b, 0.5, 0.5, out _, out _));        // under no quad
        }
    }
}
