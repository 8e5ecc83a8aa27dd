/*
 * Holds every herd with its offset into shared coordinates and couples them. Step advances each
 * herd and then, at most once per half second, makes each living predator threaten the herds it
 * hunts. Add gives predator herds two callbacks: FindPrey locates the nearest reachable prey
 * across all herds, and Catch kills it. Both work through a 64-bit id built from the member serial
 * and the animal index. Killed and ConfirmCatch let outside code react to or refuse a catch, while
 * Threaten and Hear pass outside events to each herd in its own local coordinates.
 */
using System;
using System.Collections.Generic;

namespace KerbinFauna.Logic {
    // Every herd in the solar system.
    //
    // This is the only place that knows which species exist, so the rule "predators
    // go for that one" lives here rather than inside either species' class.
    
    public sealed class Ecosystem {
        public readonly List<Member> Members = new List<Member>();
        /// <summary>
        /// The fixed seed makes the stalk-threat strengths repeat the same sequence for every new
        /// Ecosystem.
        /// </summary>
        private readonly Random rng = new Random(7);
        public sealed class Member {
            public Herd Herd;
            public SpeciesDef Species;
            public object Tag;
            public double OffsetX, OffsetY;   // the herd's local origin in shared coordinates
            // unique within this ecosystem; the high half of a prey id
            internal int Serial;
        }
        private int serials;

        public Member Add(Herd h, SpeciesDef s, object tag, double offX, double offY) {
            Member m = new Member { Herd = h, Species = s, Tag = tag,
                                     OffsetX = offX, OffsetY = offY, Serial = ++serials };
            if (s.Stats.Diet == Diet.Predator) {
                // The lambdas capture m, so when a herd asks for prey or reports a catch, the
                // ecosystem knows which member is asking.
                h.FindPrey = (double x, double y, double r, out double px, out double py,
                               out double pz, out double vx, out double vy, out long id,
                               out bool aware) => FindPrey(m, x, y, r,
                                                           out px, out py, out pz,
                                                           out vx, out vy, out id, out aware);
                h.Catch = (long id, int ci) => CatchPrey(m, id, ci);
            }
            Members.Add(m);
            return m;
        }

        /// <summary>
        /// After removal, no search finds this herd's animals, and CatchPrey returns false for ids
        /// carrying its serial.
        /// </summary>
        public void Remove(Member m) { Members.Remove(m); }

        public void Step(double dt, double time) {
            // All herds move first, so the coupling below sees this frame's positions and states.
            foreach (Member m in Members) m.Herd.Step(dt, time);
            Couple(dt);
        }
        private double coupleTimer;

        // predators threaten the herds they hunt, twice a second rather than every frame.
        // A chasing predator is a full threat, a stalking one is noticed only faintly and
        // with a random strength, and one that is merely about is a weaker, shorter threat.
        private const double StalkSeenMin = 0.095, StalkSeenMax = 0.23;
        private void Couple(double dt) {
            coupleTimer -= dt;
            if (coupleTimer > 0) return;
            // The timer is reset to 0.5 rather than having 0.5 added, so any overshoot in a long
            // frame is dropped.
            coupleTimer = 0.5;
            foreach (Member pm in Members) {
                if (pm.Species.Stats.Diet != Diet.Predator) continue;
                foreach (Member gm in Members) {
                    // A predator herd also threatens herds whose animals it could never reach,
                    // such as flying ones, because Hunts ignores Reachable.
                    if (!Hunts(pm.Species, gm.Species)) continue;
                    foreach (Animal a in pm.Herd.A) {
                        if (!a.Alive) continue;
                        // predator local coords + predator offset -> world, then world ->
                        // grazer local coords by subtracting the grazer's offset.
                        double tx = a.X + pm.OffsetX - gm.OffsetX;
                        double ty = a.Y + pm.OffsetY - gm.OffsetY;
                        if (a.State == AnimalState.Chase)
                            gm.Herd.Threaten(tx, ty, 8.0, 0.0, 1.0, false);
                        else if (a.State == AnimalState.Stalk)
                            gm.Herd.Threaten(tx, ty, 8.0, 0.0,
                                             StalkSeenMin + rng.NextDouble()
                                                 * (StalkSeenMax - StalkSeenMin), false);
                        else
                            gm.Herd.Threaten(tx, ty, 5.0, 0.0, 0.5, true);
                    }
                }
            }
        }

        // raised once per kill with the prey's member, its index and the predator's species
        public Action<Member, int, SpeciesDef> Killed;
        // may turn down a catch before it happens
        public Func<Member, int, Member, int, bool> ConfirmCatch;

        // a threat at one point, passed on to every herd in its own local coordinates
        public void Threaten(double x, double y, double seconds, double radius = 0) {
            foreach (Member m in Members)
                m.Herd.Threaten(x - m.OffsetX, y - m.OffsetY, seconds, radius, 1.0, false);
        }

        // only herds in the same medium as the noise hear it
        public void Hear(double x, double y, double level, bool underwater) {
            foreach (Member m in Members)
                if ((m.Species.Stats.Medium == Medium.Water) == underwater)
                    m.Herd.Hear(x - m.OffsetX, y - m.OffsetY, level, underwater ? Noise.WaterAbsorb : Noise.AirAbsorb);
        }

        // what a hunter really goes after: in water anything it eats, on land only prey
        // whose top speed is at most nine tenths of its own
        public static bool Hunts(SpeciesDef predator, SpeciesDef prey) {
            return Catalogue.Eats(predator, prey) &&
                   (predator.Stats.Medium == Medium.Water
                    || prey.Stats.RunSpeed <= 0.9 * predator.Stats.RunSpeed);
        }

        /// <summary>
        /// A water predator reaches only water prey. Any other predator reaches prey that is not in
        /// water and is not currently airborne.
        /// </summary>
        public static bool Reachable(SpeciesStats pred, SpeciesStats prey, in Animal a) {
            return pred.Medium == Medium.Water ? prey.Medium == Medium.Water
                                               : prey.Medium != Medium.Water && !Herd.Airborne(in a);
        }

        private bool FindPrey(Member p, double x, double y, double radius,
                               out double px, out double py, out double pz,
                               out double vx, out double vy, out long id, out bool aware) {
            px = py = pz = vx = vy = 0; id = -1; aware = false;
            // The search runs in shared coordinates, and the result is converted back into the
            // predator's local frame at the end.
            double wx = x + p.OffsetX, wy = y + p.OffsetY;
            // best starts at the search radius, so only prey strictly closer than the radius can
            // be found, and each closer find narrows the search.
            double best = radius;
            foreach (Member m in Members) {
                if (!Hunts(p.Species, m.Species)) continue;
                for (int i = 0; i < m.Herd.A.Length; i++) {
                    Animal a = m.Herd.A[i];
                    if (!a.Alive) continue;
                    if (!Reachable(p.Species.Stats, m.Species.Stats, in a)) continue;
                    double qx = a.X + m.OffsetX, qy = a.Y + m.OffsetY;
                    double d = Herd.Dist(qx - wx, qy - wy);
                    if (d >= best) continue;
                    best = d;
                    px = qx - p.OffsetX; py = qy - p.OffsetY; pz = a.Z;
                    // For example, serial 3 and index 5 give (3 << 32) | 5 = 12884901893. The cast
                    // to uint keeps the index out of the sign bits.
                    id = ((long)m.Serial << 32) | (uint)i;
                    aware = a.State == AnimalState.Alert || a.State == AnimalState.Flee;
                    vx = Math.Cos(a.Heading) * a.Speed;
                    vy = Math.Sin(a.Heading) * a.Speed;
                }
            }
            return id >= 0;
        }

        private bool CatchPrey(Member p, long id, int ci) {
            // This reverses the packing: 12884901893 >> 32 gives 3, and masking with 0xFFFFFFFF
            // gives 5.
            int serial = (int)(id >> 32), ix = (int)(id & 0xFFFFFFFF);
            foreach (Member m in Members) {
                if (m.Serial != serial) continue;
                // A prey that is already dead, or an index past the herd's size, fails without
                // asking ConfirmCatch.
                if (ix >= m.Herd.A.Length || !m.Herd.A[ix].Alive) return false;
                if (ConfirmCatch != null && !ConfirmCatch(p, ci, m, ix)) return false;
                m.Herd.A[ix].Alive = false;
                // whatever the rest were doing, the whole herd runs
                m.Herd.Threaten(m.Herd.A[ix].X, m.Herd.A[ix].Y, 30, 0.0, 1.0, false);
                Killed?.Invoke(m, ix, p.Species);
                // The predator is credited with the prey species' full mass, and the Meal setting
                // is not applied here.
                p.Herd.Eaten += m.Species.Mass;
                return true;
            }
            return false;
        }
    }
}
