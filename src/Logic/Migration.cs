/*
 * Reads herd migration settings from a creature config and supplies the maths a migrating flock
 * needs: whether its season is on, which way it heads and how far a step moves it in latitude and
 * longitude. MigrationDef.From returns null when the model is null or Get yields nothing for
 * migrationFlock. Otherwise it starts from the field defaults and overrides only the keys that
 * parse. Migration's helpers hold no state, so a caller can check InSeason, take a Bearing and
 * pass it to Step without any setup.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace KerbinFauna.Logic
{
    // Herds migrate (set migrationFlock on a creature config).
    public sealed class MigrationDef
    {
        public int Birds = 4000;
        public int Flocks = 3;
        // The season, as fractions of the year: From is when it starts, To is
        // where it ends. A season may wrap the year.
        public double SeasonFrom;
        public double SeasonTo = 0.1;
        public double Height = 50.0;
        public double Every = 300.0;
        public double Spacing = 2.8;
        public double Gap = 300.0;

        // "4000, 3" reads as three flocks of 4000 birds.
        public static MigrationDef From(CfgNode model)
        {
            var birds = model?.Get("migrationFlock");
            if (birds == null) return null;
            var d = new MigrationDef();
            var v = Numbers(birds);
            var season = Numbers(model.Get("migrationSeason"));
            // Birds is clamped between 1 and MaxBirds, so "100000" gives 65536 and "0" gives 1;
            // Flocks only has a floor of 1.
            if (v.Length > 0) d.Birds = Math.Max(1, Math.Min(Migration.MaxBirds, (int)v[0]));
            if (v.Length > 1) d.Flocks = Math.Max(1, (int)v[1]);
            // A season needs both numbers; a single value leaves the defaults 0 to 0.1 in place.
            if (season.Length > 1) { d.SeasonFrom = season[0]; d.SeasonTo = season[1]; }
            var height = Numbers(model.Get("migrationHeight"));
            var every = Numbers(model.Get("migrationEvery"));
            var spacing = Numbers(model.Get("migrationSpacing"));
            if (height.Length > 0) d.Height = height[0];
            // Every is floored at 10 seconds, so "2" reads as 10.
            if (every.Length > 0) d.Every = Math.Max(10.0, every[0]);
            if (spacing.Length > 0) d.Spacing = spacing[0];
            return d;
        }

        static double[] Numbers(string list)
        {
            if (string.IsNullOrEmpty(list)) return new double[0];
            var parts = list.Split(new[] { ',' });
            var result = new double[parts.Length];
            // If any part fails to parse, the whole result is empty, so a key like "50, x" is
            // ignored entirely and the default stays.
            for (var i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out result[i])) return new double[0];
            return result;
        }
    }

    public static class Migration
    {
        // The most birds one flock may hold.
        public const int MaxBirds = 65536;
        public const double MakeAt = 1500.0;
        public const double DropAt = 2500.0;
        public const double ForgetAt = 6000.0;
        public const double Arrived = 3.0;

        // True while the season is on. A season may wrap the year.
        public static bool InSeason(double ut, double year, double from, double to)
        {
            // Maps ut to a fraction in [0, 1) even for negative times: with year 100 and ut -30,
            // -30 % 100 is -30, adding 100 gives 70, so t is 0.7.
            var t = ((ut % year) + year) % year / year;
            // With from 0.9 and to 0.1 the season wraps: t of 0.95 or 0.05 is in, 0.5 is out.
            // Equal bounds take the first branch and match no t.
            return from <= to ? t >= from && t < to : t >= from || t < to;
        }

        // One flock's direction in radians, toward the equator, with a wobble
        // added. Within three degrees of the equator there is none.
        public static double Bearing(double lat, double wobble)
        {
            // A positive latitude heads at pi, which Step turns into a fall in latitude; a
            // negative one heads at zero, raising it. NaN means no heading.
            return Math.Abs(lat) < Arrived
                ? double.NaN
                : (lat > 0.0 ? Math.PI : 0.0) + wobble;
        }

        // Advance a latitude/longitude by `metres` along a bearing.
        public static void Step(ref double lat, ref double lon, double bearing,
                                double metres, double radius)
        {
            // Latitude changes by the arc's angle in degrees: 1000 m at bearing 0 on a 600000 m
            // radius adds about 0.0955 degrees.
            lat += metres * Math.Cos(bearing) / radius * Deg;
            // Longitude uses the already updated latitude, and its cosine is floored at 1e-3 so a
            // step near a pole cannot divide by zero.
            lon += metres * Math.Sin(bearing)
                 / (radius * Math.Max(Math.Cos(lat * Math.PI / 180.0), 1e-3)) * Deg;
        }

        const double Deg = 180.0 / Math.PI;
    }
}
