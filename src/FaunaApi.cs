/*
 * Static entry points for other add-ons. Each call forwards to the running FaunaWorld instance and
 * returns zero, false or nothing when there is none. Deaths to predators are announced through the
 * Eaten event.
 */
using System;

namespace KerbinFauna
{
    /// Cross-mod API. Other mods may call these by reflection, so neither mod needs the
    /// other installed. Everything returns silent defaults while no fauna world is running.
    public static class FaunaApi
    {
        public const int Version = 1;

        /// Fired when an animal dies to a predator: (species, predator mod id, world position).
        public static event Action<string, string, Vector3d> Eaten;

        /// Kills animals within `radius` of worldPos on behalf of `predator` (a mod id).
        /// Returns the mass killed in kilograms.
        public static double EatWithin(CelestialBody body, Vector3d worldPos, double radius, string predator)
        {
            if (FaunaWorld.Instance == null) return 0;
            return FaunaWorld.Instance.EatWithin(body, worldPos, radius, predator);
        }

        /// Animals back away from worldPos.
        public static void Threaten(CelestialBody body, Vector3d worldPos, double radius, double seconds)
        {
            if (FaunaWorld.Instance != null)
                FaunaWorld.Instance.Threaten(body, worldPos, radius, seconds);
        }

        public static bool FindNearest(CelestialBody body, Vector3d worldPos, double radius, out Vector3d at, out double massKg)
        {
            at = Vector3d.zero;
            massKg = 0;
            // at and massKg are zeroed first, so they read zero whenever false comes back without
            // a world.
            return FaunaWorld.Instance != null && FaunaWorld.Instance.FindNearest(body, worldPos, radius, out at, out massKg);
        }

        internal static void RaiseEaten(string species, string predator, Vector3d at)
        {
            // An exception from a subscriber is logged rather than passed back to the caller, but
            // subscribers after it in the invocation list are not called for that death.
            try { Eaten?.Invoke(species, predator, at); }
            catch (Exception e) { UnityEngine.Debug.LogError("[KerbinFauna] Eaten handler failed: " + e.Message); }
        }
    }
}
