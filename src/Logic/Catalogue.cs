using System;
using System.Collections.Generic;
using System.Globalization;

namespace KerbinFauna.Logic {
    // Everything the Fauna config files say, turned into immutable definitions.
    //
    // Configuration is parsed here, once, and everything downstream reads the typed
    // result, so a bad value becomes a warning in the log and a safe default and
    // never an exception during flight.
    //
    // Deliberately free of KSP types: see Entities.cs for why.
    public sealed class Catalogue {
        /// <summary>
        /// Kept in load order, except that a redefined species moves to the end, because its
        /// earlier entry is removed and the new one is appended.
        /// </summary>
        public readonly List<SpeciesDef> Species = new List<SpeciesDef>();
        public readonly List<string> Warnings = new List<string>();

        // biome tags per body, from FAUNA_BIOMES nodes. species labelled terrestrial
        // or aquatic match these rather than naming every biome on a planet
        private readonly Dictionary<string, Dictionary<string, HashSet<string>>>
            biomeTags = new Dictionary<string, Dictionary<string, HashSet<string>>>(
                StringComparer.OrdinalIgnoreCase);

        public void Load(IEnumerable<CfgNode> speciesNodes,
                         IEnumerable<CfgNode> biomeNodes,
                         IEnumerable<string> disabled) {
            // Biomes go first so the tag table exists before anything reads it. Several
            // FAUNA_BIOMES nodes for one body merge into one map, and a later key for the same
            // normalised biome replaces the earlier tag set.
            foreach (CfgNode b in biomeNodes) {
                string body = b.Get("body");
                if (string.IsNullOrEmpty(body)) { Warn(b, "FAUNA_BIOMES without body"); continue; }
                Dictionary<string, HashSet<string>> m;
                if (!biomeTags.TryGetValue(body, out m))
                    biomeTags[body] = m = new Dictionary<string, HashSet<string>>();
                foreach (KeyValuePair<string, string> kv in b.Values)
                    if (!string.Equals(kv.Key, "body", StringComparison.OrdinalIgnoreCase))
                        m[Norm(kv.Key)] = Habitat.Names(kv.Value);
            }

            // Disabled names are trimmed and compared ignoring case, but not passed through Norm,
            // so "Spotted_Scarab" does not switch off "Spotted Scarab".
            HashSet<string> off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (disabled != null)
                foreach (string d in disabled) off.Add(d.Trim());
            Dictionary<string, SpeciesDef> defined = new Dictionary<string, SpeciesDef>(
                StringComparer.OrdinalIgnoreCase);
            foreach (CfgNode n in speciesNodes) {
                SpeciesDef s = Read(n);
                // The disabled check comes before the duplicate check, so a disabled species never
                // produces a "defined twice" warning.
                if (s == null || off.Contains(s.Name)) continue;
                if (defined.ContainsKey(s.Name)) {
                    Warn(n, "species '" + s.Name + "' defined twice; the later one is used");
                    Species.Remove(defined[s.Name]);
                }
                defined[s.Name] = s;
                Species.Add(s);
            }

            // prey that doesn't exist means that predator does nothing. One line in the
            // log each is enough to notice a typo
            foreach (SpeciesDef s in Species)
                foreach (string p in s.Prey) {
                    bool found = false;
                    // Each prey entry is compared by exact string equality with the normalised
                    // name of every loaded species, so a prey entry only matches if it is already
                    // in Norm form.
                    foreach (SpeciesDef o in Species) if (Norm(o.Name) == p) found = true;
                    if (!found) Warnings.Add("species '" + s.Name + "': prey '" + p
                                             + "' is not installed (ignored)");
                }
        }

        /// <summary>
        /// These key sets exist only to warn about typos. Reading ignores them, so a new key must
        /// be added both here and in Read.
        /// </summary>
        private static readonly HashSet<string> SpeciesKeys = new HashSet<string>(
            new[] { "name", "title", "diet", "prey", "activity", "size", "mass", "science",
                  "regrowTime", "herdMin", "herdMax", "colour",
                  "walkSpeed", "runSpeed", "trotSpeed", "stalkSpeed", "accel", "lateralAccel",
                  "pivotRate", "fleeRadius", "alertRadius", "calmAfter", "spread", "range",
                  "rangeSpeed", "endurance", "recovery", "huntRadius", "chaseRadius",
                  "hungerTime", "eatTime", "meal", "yawAccel", "vigilance", "cohesion",
                  "escapeUphill", "alertNoise", "fleeNoise",
                  "medium", "flight", "flySpeed", "minFlySpeed", "climbRate", "flyHeight",
                  "flightInterval", "swimDepth", "depthRange" },
            StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> HabitatKeys = new HashSet<string>(
            new[] { "tags", "body", "biomes", "density", "minAltitude", "maxAltitude",
                    "minLatitude", "maxLatitude" },
            StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> ModelKeys = new HashSet<string>(
            new[] { "mu", "bundle", "asset", "scale", "rotation", "feet", "ik", "school",
                    "schoolPixels", "flock", "flockPixels", "migrationFlock",
                    "migrationSeason", "migrationHeight", "migrationEvery", "migrationSpacing" },
            StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AnimationKeys = new HashSet<string>(
            new[] { "idle", "walk", "run", "graze", "rest", "alert", "eat", "fly", "glide",
                    "takeoff", "land", "swim", "stalk", "walkSpeed", "runSpeed" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null only when the name is missing. Every other problem becomes a warning, and
        /// the species is still returned with defaults in place.
        /// </summary>
        private SpeciesDef Read(CfgNode n) {
            SpeciesDef s = new SpeciesDef { Name = n.Get("name") };
            if (string.IsNullOrEmpty(s.Name)) { Warn(n, "FAUNA_SPECIES without name (skipped)"); return null; }
            // a typo in a key reads as a missing value and the field silently keeps its
            // default, which is much harder to spot than a warning
            foreach (KeyValuePair<string, string> kv in n.Values)
                if (!SpeciesKeys.Contains(kv.Key)) Warn(n, s.Name + ": unknown key '" + kv.Key + "'");
            s.Title = n.Get("title") ?? s.Name;
            // SpeciesStats is a class, so st is the species' own stats object and every write
            // through it lands in s.Stats.
            SpeciesStats st = s.Stats;
            Enum(n, "diet", ref st.Diet);
            Enum(n, "activity", ref st.Activity);
            Enum(n, "medium", ref st.Medium);
            Enum(n, "flight", ref st.Flight);
            s.Prey = Habitat.Names(n.Get("prey"));

            // For example, "2, 1.5, 3" gives width 2, height 1.5 and length 3. A two-part or
            // unparsable value leaves all three at their defaults and warns.
            double[] size = Vec(n.Get("size"));
            if (size != null && size.Length == 3) { s.Width = size[0]; s.Height = size[1]; s.Length = size[2]; }
            else if (n.Get("size") != null) Warn(n, s.Name + ": size needs width, height, length");
            // This is copied whether or not size was given, so BodyLength follows Length's default
            // when size is absent.
            st.BodyLength = s.Length;

            D(n, "mass", ref s.Mass); D(n, "science", ref s.Science);
            D(n, "regrowTime", ref s.RegrowTime);
            // A negative science value is reset to 0. A value of 0 or above is kept as read.
            if (s.Science < 0) { Warn(n, s.Name + ": science below 0, worked out instead"); s.Science = 0; }

            I(n, "herdMin", ref s.HerdMin); I(n, "herdMax", ref s.HerdMax);
            s.Colour = n.Get("colour") ?? s.Colour;

            D(n, "walkSpeed", ref st.WalkSpeed); D(n, "runSpeed", ref st.RunSpeed);
            D(n, "accel", ref st.Accel); D(n, "lateralAccel", ref st.LateralAccel);
            D(n, "pivotRate", ref st.PivotRate);
            D(n, "fleeRadius", ref st.FleeRadius);
            // Order matters here: the derived default is set after fleeRadius is read and before
            // alertRadius, so an explicit alertRadius wins. For example, fleeRadius 50 with no
            // alertRadius gives 100.
            st.AlertRadius = st.FleeRadius * 2;
            D(n, "alertRadius", ref st.AlertRadius);
            // With the defaults of walk 1.4 and run 10, this gives max(1.4, 4.5) = 4.5. With walk
            // 3 and run 5, it gives 3, so trotting is never slower than walking.
            st.TrotSpeed = Math.Max(st.WalkSpeed, st.RunSpeed * 0.45);
            D(n, "trotSpeed", ref st.TrotSpeed);
            // Walk 1.4 gives a stalk speed of 0.98 unless stalkSpeed overrides it.
            st.StalkSpeed = st.WalkSpeed * 0.7;
            D(n, "stalkSpeed", ref st.StalkSpeed);
            D(n, "calmAfter", ref st.CalmAfter);
            D(n, "spread", ref st.Spread); D(n, "range", ref st.Range);
            D(n, "rangeSpeed", ref st.RangeSpeed);
            D(n, "endurance", ref st.Endurance);
            D(n, "recovery", ref st.Recovery);
            D(n, "yawAccel", ref st.YawAccel);
            D(n, "vigilance", ref st.Vigilance);
            D(n, "cohesion", ref st.Cohesion);
            D(n, "escapeUphill", ref st.EscapeUphill);
            D(n, "alertNoise", ref st.AlertNoise);
            D(n, "fleeNoise", ref st.FleeNoise);

            D(n, "flySpeed", ref st.FlySpeed);
            D(n, "minFlySpeed", ref st.MinFlySpeed);
            D(n, "climbRate", ref st.ClimbRate);
            D(n, "flyHeight", ref st.FlyHeight);
            D(n, "flightInterval", ref st.FlightInterval);
            D(n, "swimDepth", ref st.SwimDepth); D(n, "depthRange", ref st.DepthRange);

            // These checks, like the runSpeed check further down, only warn. The configured values
            // stay as they are.
            if (st.YawAccel <= 0 || st.PivotRate <= 0)
                Warn(n, s.Name + ": yawAccel and pivotRate must be > 0");
            if (st.Medium == Medium.Air && (st.MinFlySpeed <= 0 || st.FlySpeed < st.MinFlySpeed
                || st.ClimbRate <= 0))
                Warn(n, s.Name + ": a flier needs 0 < minFlySpeed <= flySpeed and climbRate > 0");
            if (st.Diet == Diet.Predator && st.Medium == Medium.Air)
                Warn(n, s.Name + ": flying predators are not supported yet; it hunts like a "
                     + "land predator");

            D(n, "huntRadius", ref st.HuntRadius);
            D(n, "chaseRadius", ref st.ChaseRadius);
            D(n, "hungerTime", ref st.HungerTime);
            D(n, "eatTime", ref st.EatTime); D(n, "meal", ref st.Meal);

            // For example, herdMin 0 becomes 1/1, and herdMin 5 with herdMax 3 becomes 5/5 despite
            // the wording of the warning.
            if (s.HerdMin < 1 || s.HerdMax < s.HerdMin) {
                Warn(n, s.Name + ": herdMin/herdMax invalid, using 1/1");
                s.HerdMin = s.HerdMax = Math.Max(1, s.HerdMin);
            }
            if (st.RunSpeed < st.WalkSpeed || st.Accel <= 0 || st.LateralAccel <= 0)
                Warn(n, s.Name + ": runSpeed < walkSpeed or accel/lateralAccel <= 0");

            foreach (CfgNode c in n.Nodes) {
                if (c.Name == "MODEL") {
                    // If a species has several MODEL nodes, each one is checked, but the last one
                    // is the one kept.
                    s.Model = c;
                    foreach (KeyValuePair<string, string> kv in c.Values)
                        if (!ModelKeys.Contains(kv.Key))
                            Warn(n, s.Name + " MODEL: unknown key '" + kv.Key + "'");
                    foreach (CfgNode a in c.Nodes) {
                        if (a.Name != "ANIMATION") {
                            Warn(n, s.Name + " MODEL: unknown node '" + a.Name + "'");
                            continue;
                        }
                        foreach (KeyValuePair<string, string> kv in a.Values)
                            if (!AnimationKeys.Contains(kv.Key))
                                Warn(n, s.Name + " ANIMATION: unknown key '" + kv.Key + "'");
                    }
                    // A model is usable with either a mu path alone or both bundle and asset.
                    if (c.Get("mu") == null && (c.Get("bundle") == null || c.Get("asset") == null))
                        Warn(n, s.Name + " MODEL: needs mu, or bundle and asset");
                } else if (c.Name == "HABITAT") {
                    foreach (KeyValuePair<string, string> kv in c.Values)
                        if (!HabitatKeys.Contains(kv.Key))
                            Warn(n, s.Name + " HABITAT: unknown key '" + kv.Key + "'");
                    Habitat h = new Habitat {
                        Tags = Habitat.Names(c.Get("tags")),
                        Biomes = Habitat.Names(c.Get("biomes")),
                        Body = c.Get("body"),
                    };
                    // A key that is absent or unparsable leaves that habitat field at its Habitat
                    // default.
                    D(c, "density", ref h.Density);
                    D(c, "minAltitude", ref h.MinAltitude); D(c, "maxAltitude", ref h.MaxAltitude);
                    D(c, "minLatitude", ref h.MinLatitude); D(c, "maxLatitude", ref h.MaxLatitude);
                    // This matches CanLiveOn and Density: a habitat with neither tags nor body can
                    // never match.
                    if (h.Tags.Count == 0 && h.Body == null)
                        Warn(n, s.Name + " HABITAT: needs tags or body (never matches)");
                    s.Habitats.Add(h);
                } else Warn(n, s.Name + ": unknown node '" + c.Name + "'");
            }
            if (s.Habitats.Count == 0) Warn(n, s.Name + ": no HABITAT, it never spawns");
            return s;
        }

        // trimmed and lower cased so "Kerbin" and "kerbin" are the same body, with
        // spaces and underscores dropped so "Spotted_Scarab" and "Spotted Scarab"
        // are the same name. Mod config files are rarely this neat.
        public static string Norm(string s) {
            // For example, " Spotted_Scarab " becomes "spottedscarab".
            return s == null ? "" : s.Replace(" ", "").Replace("_", "").Trim().ToLowerInvariant();
        }

        // settings usually live next to the code that reads them, but this file has no
        // engine references and the same rules apply wherever they are checked
        public bool CanLiveOn(SpeciesDef s, string body) {
            // A body with no FAUNA_BIOMES leaves tags null, so only body-named habitats can match
            // there.
            Dictionary<string, HashSet<string>> tags;
            biomeTags.TryGetValue(body, out tags);
            foreach (Habitat h in s.Habitats) {
                // A habitat that names another body is skipped outright and is not tried against
                // tags. A habitat that names this body succeeds regardless of its biomes, altitude
                // or latitude.
                if (h.Body != null) {
                    if (!string.Equals(h.Body, body, StringComparison.OrdinalIgnoreCase)) continue;
                    return true;  // listing a body anywhere in your config means you want it there
                }
                if (tags == null) continue;
                // Tags are compared against every biome on the body, so one biome sharing one tag
                // is enough.
                foreach (HashSet<string> bt in tags.Values)
                    if (bt.Overlaps(h.Tags)) return true;
            }
            return false;
        }

        // the highest density of all habitats that match the place
        public double Density(SpeciesDef s, string body, string biome, double altitude,
                              double latitude) {
            // Biome keys were stored through Norm, so the biome name is normalised the same way
            // before lookup.
            string bn = Norm(biome);
            HashSet<string> bt = null;
            Dictionary<string, HashSet<string>> tags;
            if (biomeTags.TryGetValue(body, out tags)) tags.TryGetValue(bn, out bt);
            double d = 0;
            // Latitude bands use the absolute value, so a band of 20 to 40 covers both 20°N to
            // 40°N and 20°S to 40°S. A latitude of -30 is tested as 30.
            double lat = Math.Abs(latitude);
            foreach (Habitat h in s.Habitats) {
                if (altitude < h.MinAltitude || altitude > h.MaxAltitude
                    || lat < h.MinLatitude || lat > h.MaxLatitude) continue;
                // A body-named habitat needs the body and, when it lists biomes, this biome. A tag
                // habitat needs this biome's tags to overlap its own.
                bool m = h.Body != null
                    ? string.Equals(h.Body, body, StringComparison.OrdinalIgnoreCase)
                      && (h.Biomes.Count == 0 || h.Biomes.Contains(bn))
                    : bt != null && bt.Overlaps(h.Tags);
                // Overlapping habitats take the maximum, not the sum: densities 0.5 and 2 both
                // matching give 2. No match returns 0.
                if (m) d = Math.Max(d, h.Density);
            }
            return d;
        }

        /// <summary>
        /// Returns false for non-predators and for a species paired with itself.
        /// </summary>
        public static bool Eats(SpeciesDef predator, SpeciesDef prey) {
            if (predator.Stats.Diet != Diet.Predator || prey == predator) return false;
            // A predator with no prey list eats any grazer. A predator with a list eats only those
            // names, compared in Norm form.
            return predator.Prey.Count > 0 ? predator.Prey.Contains(Norm(prey.Name))
                                           : prey.Stats.Diet == Diet.Grazer;
        }

        // FNV, not string.GetHashCode, whose value is not guaranteed to be the same
        // in every process
        public static int Seed(string key) {
            unchecked {
                // These are the FNV-1a 32-bit offset basis and prime: each character is XORed in,
                // then the hash is multiplied, wrapping silently inside unchecked.
                uint h = 2166136261u;
                foreach (char c in key) { h ^= c; h *= 16777619u; }
                // Hashes above int.MaxValue come out negative after the cast.
                return (int)h;
            }
        }

        private void Warn(CfgNode n, string what) {
            // A node with an empty Source gets no prefix.
            Warnings.Add((n.Source.Length > 0 ? n.Source + ": " : "") + what);
        }
        private void D(CfgNode n, string k, ref double v) {
            string s = n.Get(k); double d;
            // Parsing uses the invariant culture, so "1.5" reads the same on every system locale
            // and "1,5" fails. Failure warns and leaves v untouched.
            if (s == null) return;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) v = d;
            else Warn(n, n.Get("name") + ": " + k + " = " + s + " is not a number");
        }
        private void I(CfgNode n, string k, ref int v) {
            string s = n.Get(k); int i;
            if (s == null) return;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) v = i;
            else Warn(n, n.Get("name") + ": " + k + " = " + s + " is not a whole number");
        }
        private void Enum<T>(CfgNode n, string k, ref T v) where T : struct {
            string s = n.Get(k); if (s == null) return;
            T parsed;
            // Matching ignores case after trimming. An unknown value warns, lists the valid names
            // and keeps the default.
            if (System.Enum.TryParse(s.Trim(), true, out parsed)) v = parsed;
            else Warn(n, n.Get("name") + ": " + k + " = " + s + " is not one of "
                      + string.Join(", ", System.Enum.GetNames(typeof(T))));
        }
        public static double[] Vec(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            // Any part that does not parse makes the whole result null rather than a partial
            // array.
            string[] parts = s.Split(',');
            double[] v = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float,
                                     CultureInfo.InvariantCulture, out v[i])) return null;
            return v;
        }
    }
}
