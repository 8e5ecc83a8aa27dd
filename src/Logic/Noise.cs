/*
 * Estimates how loud engines, rotors and wheels are and how far they carry, with one decibel
 * number per source, spherical spreading and a linear absorption term. The per-kind methods turn
 * thrust, rpm or speed into a source level. Add merges levels, At attenuates a level over
 * distance, and Reach searches for the distance where At falls to a threshold. A level of zero
 * means silence: the power lines return 0, Add skips it and At gives negative infinity.
 */
using System;

namespace KerbinFauna.Logic
{
    // A single-number acoustic field, no directivity.
    //
    //   level_dB = source(power) - 20 log10(r) - absorb * r
    public static class Noise
    {
        // dB lost per metre in each medium.
        public const double AirAbsorb = 0.005;    // dB/m of air
        public const double WaterAbsorb = 0.0005; // dB/m of water
        public const double VacuumAtm = 0.005;    // below this pressure, vac.

        // A level's reach at a threshold, by bisection. Zero when it cannot be
        // heard even at one metre.
        public static double Reach(double level, double threshold, double absorb)
        {
            // This early return also guarantees that near starts out audible for the bisection
            // below.
            if (At(level, 1.0, absorb) <= threshold) return 0.0;
            var near = 1.0;
            var far = 1.0;
            while (At(level, far, absorb) > threshold && far < 1e7) far *= 2.0;
            // Far doubles until the level is below the threshold or far passes 1e7 m; 40 halvings
            // then keep near audible. With level 100, threshold 40 and no absorption, far reaches
            // 1024 and near settles close to 1000 m.
            for (var i = 0; i < 40; i++)
            {
                var mid = 0.5 * (near + far);
                if (At(level, mid, absorb) > threshold) near = mid; else far = mid;
            }
            return near;
        }

        // Combine two independent noise sources, in the dB domain — 10 log10 of
        // the sum of the 10^(L/10) terms — never by summing dB.
        public static double Add(double a, double b)
        {
            if (a <= 0.0) return b;
            if (b <= 0.0) return a;
            // Two 90 dB sources make about 93 dB, not 180.
            return 10.0 * Math.Log10(Math.Pow(10.0, a / 10.0) + Math.Pow(10.0, b / 10.0));
        }

        // Rocket power line: 135.0 + 10.0 * log10(thrustKN).
        public static double Rocket(double thrustKN) =>
            thrustKN > 0.0 ? 135.0 + 10.0 * Math.Log10(thrustKN) : 0.0;

        // Jet power line: 125.0 + 10.0 * log10(thrustKN).
        public static double Jet(double thrustKN) =>
            thrustKN > 0.0 ? 125.0 + 10.0 * Math.Log10(thrustKN) : 0.0;

        // Propeller power line: 110.0 + 10.0 * log10(thrustKN).
        public static double Propeller(double thrustKN) =>
            thrustKN > 0.0 ? 110.0 + 10.0 * Math.Log10(thrustKN) : 0.0;

        // Rotor power line: 100.0 + 20.0 * log10(rpm / 200.0).
        public static double Rotor(double rpm) => rpm > 10.0 ? 100.0 + 20.0 * Math.Log10(rpm / 200.0) : 0.0;

        // Wheels power line: 85.0 + 20.0 * log10(speed / 10.0), speed in m/s.
        public static double Wheels(double speed) => speed > 1.0 ? 85.0 + 20.0 * Math.Log10(speed / 10.0) : 0.0;

        // A source's level at a distance.
        public static double At(double level, double r, double absorb)
        {
            if (level <= 0.0) return double.NegativeInfinity;
            // Distances under a metre read as one metre; 150 dB at 100 m in air gives 150 - 40 -
            // 0.5 = 109.5 dB.
            r = Math.Max(r, 1.0);
            return level - 20.0 * Math.Log10(r) - absorb * r;
        }
    }
}
