/*
 * Simulates one herd of a single species in flat local coordinates, advanced by repeated calls to
 * Step with the game clock. The caller supplies terrain through Height and Habitable, sets
 * Daylight, and for predators provides the FindPrey and Catch callbacks; Hear and Threaten push
 * disturbances in between steps. Each Step first computes shared values (herd centre, mean flight
 * direction, a roughly once-per-second check flag), runs the predator hunger clock and the flock's
 * flight plan, rebuilds the spatial grid, and only then calls Think for each living animal. Think
 * picks a wanted direction, speed and height from the animal's state, and Separate, Move and Climb
 * turn these into motion under turn, acceleration and stamina limits.
 */
using System;
using System.Collections.Generic;

namespace KerbinFauna.Logic
{
    // One herd of animals in flat local coordinates, sharing a group plan.
    public sealed class Herd
    {
        // How fast the alarm spreads through the herd, in m/s.
        private const double AlarmSpeed = 25;

        /// <summary>
        /// Returns true when prey is found within radius around (x, y), and fills in its position,
        /// velocity, id and aware flag. Stalk reads only the position and the aware flag; Chase
        /// uses every output and passes the id on to Catch.
        /// </summary>
        public delegate bool PreyFinder(double x, double y, double radius,
            out double px, out double py, out double pz,
            out double vx, out double vy, out long id, out bool aware);

        public readonly SpeciesStats S;
        /// <summary>
        /// Dead animals stay in the array with Alive false, and every loop here skips them, so
        /// indices stay stable and match cellNext.
        /// </summary>
        public readonly Animal[] A;

        // Height at (x, y), for picking the uphill way out. Set by the caller.
        public Func<double, double, double> Height;
        /// <summary>
        /// Defaults to treating all ground as habitable, so Settle, PickTarget, NewWaypoint and
        /// Open reject no spot until the caller replaces it.
        /// </summary>
        public Func<double, double, bool> Habitable = (x, y) => true;
        /// <summary>
        /// The clock of the last Step. AnchorAt is evaluated at it, and Step compares the new time
        /// against it to detect jumps.
        /// </summary>
        public double Time;
        /// <summary>
        /// Countdown in seconds for predators: when it reaches zero while awake, idle members start
        /// stalking. Fed resets it to HungerTime, and GiveUp sets it to a retry delay.
        /// </summary>
        public double Hunger;
        /// <summary>
        /// Compared against S.Meal after each successful catch; once it reaches the meal size it is
        /// reset to zero and the herd is fed.
        /// </summary>
        public double Eaten;
        /// <summary>
        /// Counts down by dt each Step. Fleeing animals calm down only once it is at or below zero
        /// and they are more than 1.5 FleeRadius from the threat.
        /// </summary>
        public double ThreatX, ThreatY, ThreatTimer;
        public double GroupX, GroupY;      // current waypoint
        private bool groupLands;           // whether the group comes down
        /// <summary>
        /// Seconds until a herd that flies only sometimes takes off again; refilled to between 0.5
        /// and 1.5 FlightInterval at each take-off.
        /// </summary>
        private double relocate;
        /// <summary>
        /// Read by Awake: above 0.3 counts as day for diurnal species, below 0.15 as night for the
        /// others.
        /// </summary>
        public double Daylight = 1;

        public PreyFinder FindPrey;         // predators only
        /// <summary>
        /// Called with the prey id and the hunter's index in A; only a true result counts as a
        /// catch.
        /// </summary>
        public Func<long, int, bool> Catch; // verify-and-claim prey id → success

        private readonly Random rng;
        /// <summary>
        /// Random phases in [0, 6.28) that make this herd's anchor path its own; p1 also serves as
        /// the fallback drift heading in PickTarget.
        /// </summary>
        private readonly double p1, p2, p3, p4;
        private double centreX, centreY;
        /// <summary>
        /// Unit vector of the summed velocities of animals that are fleeing or flying, or zero when
        /// they are at rest; it steers the group together.
        /// </summary>
        private double flightX, flightY;
        /// <summary>
        /// Drops by dt each Step; when it reaches zero, that step runs the costlier terrain and
        /// prey checks and refills it to 1 second.
        /// </summary>
        private double checkTimer;
        /// <summary>
        /// Live count from the latest Step, used to share out vigilance while grazing.
        /// </summary>
        private int alive;

        // Spatial grid for neighbour queries, rebuilt each step.
        private readonly Dictionary<long, int> cellHead = new Dictionary<long, int>();
        /// <summary>
        /// Per-animal link in the grid: cellHead maps a cell key to the last animal inserted there,
        /// and cellNext[i] gives the previous one in the same cell, with -1 ending the chain.
        /// </summary>
        private readonly int[] cellNext;
        /// <summary>
        /// At least four body lengths (and at least 0.5 m). Separate's widest gap, three body
        /// lengths, fits inside one cell, so the 3x3 block search finds every neighbour close
        /// enough to push.
        /// </summary>
        private readonly double cell;
        /// <summary>
        /// Herd radius in metres. For example, with BodyLength 2 and 25 animals it is at least 2 *
        /// 1.4 * 5 = 14 m, or S.Spread if that is larger.
        /// </summary>
        private readonly double spread;

        public Herd(SpeciesStats s, int count, int seed, double time)
        {
            S = s;
            rng = new Random(seed);
            A = new Animal[count];
            cellNext = new int[count];
            cell = Math.Max(s.BodyLength * 4, 0.5);
            spread = Math.Max(s.Spread, s.BodyLength * 1.4 * Math.Sqrt(count));
            // The phases have to be drawn before AnchorAt is called below, because it reads them.
            p1 = rng.NextDouble() * 6.28; p2 = rng.NextDouble() * 6.28;
            p3 = rng.NextDouble() * 6.28; p4 = rng.NextDouble() * 6.28;
            Time = time;
            // The herd starts part way through its hunger countdown, somewhere in [0, HungerTime).
            Hunger = s.HungerTime * rng.NextDouble();
            relocate = s.FlightInterval * (0.5 + rng.NextDouble());
            double ax, ay;
            AnchorAt(time, out ax, out ay);
            GroupX = ax; GroupY = ay;

            // Scattered over a disc around the anchor.
            for (int i = 0; i < count; i++)
            {
                // Taking the square root of the uniform draw spreads animals evenly over the
                // disc's area; without it they would crowd near the anchor.
                double r = spread * Math.Sqrt(rng.NextDouble());
                double th = rng.NextDouble() * 2 * Math.PI;
                A[i] = new Animal
                {
                    X = ax + r * Math.Cos(th), Y = ay + r * Math.Sin(th),
                    Heading = rng.NextDouble() * 2 * Math.PI,
                    Timer = rng.NextDouble() * 10,
                    Stamina = 1, Detour = 9, Lane = rng.NextDouble() * 2 - 1,
                    Alive = true,
                };
                // Swimmers start at their own cruise depth; land and air animals stay at Z = 0.
                if (s.Medium == Medium.Water) A[i].Z = CruiseZ(in A[i]);
            }
            // A little stagger so herds don't all check on the same tick.
            checkTimer = rng.NextDouble();
        }

        // Move any animal standing somewhere uninhabitable to a habitable spot.
        public void Settle()
        {
            // Each animal gets up to eight random retries. These are centred on the local origin,
            // not the anchor, and the disc shrinks with each attempt: the first try uses the full
            // spread and the eighth only one eighth of it.
            for (int i = 0; i < A.Length; i++)
            {
                for (int k = 0; k < 8 && !Habitable(A[i].X, A[i].Y); k++)
                {
                    double r = spread * Math.Sqrt(rng.NextDouble()) * (1 - k / 8.0);
                    double th = rng.NextDouble() * 2 * Math.PI;
                    A[i].X = r * Math.Cos(th);
                    A[i].Y = r * Math.Sin(th);
                }
                // If all eight tries failed, the animal is placed exactly at the origin, whether
                // or not that spot is habitable.
                if (!Habitable(A[i].X, A[i].Y))
                    A[i].X = A[i].Y = 0; // nothing found — fall back to the origin
            }
        }

        public int AliveCount
        {
            // Recounted on every call; this does not use the cached count from Step.
            get { int n = 0; foreach (var a in A) if (a.Alive) n++; return n; }
        }

        /// <summary>
        /// Between Daylight 0.15 and 0.3, neither diurnal nor other non-Always species count as
        /// awake.
        /// </summary>
        public bool Awake => S.Activity == Activity.Always
            || (S.Activity == Activity.Day ? Daylight > 0.3 : Daylight < 0.15);

        /// <summary>
        /// Above 0.3 m counts as in the air. Swimmers have negative Z, so they never count as
        /// airborne.
        /// </summary>
        public static bool Airborne(in Animal a) => a.Z > 0.3;

        /// <summary>
        /// A power law in body mass and wingspan, using gravitational acceleration 9.81 and
        /// sea-level air density 1.225; with span fixed, it grows as mass to the 3/8 power.
        /// </summary>
        public static double Wingbeat(double mass, double span) =>
            Math.Pow(mass, 3.0 / 8) * Math.Sqrt(9.81) * Math.Pow(span, -23.0 / 24)
            * Math.Pow(span * span / 7, -1.0 / 3) * Math.Pow(1.225, -3.0 / 8);

        /// <summary>
        /// Depth is negative. For example, SwimDepth 5, DepthRange 10 and Lane 0.5 give -(5 + 0.5 *
        /// 10 * 0.4) = -7 m. Non-swimmers cruise at 0.
        /// </summary>
        private double CruiseZ(in Animal a) => S.Medium == Medium.Water
            ? -(S.SwimDepth + a.Lane * S.DepthRange * 0.4) : 0;

        // Two pairs of incommensurate sines, so the herd wanders across the
        // ground rather than circling.
        public void AnchorAt(double t, out double x, out double y)
        {
            // A species with no range or no range speed stays anchored at the origin.
            x = y = 0;
            if (S.Range <= 0 || S.RangeSpeed <= 0) return;
            // Rescale into a disc of the same average radius, so the herd covers
            // the ground its RangeSpeed was tuned for.
            double R = S.Range * 0.7071, w = S.RangeSpeed / (1.65 * R);
            // Each axis is a weighted sum whose weights add to 1, so each coordinate stays within
            // ±R. For Range 1000, R is about 707 m; with RangeSpeed 1, w = 1 / (1.65 * 707), about
            // 8.6e-4 rad/s.
            x = R * (0.6 * Math.Sin(w * t + p1) + 0.4 * Math.Sin(1.7 * w * t + p2));
            y = R * (0.6 * Math.Sin(0.83 * w * t + p3) + 0.4 * Math.Sin(1.37 * w * t + p4));
        }

        // Is anyone in the herd looking up or doing something other than
        // grazing, resting or eating?
        private bool Watchful()
        {
            // Scan counts down while a grazer has its head up, so a positive Scan means it is
            // looking around.
            foreach (var a in A) if (a.Alive && (a.Scan > 0
                || (a.State != AnimalState.Graze && a.State != AnimalState.Rest
                    && a.State != AnimalState.Eat))) return true;
            return false;
        }

        // A noise at (x, y): the level reaching the nearest animal decides
        // between alert and flight.
        public void Hear(double x, double y, double level, double absorb)
        {
            // Only the distance to the nearest live animal matters; a herd with no live animals
            // ignores the noise.
            double dist = double.MaxValue;
            foreach (var a in A)
                if (a.Alive) dist = Math.Min(dist, Dist(a.X - x, a.Y - y));
            if (dist == double.MaxValue) return;
            double at = Noise.At(level, dist, absorb);
            // Passing dist + 1 as the radius makes sure the nearest animal falls inside Threaten's
            // range. A fleeing reaction lasts 8 s, and an alert-only one 5 s with no flight.
            if (at >= S.FleeNoise) Threaten(x, y, 8, dist + 1, 1, false);
            else if (at >= S.AlertNoise) Threaten(x, y, 5, dist + 1, 1, true);
        }

        public void Threaten(double x, double y, double seconds, double radius = 0,
            double scale = 1, bool alertOnly = false)
        {
            // A herd that is all resting reacts at the shortest range, a
            // watchful one at the full range.
            bool atRest = true;
            // Dead animals are skipped here, and the range scale is 0.6 for a herd all at rest, 1
            // for a watchful herd, and 0.75 otherwise.
            foreach (var a in A) if (a.Alive && a.State != AnimalState.Rest) atRest = false;
            scale *= atRest ? 0.6 : Watchful() ? 1 : 0.75;
            double near = double.MaxValue; int j = -1;
            for (int i = 0; i < A.Length; i++)
                if (A[i].Alive && Dist(A[i].X - x, A[i].Y - y) < near)
                {
                    near = Dist(A[i].X - x, A[i].Y - y);
                    j = i;
                }
            // No live animal was found, so there is nobody to react.
            if (j < 0) return;
            bool fleeing = false;
            foreach (var a in A) if (a.Alive && a.State == AnimalState.Flee) fleeing = true;
            double rad = Math.Max(S.FleeRadius * scale, radius);
            // In the flight branch the threat radius is the larger of the scaled FleeRadius and
            // the caller's radius. Animals already fleeing keep their timers, and ThreatTimer is
            // only ever extended here.
            if (!alertOnly && near < rad)
            {
                ThreatX = x; ThreatY = y; ThreatTimer = Math.Max(ThreatTimer, seconds);
                for (int i = 0; i < A.Length; i++)
                    if (A[i].Alive && A[i].State != AnimalState.Flee)
                    {
                        // Resting animals need 1–2 s to get up, others 0.2–0.7 s. For animals
                        // outside the radius, the alarm also has to reach them from the nearest
                        // animal at AlarmSpeed, so one 50 m away waits an extra 2 s.
                        double delay = A[i].State == AnimalState.Rest
                            ? 1 + rng.NextDouble() : 0.2 + rng.NextDouble() * 0.5;
                        if (Airborne(in A[i])) delay = 0; // already up
                        if (Dist(A[i].X - x, A[i].Y - y) >= rad)
                            delay += Dist(A[i].X - A[j].X, A[i].Y - A[j].Y) / AlarmSpeed;
                        A[i].Timer = delay;
                        A[i].State = AnimalState.Flee;
                        // Resets any earlier detour; the flee code sets a new one at its next
                        // check.
                        A[i].Detour = 9;
                        A[i].Settle = false;
                    }
                return;
            }

            // Already running: noticing something new doesn't make it start over.
            if (fleeing || near >= Math.Max(S.AlertRadius * scale, radius)) return;
            // Only grounded animals that are grazing, walking, resting or already alert turn to
            // look. Those already alert keep at least 2 s more, and the others get 4–10 s.
            ThreatX = x; ThreatY = y;
            for (int i = 0; i < A.Length; i++)
            {
                var st = A[i].State;
                if (!A[i].Alive || Airborne(in A[i])) continue;
                if (st != AnimalState.Graze && st != AnimalState.Walk
                    && st != AnimalState.Rest && st != AnimalState.Alert) continue;
                A[i].Timer = st == AnimalState.Alert
                    ? Math.Max(A[i].Timer, 2) : 4 + rng.NextDouble() * 6;
                A[i].State = AnimalState.Alert;
                A[i].Settle = false;
            }
        }

        public void Step(double dt, double time)
        {
            // A gap in the clock — e.g. returning from the tracking station —
            // would make every animal race across the map on the next step.
            // More than a little of it and we simply *arrive* where it is.
            if (time - Time > 30) Jump(time);
            Time = time;
            // A zero or negative dt still updates the clock, but moves nothing.
            if (dt <= 0) return;
            ThreatTimer -= dt;

            // Sums the live animals' positions for the centre, and the velocity vectors of those
            // fleeing or flying for the shared flight direction.
            double sx = 0, sy = 0, vx = 0, vy = 0;
            int n = 0;
            foreach (var a in A)
                if (a.Alive)
                {
                    sx += a.X; sy += a.Y; n++;
                    if (a.State == AnimalState.Flee || a.State == AnimalState.Fly)
                    {
                        vx += Math.Cos(a.Heading) * a.Speed;
                        vy += Math.Sin(a.Heading) * a.Speed;
                    }
                }
            // With no live animals, the cached centre, flight direction and count keep their old
            // values.
            if (n == 0) return;
            alive = n;
            centreX = sx / n; centreY = sy / n;
            double v2 = Dist(vx, vy);
            flightX = v2 > 1e-6 ? vx / v2 : 0;
            flightY = v2 > 1e-6 ? vy / v2 : 0;

            checkTimer -= dt;
            bool check = checkTimer <= 0;
            // Refilling to 1 rather than adding 1 keeps the checks at most once per step and about
            // once per second of game time.
            if (check) checkTimer = 1;

            // Predators get hungry and set off to hunt.
            if (S.Diet == Diet.Predator)
            {
                Hunger -= dt;
                // Only animals grazing, or walking without heading to bed down, start a hunt. The
                // 900 s on their timer is how long they stalk before giving up.
                if (Hunger <= 0 && Awake && FindPrey != null)
                    for (int i = 0; i < A.Length; i++)
                        if (A[i].Alive && (A[i].State == AnimalState.Graze
                            || (A[i].State == AnimalState.Walk && !A[i].Settle)))
                        { A[i].State = AnimalState.Stalk; A[i].Timer = 900; }
            }

            // Decide whether the group is in the air this spell and whether it is
            // coming down. Everyone in the mid-air states follows from this.
            if (S.Medium == Medium.Air) FlockPlan(dt);

            // Spatial index.
            cellHead.Clear();
            // Built from positions before anyone moves this step. Later animals in the loop look
            // up their neighbours by these cells but read the updated coordinates.
            for (int i = 0; i < A.Length; i++)
                if (A[i].Alive)
                {
                    long k = CellKey(A[i].X, A[i].Y);
                    cellNext[i] = cellHead.TryGetValue(k, out int h) ? h : -1;
                    cellHead[k] = i;
                }

            // Animals are updated in array order, so later ones already see the moves made by
            // earlier ones in Separate.
            for (int i = 0; i < A.Length; i++)
                if (A[i].Alive) Think(i, dt, check);
        }

        private void FlockPlan(double dt)
        {
            // on is true only when no live animal is flying, landing or fleeing; flying is true if
            // any animal is flying.
            bool on = true; bool flying = false;
            foreach (var a in A)
                if (a.Alive)
                {
                    if (a.State == AnimalState.Fly || a.State == AnimalState.Land
                        || a.State == AnimalState.Flee) on = false;
                    if (a.State == AnimalState.Fly) flying = true;
                }

            relocate -= dt;
            // Take-off happens when everyone is down and awake, either at once for species that
            // always fly, or when relocate runs out for the others. Species that fly only
            // sometimes aim for a landing waypoint.
            if (on && Awake
                && (S.Flight == Flight.Always || relocate <= 0))
            {
                relocate = S.FlightInterval * (0.5 + rng.NextDouble());
                NewWaypoint(S.Flight == Flight.Sometimes, centreX, centreY);
                // Alert animals stay behind on the ground; everyone else takes off together.
                for (int i = 0; i < A.Length; i++)
                    if (A[i].Alive && A[i].State != AnimalState.Alert)
                    { A[i].State = AnimalState.Fly; A[i].Settle = false; }
                return;
            }
            if (!flying) return;

            // At night a species that is always flying looks for somewhere to
            // come down.
            if (!Awake && S.Flight == Flight.Always && !groupLands)
                NewWaypoint(true, centreX, centreY);
            // The group waits until its centre is within spread + 20 m of the waypoint (34 m for a
            // 14 m spread) before landing or picking the next leg.
            if (Dist(centreX - GroupX, centreY - GroupY) > spread + 20) return;
            if (groupLands)
            {
                // Everyone picks their own spot around the waypoint.
                for (int i = 0; i < A.Length; i++)
                    if (A[i].Alive && A[i].State == AnimalState.Fly)
                    {
                        double r = spread * 0.6 * Math.Sqrt(rng.NextDouble());
                        double th = rng.NextDouble() * 2 * Math.PI;
                        A[i].TargetX = GroupX + r * Math.Cos(th);
                        A[i].TargetY = GroupY + r * Math.Sin(th);
                        A[i].State = AnimalState.Land;
                    }
            }
            else NewWaypoint(false, centreX, centreY);
        }

        private void NewWaypoint(bool land, double fromX, double fromY)
        {
            double ax, ay;
            AnchorAt(Time, out ax, out ay);
            // Landing spots are drawn within four spreads of the anchor, and cruising waypoints
            // within the whole Range.
            double R = land ? spread * 4 : S.Range;
            for (int k = 0; k < 8; k++)
            {
                double r = R * Math.Sqrt(rng.NextDouble()), th = rng.NextDouble() * 2 * Math.PI;
                double nx = ax + r * Math.Cos(th), ny = ay + r * Math.Sin(th);
                // Points within two spreads of the start are rejected except on the eighth try, so
                // the group moves somewhere new when it can. Uninhabitable landing spots are
                // rejected on every try.
                if (Dist(nx - fromX, ny - fromY) < spread * 2 && k < 7) continue;
                if (land && !Habitable(nx, ny)) continue; // out to sea, or in a wall
                GroupX = nx; GroupY = ny; groupLands = land; return;
            }
            // After eight failures the group heads for the anchor, and it only lands there if the
            // anchor itself is habitable.
            GroupX = ax; GroupY = ay;
            groupLands = land && Habitable(ax, ay);
        }

        // The clock jumped (e.g. returning from the tracking station): put the
        // herd where it *would* be, mid-grazing, and let it begin again.
        private void Jump(double time)
        {
            AnchorAt(Time, out double ax0, out double ay0);
            AnchorAt(time, out double ax, out double ay);
            for (int i = 0; i < A.Length; i++)
            {
                // Every entry, dead or alive, is shifted by the anchor's displacement, so the herd
                // keeps its shape while moving along its path.
                A[i].X += ax - ax0; A[i].Y += ay - ay0;
                A[i].Speed = 0; A[i].YawRate = 0; A[i].VZ = 0;
                A[i].Stamina = 1; A[i].Settle = false; A[i].Scan = 0;
                A[i].Z = CruiseZ(in A[i]);
                A[i].State = Awake ? AnimalState.Graze : AnimalState.Rest;
                A[i].Timer = rng.NextDouble() * 10;
            }
            ThreatTimer = 0;
            // Hunger counts down by the skipped time but never below zero, so a predator herd may
            // start hunting on the next step.
            if (S.Diet == Diet.Predator) Hunger = Math.Max(Hunger - (time - Time), 0);
        }

        /// <summary>
        /// Full RunSpeed at stamina 0.2 and above, falling linearly to TrotSpeed at zero. For
        /// example, with Trot 4, Run 10 and stamina 0.1, the cap is 4 + 6 * 0.5 = 7 m/s.
        /// </summary>
        private double RunCap(in Animal a) => S.TrotSpeed
            + (S.RunSpeed - S.TrotSpeed) * Math.Min(1.0, a.Stamina * 5);

        private void Think(int i, double dt, bool check)
        {
            ref var a = ref A[i];
            double dx = 0, dy = 0, want = 0;
            // The wanted height starts at cruise depth, and individual states override it.
            double z = CruiseZ(in a);
            a.Timer -= dt;

            // The charge is over the moment the hunter is no longer chasing.
            if (a.State != AnimalState.Chase) a.Lunge = 0;

            // For air species, the flying, landing and fleeing states are handled by ThinkAir
            // instead of the ground states below.
            if (S.Medium == Medium.Air && (a.State == AnimalState.Fly
                || a.State == AnimalState.Land || a.State == AnimalState.Flee))
            {
                ThinkAir(ref a, dt, ref dx, ref dy, ref want, ref z);
                Separate(i, ref dx, ref dy, ref want);
                Move(ref a, dx, dy, want, dt);
                Climb(ref a, z, dt);
                return;
            }

            switch (a.State)
            {
                case AnimalState.Graze:
                    // Head down, so not watching. Vigilance is shared out: the
                    // more animals, the less often each one looks up.
                    if (a.Scan > 0) a.Scan -= dt;
                    else
                    {
                        // f is each animal's share of time spent looking up. The look rate f /
                        // (3(1 - f)) per second gives that duty cycle. For example, Vigilance 0.5
                        // with 25 alive gives f = 0.1, or about one look every 27 s.
                        double f = Math.Min(0.9, S.Vigilance / Math.Sqrt(alive));
                        double lookDur = 3;
                        if (rng.NextDouble() < f / (lookDur * (1 - f)) * dt)
                            a.Scan = lookDur * (0.6 + rng.NextDouble() * 0.8);
                    }
                    if (a.Timer <= 0)
                        // At night they gather back where they bed down.
                        if (Awake) PickTarget(ref a);
                        else
                        {
                            // At night they walk to a spot within 0.3 spread of the herd centre,
                            // and Settle makes the walk end in Rest instead of Graze.
                            double r = spread * 0.3 * Math.Sqrt(rng.NextDouble());
                            double th = rng.NextDouble() * 2 * Math.PI;
                            a.TargetX = centreX + r * Math.Cos(th);
                            a.TargetY = centreY + r * Math.Sin(th);
                            a.State = AnimalState.Walk; a.Settle = true;
                            a.Timer = 60;
                        }
                    break;

                case AnimalState.Rest:
                    if (a.Timer <= 0)
                        if (Awake) { a.State = AnimalState.Graze; a.Timer = rng.NextDouble() * 8; }
                        else a.Timer = 60 + rng.NextDouble() * 180; // stay down all night
                    break;

                case AnimalState.Alert:
                    // Orient on the noise for a moment and then go back to what
                    // they were doing.
                    dx = ThreatX - a.X; dy = ThreatY - a.Y;
                    if (a.Timer <= 0) { a.State = AnimalState.Graze; a.Timer = 2 + rng.NextDouble() * 6; }
                    break;

                case AnimalState.Walk:
                    dx = a.TargetX - a.X; dy = a.TargetY - a.Y;
                    double d = Dist(dx, dy);
                    // Speed falls off within twice WalkSpeed of the target; for example, 3 m out
                    // it walks at 1.5 m/s.
                    want = Math.Min(S.WalkSpeed, d * 0.5); // arrive, don't overshoot
                    // Stop rather than walk off a cliff. If the way ahead is
                    // ruined, give up on the spot; if the animal itself is on
                    // bad ground, head back the other way.
                    if (check && d > 1 && !Open(in a, Math.Atan2(dy, dx), Math.Min(d, 5)))
                    {
                        // On good ground, a zero timer ends the walk on this same step. On bad
                        // ground the animal retargets 8 m back the way it came, if that way is
                        // open.
                        if (Habitable(a.X, a.Y)) a.Timer = 0;
                        else if (Open(in a, Math.Atan2(-dy, -dx), 5))
                        { a.TargetX = a.X - dx / d * 8; a.TargetY = a.Y - dy / d * 8; }
                    }
                    // A walk also ends after its timer runs out (60 s from PickTarget), even if
                    // the target was not reached.
                    if (d < 1 || a.Timer <= 0)
                    {
                        want = 0;
                        if (a.Settle)
                        {
                            // Night in: lie down until daylight rather than pick
                            // somewhere new and keep going.
                            a.Settle = false;
                            a.State = AnimalState.Rest;
                            a.Timer = 60 + rng.NextDouble() * 180;
                        }
                        else { a.State = AnimalState.Graze; a.Timer = 4 + rng.NextDouble() * 12; }
                    }
                    break;

                case AnimalState.Flee:
                    dx = a.X - ThreatX; dy = a.Y - ThreatY;
                    double dist = Dist(dx, dy);
                    // A moment's delay before bolting.
                    want = a.Timer > 0 ? 0 : RunCap(in a);
                    dx /= Math.Max(dist, 1e-6); dy /= Math.Max(dist, 1e-6);
                    // Lean towards high ground if there's an uphill anywhere
                    // near that way out.
                    if (check && Height != null && S.EscapeUphill > 0)
                    {
                        // Central differences over ±5 m give the slope. Slopes under 5% count as
                        // flat, and UpX/UpY keep their last value between checks.
                        double gx = (Height(a.X + 5, a.Y) - Height(a.X - 5, a.Y)) / 10,
                               gy = (Height(a.X, a.Y + 5) - Height(a.X, a.Y - 5)) / 10;
                        double g2 = Dist(gx, gy);
                        a.UpX = g2 > 0.05 ? gx / g2 : 0;
                        a.UpY = g2 > 0.05 ? gy / g2 : 0;
                    }
                    // The uphill pull is added only if uphill does not point mostly back toward
                    // the threat (the dot product is above -0.3).
                    if (a.UpX * dx + a.UpY * dy > -0.3)
                    {
                        dx += S.EscapeUphill * a.UpX;
                        dy += S.EscapeUphill * a.UpY;
                    }
                    // Away from the threat, plus a pull along the neighbours'
                    // flight direction (or the herd's, with no fleeing
                    // neighbours) and towards the herd centre.
                    Local(i, out double hx, out double hy, out double lx, out double ly, out int nn);
                    double f2 = Dist(hx, hy);
                    double fx = f2 > 1e-6 ? hx / f2 : flightX;
                    double fy = f2 > 1e-6 ? hy / f2 : flightY;
                    // The pull toward the centre grows with distance and reaches one unit, equal
                    // to the away-from-threat pull, at four spreads from the centre.
                    dx += S.Cohesion * fx + (centreX - a.X) / (spread * 4);
                    dy += S.Cohesion * fy + (centreY - a.Y) / (spread * 4);
                    // Closing the gap to neighbours also keeps everyone on
                    // nearly the same heading.
                    if (nn > 0)
                    {
                        dx += S.Cohesion * (lx - a.X) / cell;
                        dy += S.Cohesion * (ly - a.Y) / cell;
                    }
                    // Whoever is out ahead of the group eases off so the rest
                    // can catch up.
                    if (dist > S.FleeRadius)
                    {
                        // toward measures in spreads how far ahead of the centre the animal is
                        // along the flight direction. With Cohesion 1 and toward 0.4, speed is
                        // multiplied by 0.8, and the factor never drops below 0.7.
                        double toward = ((a.X - centreX) * fx + (a.Y - centreY) * fy) / spread;
                        want *= Math.Max(0.7, Math.Min(1, 1 - 0.5 * S.Cohesion * toward));
                    }
                    // Swimmers dive deep.
                    if (S.Medium == Medium.Water) z = -(S.SwimDepth + S.DepthRange);
                    // Blocked ahead: swerve to whichever side is open, or stop.
                    if (check)
                    {
                        double hd = Math.Atan2(dy, dx);
                        // Looks ahead 10 m, or 1.5 s of travel at the current speed, whichever is
                        // further.
                        double look = Math.Max(10, a.Speed * 1.5);
                        a.Detour = 9;
                        if (!Open(in a, hd, look))
                            a.Detour = Open(in a, hd + Math.PI / 2, look) ? hd + Math.PI / 2
                                : Open(in a, hd - Math.PI / 2, look) ? hd - Math.PI / 2 : 10;
                    }
                    // The detour found at the last check is kept until the next one: stop, or run
                    // at right angles to the blocked heading.
                    if (a.Detour == 10) want = 0;
                    else if (a.Detour != 9) { dx = Math.Cos(a.Detour); dy = Math.Sin(a.Detour); }
                    // Calming down needs both an expired threat timer and a 1.5 FleeRadius gap,
                    // and the grazing timer is then 0.5 to 1.5 times CalmAfter.
                    if (ThreatTimer <= 0 && dist > S.FleeRadius * 1.5)
                    {
                        a.State = AnimalState.Graze; a.Timer = S.CalmAfter * (0.5 + rng.NextDouble());
                    }
                    break;

                case AnimalState.Stalk:
                    // Searching needs the check tick. A sighting updates the target, and chasing
                    // starts early when the aware flag is set and the prey is within twice
                    // ChaseRadius.
                    if (check && FindPrey != null
                        && FindPrey(a.X, a.Y, S.HuntRadius,
                            out double sx, out double sy, out _, out _, out _, out _, out bool spotted))
                    {
                        a.TargetX = sx; a.TargetY = sy;
                        if (spotted && Dist(sx - a.X, sy - a.Y) < S.ChaseRadius * 2)
                            a.State = AnimalState.Chase;
                    }
                    else if (check && Dist(a.TargetX - a.X, a.TargetY - a.Y) < 2)
                        PickTarget(ref a, AnimalState.Stalk);
                    dx = a.TargetX - a.X; dy = a.TargetY - a.Y;
                    // It walks while more than four chase radii from the target, and slows to
                    // StalkSpeed closer in.
                    want = Dist(dx, dy) > S.ChaseRadius * 4 ? S.WalkSpeed : S.StalkSpeed;
                    if (Dist(dx, dy) < S.ChaseRadius) a.State = AnimalState.Chase;
                    // The 900 s timer from Step ran out without a chase.
                    if (a.Timer <= 0) GiveUp(ref a, 300); // prey wandered away
                    break;

                case AnimalState.Chase:
                    // Give up only if the prey is gone.
                    if (FindPrey == null || !FindPrey(a.X, a.Y, S.ChaseRadius * 4,
                        out double qx, out double qy, out double qz, out double pvx, out double pvy,
                        out long pid, out bool aware))
                    { GiveUp(ref a, 120); break; }

                    // Aim where the prey *will* be, so it closes.
                    double dd = Dist(qx - a.X, qy - a.Y);
                    // On land the catch range is one body length, measured horizontally between
                    // centres.
                    bool close = dd < S.BodyLength;
                    if (S.Medium == Medium.Water)
                    {
                        // Hunt in the water column: match the prey's depth. And
                        // the catch is by striking distance from the snout.
                        z = qz;
                        dd = Math.Sqrt(dd * dd + (qz - a.Z) * (qz - a.Z));
                        // Swimmers measure from a point half a body length ahead of their centre
                        // and need 0.3 body lengths in 3D, so the prey has to be in front of them.
                        double ox = qx - a.X - Math.Cos(a.Heading) * 0.5 * S.BodyLength;
                        double oy = qy - a.Y - Math.Sin(a.Heading) * 0.5 * S.BodyLength;
                        close = Math.Sqrt(ox * ox + oy * oy + (qz - a.Z) * (qz - a.Z))
                            < 0.3 * S.BodyLength;
                    }
                    // When Eaten reaches the meal size, Fed is called and the method returns
                    // without Separate or Move. Otherwise the hunter holds still at the prey.
                    if (close && Catch != null && Catch(pid, i))
                    {
                        // Eat until full, then the herd gathers at the kill.
                        if (Eaten >= S.Meal)
                        { Eaten = 0; Fed(qx, qy); return; }
                        want = 0;
                    }
                    else
                    {
                        // The lead is the time to close at current speed, floored at 1 m/s and
                        // capped at 1.5 s. For example, 20 m at 10 m/s gives 2 s, capped to 1.5,
                        // so it aims at the prey's position 1.5 s ahead.
                        double lead = Math.Min(dd / Math.Max(a.Speed, 1), 1.5);
                        dx = qx + pvx * lead - a.X;
                        dy = qy + pvy * lead - a.Y;
                        want = RunCap(in a);
                        if (S.Medium == Medium.Water)
                        {
                            // Swimmers strike in a short charge, then recover
                            // before the next one.
                            double aim = Wrap(Math.Atan2(qy - a.Y, qx - a.X) - a.Heading);
                            // A charge lasts 0.35 s, then Lunge is set to -1 and counts up to
                            // zero, giving 1 s of recovery. A new charge starts only within 1.5
                            // body lengths with the prey within 0.8 rad of the heading.
                            if (a.Lunge > 0) { if ((a.Lunge -= dt) <= 0) a.Lunge = -1; }
                            else if (a.Lunge < 0) a.Lunge = Math.Min(0, a.Lunge + dt);
                            else if (dd < 1.5 * S.BodyLength && Math.Abs(aim) < 0.8)
                                a.Lunge = 0.35;
                            // During a charge it aims straight at the prey at three times the run
                            // cap, and Move also triples its turn and acceleration limits.
                            if (a.Lunge > 0) { dx = qx - a.X; dy = qy - a.Y; want = 3 * RunCap(in a); }
                            else if (dd < 5 * S.BodyLength)
                                want = Math.Min(want, Dist(pvx, pvy) + 1.5);
                        }

                        if (a.Stamina <= 0.02)
                            GiveUp(ref a, 600); // exhausted before it could catch anything
                    }
                    break;

                case AnimalState.Eat:
                    // Ambling towards the kill. Once there they stop and eat,
                    // then lie up near it.
                    dx = a.TargetX - a.X; dy = a.TargetY - a.Y;
                    double fromKill = Dist(dx, dy);
                    // Slows down within twice WalkSpeed of its spot and stops within 1 m; after
                    // EatTime it lies up for 2–6 minutes.
                    want = fromKill > 1 ? Math.Min(S.WalkSpeed, fromKill * 0.5) : 0;
                    if (fromKill <= 1) { dx = dy = 0; }
                    if (a.Timer <= 0) { a.State = AnimalState.Rest; a.Timer = 120 + rng.NextDouble() * 240; }
                    break;
            }
            // Eaters skip separation, so they can crowd round the kill without pushing each other
            // off their spots.
            if (a.State != AnimalState.Eat) Separate(i, ref dx, ref dy, ref want);
            Move(ref a, dx, dy, want, dt);
            // Land animals never change height.
            if (S.Medium == Medium.Land) return;
            // Ease towards the wanted height or depth.
            Climb(ref a, z, dt);
        }

        // Fly -> Land -> Graze (or Rest), plus flight-specific Flee.
        private void ThinkAir(ref Animal a, double dt, ref double dx, ref double dy,
            ref double want, ref double z)
        {
            // Each bird's cruise altitude is within ±20% of FlyHeight, set by its Lane.
            double crossAlt = S.FlyHeight * (1 + 0.2 * a.Lane);
            switch (a.State)
            {
                case AnimalState.Fly:
                    dx = GroupX - a.X; dy = GroupY - a.Y;
                    double d = Math.Max(Dist(dx, dy), 1e-6);
                    // A unit pull toward the waypoint, plus Cohesion along the flock's flight
                    // direction, plus a pull toward the centre that reaches one unit at two
                    // spreads.
                    dx = dx / d + S.Cohesion * flightX + (centreX - a.X) / (spread * 2);
                    dy = dy / d + S.Cohesion * flightY + (centreY - a.Y) / (spread * 2);
                    want = S.FlySpeed; z = crossAlt;
                    break;

                case AnimalState.Flee:
                    dx = a.X - ThreatX; dy = a.Y - ThreatY;
                    double f = Math.Max(Dist(dx, dy), 1e-6);
                    dx = dx / f + S.Cohesion * flightX;
                    dy = dy / f + S.Cohesion * flightY;
                    // A moment's delay before taking off.
                    want = a.Timer > 0 ? 0 : RunCap(in a);
                    // Then climb above the usual cruise altitude.
                    z = a.Timer > 0 ? 0 : crossAlt * 1.3;
                    // On calming down, the bird picks a new group waypoint from a point four
                    // spreads further along its escape line. That waypoint is a landing one for
                    // part-time fliers or at night.
                    if (ThreatTimer <= 0 && f > S.FleeRadius * 1.5)
                    {
                        a.State = AnimalState.Fly;
                        NewWaypoint(S.Flight == Flight.Sometimes || !Awake,
                            a.X + dx / Dist(dx, dy) * spread * 4,
                            a.Y + dy / Dist(dx, dy) * spread * 4);
                    }
                    break;

                case AnimalState.Land:
                    dx = a.TargetX - a.X; dy = a.TargetY - a.Y;
                    double h = Dist(dx, dy);
                    // Stop-from-speed distance: the radius over which we should
                    // already have begun slowing.
                    double stopR = S.MinFlySpeed * S.MinFlySpeed / S.LateralAccel;
                    // Still high up with the target already inside stop
                    // distance: land ahead (3x current height) instead of
                    // circling back, if that spot is habitable.
                    if (a.Z > 1.5 && h < 2 * stopR)
                    {
                        double look = 3 * a.Z;
                        double nx = a.X + Math.Cos(a.Heading) * look;
                        double ny = a.Y + Math.Sin(a.Heading) * look;
                        if (Habitable(nx, ny))
                        { a.TargetX = nx; a.TargetY = ny; dx = nx - a.X; dy = ny - a.Y; h = look; }
                    }
                    // Glide down: height falls off with distance, reaching the
                    // ground 5 m from the spot.
                    z = Math.Min(crossAlt, Math.Max(0, (h - 5) / 3));
                    // Hold flight speed up high, slow down as we approach the ground.
                    want = a.Z > 1.5 || (Airborne(in a) && a.VZ > 0)
                        ? Math.Max(S.MinFlySpeed, Math.Min(S.FlySpeed, h * 0.5))
                        : Math.Min(S.WalkSpeed * 2, h * 0.5);
                    if (h < 1) { dx = 0; dy = 0; }
                    // It touches down only once low and slow. After landing, the timer gives 3–13
                    // s before the next grazing decision.
                    if (a.Z <= 0.05 && a.Speed <= S.WalkSpeed * 2.1)
                    {
                        a.Z = 0; a.VZ = 0;
                        // Settle in until daylight rather than forage all night.
                        a.State = Awake ? AnimalState.Graze : AnimalState.Rest;
                        a.Timer = 3 + rng.NextDouble() * 10;
                    }
                    break;
            }
            // Never drop below minimum flying speed while high up, regardless of
            // state. Below it the wings cannot hold the animal up.
            if (a.Z > 1.5) want = Math.Max(want, S.MinFlySpeed);
        }
        // z is negative down in the water (depth), positive up in the air.
        private void Climb(ref Animal a, double z, double dt)
        {
            // Below minimum flying speed, can't hold altitude — abandon climb
            // and come down.
            if (S.Medium == Medium.Air && a.Speed < S.MinFlySpeed)
                z = Math.Min(z, 1);
            // Wanted vertical speed is half the height error per second, limited to ±ClimbRate.
            // For example, 20 m below a target with ClimbRate 3, it climbs at 3 m/s.
            double rate = Clamp((z - a.Z) * 0.5, -S.ClimbRate, S.ClimbRate);
            a.VZ += Clamp(rate - a.VZ, -S.Accel * dt, S.Accel * dt);
            a.Z += a.VZ * dt;
            // Fliers cannot sink below the ground, and swimmers stay at least 0.5 m under the
            // surface.
            if (S.Medium == Medium.Air && a.Z < 0) { a.Z = 0; a.VZ = 0; }
            if (S.Medium == Medium.Water && a.Z > -0.5) { a.Z = -0.5; a.VZ = Math.Min(a.VZ, 0); }
        }

        // Is the ground a short way along this heading habitable?
        private bool Open(in Animal a, double heading, double look) =>
            Habitable(a.X + Math.Cos(heading) * look, a.Y + Math.Sin(heading) * look);

        // A hunt that came to nothing: rest, and hunt again later.
        private void GiveUp(ref Animal a, double retry)
        {
            a.State = AnimalState.Rest;
            a.Timer = 60 + rng.NextDouble() * 60;
            // The retry delay depends on how the hunt failed: 300 s after a stalk timeout, 120 s
            // when the prey is lost, and 600 s after exhaustion.
            Hunger = retry; // try again later rather than straight away
        }

        // The kill is made: everyone in the herd gathers round it to eat.
        private void Fed(double x, double y)
        {
            // Every live member, wherever it is, walks to its own spot on a ring 0.8–1.4 body
            // lengths from the kill and eats for EatTime.
            Hunger = S.HungerTime;
            for (int i = 0; i < A.Length; i++)
                if (A[i].Alive)
                {
                    double th = rng.NextDouble() * 2 * Math.PI;
                    double r = S.BodyLength * (0.8 + rng.NextDouble() * 0.6);
                    A[i].State = AnimalState.Eat;
                    A[i].TargetX = x + r * Math.Cos(th);
                    A[i].TargetY = y + r * Math.Sin(th);
                    A[i].Timer = S.EatTime;
                }
        }

        // Graze at different spots instead of in lockstep, moving along with
        // the anchor rather than always the same way.
        private void PickTarget(ref Animal a, AnimalState state = AnimalState.Walk)
        {
            double ax, ay;
            AnchorAt(Time, out ax, out ay);
            // Grazing stays a short walk from the anchor; setting off to hunt
            // goes right out to their range.
            double R = state == AnimalState.Stalk ? S.Range : spread;
            // Aerial herds pick spots around their waypoint.
            if (S.Medium == Medium.Air) { ax = GroupX; ay = GroupY; }
            // Grazing walks on land follow the herd, heading the way the
            // anchor is drifting, sometimes into the herd itself.
            bool patrol = state == AnimalState.Walk && S.Medium == Medium.Land;
            // The drift direction comes from where the anchor will be 30 s from now. If the anchor
            // does not move, the fixed phase p1 is used as the heading.
            AnchorAt(Time + 30, out double tx, out double ty);
            double toward = Math.Abs(tx - ax) + Math.Abs(ty - ay) > 1e-6
                ? Math.Atan2(ty - ay, tx - ax)
                : p1;

            for (int k = 0; k < 8; k++)
            {
                // From the fifth try on, spots are drawn around the origin instead of the anchor
                // or waypoint.
                if (k == 4) { ax = 0; ay = 0; }
                double r = R * Math.Sqrt(rng.NextDouble()), th = rng.NextDouble() * 2 * Math.PI;
                double nx = ax + r * Math.Cos(th), ny = ay + r * Math.Sin(th);

                int h = patrol ? rng.Next(A.Length) : 0;
                // On land walks, each of the first four tries has an even chance of aiming 1.5–4
                // body lengths from a random live herd member, which keeps the herd together.
                if (patrol && k < 4 && rng.NextDouble() < 0.5 && A[h].Alive)
                {
                    double cd = S.BodyLength * (1.5 + 2.5 * rng.NextDouble());
                    nx = A[h].X + cd * Math.Cos(th); ny = A[h].Y + cd * Math.Sin(th);
                }
                else if (patrol)
                {
                    // Otherwise a spot in an ellipse stretched along the
                    // anchor's drift, so the herd moves forward, not sideways.
                    double ax2 = 1.6 * r * Math.Cos(th), ay2 = 0.6 * r * Math.Sin(th);
                    // Rotates the ellipse, 1.6r along the drift and 0.6r across it, onto the drift
                    // heading.
                    nx = ax + ax2 * Math.Cos(toward) - ay2 * Math.Sin(toward);
                    ny = ay + ax2 * Math.Sin(toward) + ay2 * Math.Cos(toward);
                }
                // Wandering out to a ruined cell is not useful, so it keeps
                // looking rather than starting somewhere it cannot go.
                if (Habitable(nx, ny))
                {
                    a.TargetX = nx; a.TargetY = ny;
                    a.State = state;
                    if (state == AnimalState.Walk) a.Timer = 60;
                    return;
                }
            }
            // Every try failed. A grazer stays grazing and tries again in 5 s; a stalker keeps its
            // old target.
            if (state == AnimalState.Walk) a.Timer = 5;
        }

        private void Separate(int i, ref double dx, ref double dy, ref double want)
        {
            double nx = 0, ny = 0;
            // Airborne animals keep a wider gap.
            double sep = S.BodyLength * (Airborne(in A[i]) ? 3 : 1.2);
            long gx = (long)Math.Floor(A[i].X / cell), gy = (long)Math.Floor(A[i].Y / cell);
            for (long x = gx - 1; x <= gx + 1; x++)
                for (long y = gy - 1; y <= gy + 1; y++)
                    for (int j = cellHead.TryGetValue(Key(x, y), out int h) ? h : -1; j >= 0; j = cellNext[j])
                    {
                        if (j == i || !A[j].Alive) continue;
                        double ddx = A[i].X - A[j].X, ddy = A[i].Y - A[j].Y;
                        // Distance includes height, so animals at different
                        // heights don't push each other aside.
                        double ddz = A[i].Z - A[j].Z;
                        double dd2 = Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz);
                        // The push grows linearly from zero at the separation distance. For
                        // example, with sep 2.4 m and a neighbour 1.2 m away, it adds 0.5. Exactly
                        // overlapping animals are skipped because they give no direction.
                        if (dd2 < sep && dd2 > 1e-6)
                        {
                            nx += ddx / dd2 * (sep - dd2) / sep;
                            ny += ddy / dd2 * (sep - dd2) / sep;
                        }
                    }
            if (nx == 0 && ny == 0) return;
            double m = Dist(dx, dy);
            if (m > 1e-6) { dx = dx / m; dy = dy / m; } // normalise the heading pull before adding the push
            // The push counts double against the unit heading pull, so crowding wins over steering
            // when they conflict.
            dx += nx * 2; dy += ny * 2;
            // A pushed animal moves at least 0.6 WalkSpeed, so even a resting one shuffles aside.
            want = Math.Max(want, S.WalkSpeed * 0.6);
        }

        // Neighbours within one cell: their centroid, their count and the sum
        // of the headings of those fleeing.
        private void Local(int i, out double hx, out double hy, out double lx, out double ly, out int n)
        {
            hx = hy = lx = ly = 0; n = 0;
            long gx = (long)Math.Floor(A[i].X / cell), gy = (long)Math.Floor(A[i].Y / cell);
            for (long x = gx - 1; x <= gx + 1; x++)
                for (long y = gy - 1; y <= gy + 1; y++)
                    for (int j = cellHead.TryGetValue(Key(x, y), out int h) ? h : -1; j >= 0; j = cellNext[j])
                    {
                        // Only neighbours within one cell width horizontally count, even though
                        // the search covers the 3x3 block.
                        if (j == i || !A[j].Alive || Dist(A[i].X - A[j].X, A[i].Y - A[j].Y) > cell) continue;
                        lx += A[j].X; ly += A[j].Y; n++;
                        if (A[j].State == AnimalState.Flee)
                        { hx += Math.Cos(A[j].Heading); hy += Math.Sin(A[j].Heading); }
                    }
            if (n > 0) { lx /= n; ly /= n; }
        }

        private long CellKey(double x, double y) =>
            Key((long)Math.Floor(x / cell), (long)Math.Floor(y / cell));
        /// <summary>
        /// Cell x goes in the high 32 bits and cell y in the low 32 bits. The shift leaves the low
        /// bits empty, so the XOR acts as an OR.
        /// </summary>
        private static long Key(long gx, long gy) => (gx << 32) ^ (gy & 0xFFFFFFFFL);

        private void Move(ref Animal a, double dx, double dy, double want, double dt)
        {
            double wantYaw = 0;
            // Animals high in the air bank into turns and keep their speed.
            bool blankRoll = S.Medium == Medium.Air && a.Z > 1.5;
            // A charging swimmer gets three times its normal turn, yaw and speed acceleration
            // limits.
            double lunge = a.Lunge > 0 ? 3 : 1;

            if (Dist(dx, dy) > 1e-6)
            {
                double err = Wrap(Math.Atan2(dy, dx) - a.Heading);
                // Slow down while turning across, so the turn radius stays
                // tight rather than spiralling out. Not in the air, where
                // banking allows turning at full speed.
                if (!blankRoll)
                    want *= Math.Max(0, Math.Cos(err));
                double rate = Math.Min(S.PivotRate * lunge, S.LateralAccel * lunge / Math.Max(a.Speed, 1e-3));
                // The turn rate is limited by PivotRate, by LateralAccel divided by speed, by the
                // rate it can still brake from over the remaining angle, and by half the error per
                // step so it does not overshoot.
                wantYaw = Math.Sign(err) * Math.Min(Math.Min(rate, Math.Sqrt(2 * S.YawAccel * lunge * Math.Abs(err))), Math.Abs(err) / (2 * dt));
            }
            // No direction wanted: stop, unless airborne.
            else if (!blankRoll) want = 0;
            a.YawRate += Clamp(wantYaw - a.YawRate, -S.YawAccel * lunge * dt, S.YawAccel * lunge * dt);

            // Cap speed so the turn stays within the lateral acceleration.
            if (Math.Abs(a.YawRate) > 1e-6)
                want = Math.Min(want, Math.Max(S.LateralAccel * lunge / Math.Abs(a.YawRate),
                    blankRoll ? S.MinFlySpeed : 0));
            a.Speed += Clamp(want - a.Speed, -S.Accel * lunge * dt, S.Accel * lunge * dt);
            // Airborne only: cap the yaw rate to what the lateral acceleration
            // allows at the current speed.
            if (blankRoll && Math.Abs(a.YawRate) > 1e-6)
                a.YawRate = Clamp(a.YawRate, -S.LateralAccel / a.Speed, S.LateralAccel / a.Speed);
            a.Heading = Wrap(a.Heading + a.YawRate * dt);

            // Running above 1.05 TrotSpeed drains a full stamina bar in Endurance seconds; any
            // slower pace refills it in Recovery seconds. Stamina stays within 0 to 1.
            a.Stamina = Clamp(a.Stamina + (a.Speed > S.TrotSpeed * 1.05 ? -dt / S.Endurance : dt / S.Recovery), 0, 1);
            a.X += Math.Cos(a.Heading) * a.Speed * dt;
            a.Y += Math.Sin(a.Heading) * a.Speed * dt;
        }

        public static double Dist(double x, double y) => Math.Sqrt(x * x + y * y);
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
        /// <summary>
        /// Wraps an angle into [-π, π] by whole turns.
        /// </summary>
        private static double Wrap(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            return a;
        }
    }
}
