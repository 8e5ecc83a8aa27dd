/*
 * Judges what an onboard camera sees without touching Unity. It turns animal states into moments,
 * decides which candidates are well framed, picks the one to record, and prices species, shots and
 * lens damage. Candidates arrive as PhotoCandidate values. InFrame is the shared gate that
 * BestMoment and Best both apply before their own rules. MomentScience and MomentTitle are read by
 * casting a Moment to int, so their order follows the enum, and none of these methods keeps state.
 */
using System;
using System.Collections.Generic;

namespace KerbinFauna.Logic
{
    // The camera: what can be worked out apart from Unity.
    public static class Photo
    {
        public const double Frame = 0.6;
        public const double MinHeight = 0.15; // fraction of the frame height
        public const int StampedeMin = 5;     // the herd's floor, in animals

        // Science per moment, indexed by Moment.
        public static readonly double[] MomentScience = { 0, 15, 20, 10, 10, 15 };

        // The words the experiment screen speaks, per moment.
        public static readonly string[] MomentTitle =
            { "", "a hunt", "a kill", "a roost lifting", "a stampede", "a migration" };

        // The moment an animal's state shows.
        public static Moment MomentOf(AnimalState s, int herdFleeing)
        {
            // RoostLifting and Migration never come from here; any unlisted state, and a flight by
            // fewer than StampedeMin, gives None.
            switch (s)
            {
                case AnimalState.Stalk:
                case AnimalState.Chase: return Moment.Hunt;
                case AnimalState.Eat: return Moment.Kill;
                case AnimalState.Flee:
                    // The herd getting away is its own detail, and only at
                    // herd scale.
                    return herdFleeing >= StampedeMin ? Moment.Stampede : Moment.None;
            }
            return Moment.None;
        }

        // The most valuable moment among the well-framed candidates.
        public static Moment BestMoment(IList<PhotoCandidate> cs, double range)
        {
            var best = Moment.None;
            foreach (var c in cs)
            {
                if (c.Moment == Moment.None) continue;
                // The height test is negated so that a NaN HeightFrac is rejected too.
                if (!InFrame(in c) || c.Distance > range || c.Blocked
                    || !(c.HeightFrac >= MinHeight)) continue;
                // Strict greater-than keeps the first of equal values, so a Hunt met before a
                // Migration (both 15) stays; an empty list gives None.
                if (MomentScience[(int)c.Moment] > MomentScience[(int)best]) best = c.Moment;
            }
            return best;
        }

        // Whether an animal is in frame at all.
        public static bool InFrame(in PhotoCandidate c) =>
            c.Distance > 0.0 && Math.Abs(c.X - 0.5) <= Frame / 2
            && Math.Abs(c.Y - 0.5) <= Frame / 2;

        // Which single animal the camera records: the largest in frame that is
        // unblocked and tall enough. Why the shot is short is said in words for
        // the screen.
        public static int Best(IList<PhotoCandidate> cs, double range, out string why)
        {
            // Two picks run side by side: inFrame is the tallest candidate in frame and range,
            // used only to explain a failure, and wellFramed is the tallest that is also unblocked
            // and at least MinHeight. Ties keep the earlier index.
            int wellFramed = -1, inFrame = -1;
            for (var i = 0; i < cs.Count; i++)
            {
                var c = cs[i];
                if (!InFrame(in c) || c.Distance > range) continue;
                if (inFrame < 0 || c.HeightFrac > cs[inFrame].HeightFrac) inFrame = i;
                if (!c.Blocked && c.HeightFrac >= MinHeight
                    && (wellFramed < 0 || c.HeightFrac > cs[wellFramed].HeightFrac))
                    wellFramed = i;
            }
            if (wellFramed >= 0)
            {
                why = cs[wellFramed].Species + (cs[wellFramed].Alert ? ": it has seen you" : ": good");
                return wellFramed;
            }
            // A candidate at 0.08 of the frame height yields "too small, zoom in (8 % of 15)".
            if (inFrame < 0) why = "nothing in the frame";
            else if (cs[inFrame].Blocked) why = cs[inFrame].Species + ": out of sight";
            else why = cs[inFrame].Species + ": too small, zoom in (" + (cs[inFrame].HeightFrac * 100.0).ToString("F0")
                + " % of " + (MinHeight * 100.0).ToString("F0") + ")";
            return -1;
        }
        // Half of what a species is worth, in science.
        public static double HalfValue(SpeciesDef s)
        {
            // An authored figure is kept exactly.
            if (s.Science > 0.0) return s.Science / 2.0;
            // Otherwise rarity, size and how many habitats it has set the worth,
            // so the rare one pays more than the common one.
            var maxDensity = 0.0;
            // The tags and biomes of every habitat count together, and the densest habitat sets
            // the rarity.
            var tagsAndBiomes = 0;
            foreach (var h in s.Habitats)
            {
                maxDensity = Math.Max(maxDensity, h.Density);
                tagsAndBiomes += h.Tags.Count + h.Biomes.Count;
            }
            // Density 0.05, two tags or biomes and size 1.2 give 3; density 0.0125 doubles that to
            // 6.
            var v = 3.0
                * Math.Sqrt(0.05 / Math.Max(maxDensity, 1e-4))
                * Math.Sqrt(2.0 / Math.Max(1, tagsAndBiomes))
                * Math.Pow(Math.Max(s.Length, s.Height) / 1.2, 1.0 / 3.0);
            // Rounds to the nearest half (Math.Round sends exact midpoints to even) and keeps the
            // result between 1 and 15, so a zero size gives 1.
            return Math.Min(15.0, Math.Max(1.0, Math.Round(v * 2.0) / 2.0));
        }
        // The data amount of one shot: halved when the animal is alert.
        public static double DataAmount(double quality, bool alert) =>
            quality * (alert ? 0.5 : 1.0);

        // Why the lens cracks, or null. Dynamic pressure cracks an unshielded
        // lens; g load cracks it regardless of shielding.
        public static string Crack(bool shielded, double pressureKPa, double g,
            double crackPressure, double crackG)
        {
            // Airflow is tested first, so when both limits are passed the pressure reason wins; a
            // limit of zero or less turns its check off.
            if (crackPressure > 0.0 && !shielded && pressureKPa > crackPressure)
                return pressureKPa.ToString("F1") + " kPa of airstream on the lens";
            if (crackG > 0.0 && g > crackG) return g.ToString("F1") + " g";
            return null;
        }
    }
}
