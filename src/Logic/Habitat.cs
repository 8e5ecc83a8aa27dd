/*
 * Plain settings holders for the species registry, filled from configuration with the defaults
 * shown. Habitat places a species on one body with biome sets, density, and altitude and latitude
 * limits. SpeciesDef gathers what is known of a species before it has a mesh. Names turns a
 * comma-separated list into the string sets both classes use.
 */
using System;
using System.Collections.Generic;

namespace KerbinFauna.Logic
{
    /// Where a species lives: a body, and the ground it can stand on there
    public sealed class Habitat
    {
        public string Body;
        public HashSet<string> Tags = Names(null);           // KSP biome names
        public HashSet<string> Biomes = Names(null);
        public double Density = 0.1;
        public double MinAltitude = -1e9, MaxAltitude = 1e9;  // metres above sea level
        public double MaxLatitude = 90;                       // degrees either way
        public double MinLatitude;                             // degrees either way

        /// <summary>
        /// Null or empty input gives an empty set; each piece passes through Catalogue.Norm and
        /// pieces that come out empty are dropped; lookups are ordinal, so they match only Norm's
        /// output exactly.
        /// </summary>
        internal static HashSet<string> Names(string list)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(list)) foreach (string s in list.Split(',')) { string n = Catalogue.Norm(s); if (n.Length > 0) set.Add(n); }
            return set;
        }
    }

    /// a species as the registry knows it, before it has a mesh
    public sealed class SpeciesDef
    {
        public string Name;
        public string Title;
        public readonly List<Habitat> Habitats = new List<Habitat>();
        public double Science;                                  // KF_SCIENCE; what the first sighting is worth

        // what it reads like and how it behaves
        public CfgNode Model;                                  // KF_MODEL node, passed through for the mesh maker to read
        public readonly SpeciesStats Stats = new SpeciesStats(); // KF_DEFAULTSTATS
        public HashSet<string> Prey = Habitat.Names(null);    // KF_PREY, comma-separated like biomes
        public int HerdMin = 4, HerdMax = 10;                  // KF_HERD MIN/MAX
        public double Mass = 100;                              // KF_MASS, kg per individual
        /// <summary>
        /// 36 × 3600 = 129600.
        /// </summary>
        public double RegrowTime = 36 * 3600.0;                // KF_REGROW
        public double Width = 0.8, Height = 1.2, Length = 2.0; // KF_SIZE, metres
        /// <summary>
        /// Kept as text in four comma-separated parts.
        /// </summary>
        public string Colour = "0.5,0.5,0.5,1";                // KF_COLOR, r,g,b,a
    }
}
