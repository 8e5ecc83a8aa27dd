/*
 * Holds the static settings, asset and perch caches, stopwatches and migration lookup that every
 * FaunaWorld instance shares, along with the nested types that describe how animals are drawn and
 * tracked. Visual groups a model's mesh parts, animation clip names, pooled close-range models and
 * pre-baked Flip cycles. LiveHerd ties a species on a body to an ecosystem member and per-animal
 * sampling arrays, optionally with a fish school or bird flock, and Swarm gathers Migrant entries
 * under one migration definition and bearing. AddArea turns a center in degrees and a surface radius
 * into a unit direction plus angular-radius cosine and appends it to a Builder's list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using KerbinFauna.Logic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KerbinFauna
{
    public sealed partial class FaunaWorld : MonoBehaviour
    {
        internal static double PhotoScience = 1.0;

        /// <summary>
        /// Defaults for the settings; because they are static, every FaunaWorld instance shares
        /// them rather than holding its own.
        /// </summary>
        static bool faunaOn = true, shadows = true, hearing = true, birdShadows = true;
        static bool swarmShadows = true;
        /// <summary>
        /// With these defaults despawnRadius (3500) sits 1000 beyond spawnRadius (2500), exactly
        /// one cellSize.
        /// </summary>
        static double cellSize = 1000, spawnRadius = 2500, despawnRadius = 3500,
               nearRange = 150, vesselFleeSpeed = 3, densityScale = 1;
        static int maxAnimals = 1200, groundSamplesPerFrame = 24, drawLayer = 15, nearMax = 30;
        /// <summary>
        /// Uses ordinal ignore-case comparison, so strings that differ only in letter case count as
        /// the same entry.
        /// </summary>
        static HashSet<string> disabledBodies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys follow the same case-insensitive rule as disabledBodies.
        /// </summary>
        static readonly Dictionary<string, AssetBundle> bundles =
            new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        internal static readonly Stopwatch UpdateClock = new Stopwatch();
        internal static readonly Stopwatch[] Clock = { new Stopwatch(), new Stopwatch(), new Stopwatch(), new Stopwatch() };
        internal static readonly List<string> MissInfo = new List<string>();

        // Perch points are baked once per tree mesh and shared by every flock that uses that mesh.
        static readonly Dictionary<Mesh, Vector3[]> bakedPerches = new Dictionary<Mesh, Vector3[]>();

        static readonly Dictionary<SpeciesDef, MigrationDef> migrationDefs =
            new Dictionary<SpeciesDef, MigrationDef>();

        /// <summary>
        /// AddArea takes this struct by ref, so it reads the caller's Body directly; Declared is a
        /// reference, so added entries land in the caller's list either way.
        /// </summary>
        struct Builder
        {
            public List<double[]> Declared;
            public CelestialBody Body;
        }

        // A circular area on the body's surface: the unit direction of its center and the cosine of
        // its angular radius, in the body's own frame.
        static void AddArea(double qLat, double qLon, double radius, ref Builder b)

        {
            // Degrees to radians, for example qLat 60 gives la1 of about 1.047.
            double la1 = qLat * (Math.PI / 180), lo1 = qLon * (Math.PI / 180);
            // The first three values are the center's unit vector, with x and y from longitude and
            // z from latitude. The fourth treats radius as a distance along the surface, so radius
            // 60000 on a body of radius 600000 spans 0.1 rad and stores cos 0.1, about 0.995. A
            // direction falls within the area when its dot product with the center is at least
            // that value.
            b.Declared.Add(new double[] {
                Math.Cos(la1) * Math.Cos(lo1), Math.Cos(la1) * Math.Sin(lo1), Math.Sin(la1),
                Math.Cos(radius / b.Body.Radius)
            });
        }

        sealed class DrawPart
        {
            public Mesh mesh;
            public Material[] mats;
            public Matrix4x4 local;     // mesh space -> visual space
            public bool instanced;
        }

        sealed class Visual
        {
            public GameObject prefab;
            public string idle, walk, run, rest, alert, graze, eat, fly, glide;
            public string takeoff, land, swim;
            public string stalk;
            public readonly List<DrawPart> parts = new List<DrawPart>();
            public Matrix4x4 fix = Matrix4x4.identity;
            public double walkClipSpeed = 1.3, runClipSpeed = 10;
            public float flapPlay = 1, restHold = -1, standPhase;
            public readonly Dictionary<string, KeyValuePair<string, Vector3>> rootMotion =
                new Dictionary<string, KeyValuePair<string, Vector3>>();
            public readonly List<Matrix4x4> draw = new List<Matrix4x4>();
            public readonly Stack<NearModel> pool = new Stack<NearModel>();
            public readonly Dictionary<string, Flip> flips = new Dictionary<string, Flip>();
        }

        // A pre-baked animation cycle: a clip posed at evenly spaced times, as parts and their matrices.
        sealed class Flip
        {
            public float length;
            public List<DrawPart>[] frames;
            public List<Matrix4x4>[] draw;
        }
        sealed class NearModel
        {
            public GameObject go;
            public Animation anim;
            public string clip;
            public Dictionary<string, Transform> rootBones;
            public bool seen = true;
        }

        sealed class LiveHerd
        {
            public SpeciesDef sp;
            public CelestialBody body;
            public string key;
            public double lat0, lon0;     // display center in the body's own frame
            /// <summary>
            /// Reads through member, so member must be assigned before herd is used.
            /// </summary>
            public Herd herd { get { return member.Herd; } }
            public Ecosystem.Member member;
            public float grow = 1f;

            public double[] ground;
            public double[] sampledX, sampledY, slopeX, slopeY, sampledT;
            public float[] shownAlt;
            public NearModel[] near;      // close animals that have a model
            public float[] phase;         // per-animal walk-cycle phase
            public FishSchool school;
            public BirdFlock flock;
        }

        sealed class Migrant { public double lat, lon; public LiveHerd frame; public BirdFlock flock; }

        sealed class Swarm
        {
            public SpeciesDef sp;
            public MigrationDef def;
            public CelestialBody body;
            public double bearing;
            public Migrant[] flocks;
        }

        internal struct Subject
        {
            public SpeciesDef sp;
            public Vector3d at;
            public double size;
            public bool alert;
            public Moment moment;
        }
    }
}
