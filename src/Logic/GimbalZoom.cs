/*
 * Models a gimbal axis and a stepped zoom as small state machines that the caller drives once per
 * frame. GimbalAxis keeps a clamped target that Push moves and a value that Step slews toward it
 * at a fixed rate. ZoomSteps keeps a stop index and a field of view that Step eases toward that
 * stop after In or Out. Both treat negative time steps as zero, and neither output changes until
 * Step runs.
 */
using System;

namespace KerbinFauna.Logic
{
    // The gimbal's motion and the zoom, as pure testable machines. Neither
    // knows about cameras; the script feeds each a rate and a field of view.
    // A pan is clamped at its stops.
    public sealed class GimbalAxis
    {
        public float Min, Max; // degrees: where the gimbal stops
        public float Rate;     // degrees per second
        public float Value { get; private set; }
        public float Target { get; private set; }

        public GimbalAxis(float min, float max, float rate, float start = 0f)
        {
            // Swapped limits are reordered, the rate has a floor of 0.1 degrees per second, and
            // the start angle is clamped into range.
            Min = Math.Min(min, max);
            Max = Math.Max(min, max);
            Rate = Math.Max(0.1f, rate);
            Value = Target = Clamp(start);
        }

        float Clamp(float v) => v < Min ? Min : v > Max ? Max : v;

        /// <summary>
        /// Pushes add to the target, not the value, so several pushes during a slew add up,
        /// stopping at the limits.
        /// </summary>
        public void Push(float delta) => Target = Clamp(Target + delta);

        // Glide toward the target by at most the rate: no instant turns.
        public void Step(float dt)
        {
            var gap = Target - Value;
            var step = Rate * Math.Max(0f, dt);
            // Rate 30 and dt 0.1 allow 3 degrees: a 2 degree gap lands exactly on the target,
            // while a 10 degree gap moves 3.
            Value = Math.Abs(gap) <= step ? Target : Value + Math.Sign(gap) * step;
        }
    }

    // Discrete zoom: stops with a smoothed glide between them. The
    // smoothstep eases both ends so nothing snaps.
    public sealed class ZoomSteps
    {
        public readonly float[] Fovs;       // degrees, widest first
        public readonly float SecondsPerStep;
        public int Index { get; private set; }
        public float Fov { get; private set; }
        public bool Moving { get { return t < 1f; } }
        float from;
        float t = 1f;

        public ZoomSteps(float[] fovs, float secondsPerStep)
        {
            // The array is kept by reference; null or empty gives a single 50 degree stop.
            Fovs = fovs != null && fovs.Length > 0 ? fovs : new[] { 50f };
            SecondsPerStep = Math.Max(0.05f, secondsPerStep);
            Fov = from = Fovs[0];
        }

        public bool In() => Go(Index + 1);
        public bool Out() => Go(Index - 1);

        bool Go(int i)
        {
            // No change if out of range, the same stop, or a zoom is still under way.
            if (i < 0 || i >= Fovs.Length || i == Index || t < 1f) return false;
            from = Fov;
            Index = i;
            t = 0f;
            return true;
        }

        public void Step(float dt)
        {
            t = Math.Min(1f, t + Math.Max(0f, dt) / SecondsPerStep);
            // Smoothstep 3t^2 - 2t^3: going from 50 to 25 degrees at 0.5 s per step, a 0.25 s step
            // gives t 0.5, s 0.5 and Fov 37.5.
            var s = t * t * (3f - 2f * t);
            Fov = from + (Fovs[Index] - from) * s;
        }

        // The magnification: 1.0 at the widest stop.
        public float Power => Fovs[0] / Math.Max(0.1f, Fov);
    }
}
