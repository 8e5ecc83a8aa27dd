/*
 * Holds one species' movement, sensing, flight and hunting settings, with field defaults that
 * stand wherever a config key is missing or unparsable. Catalogue.Read fills these fields and
 * derives TrotSpeed, StalkSpeed and AlertRadius from other fields before their own keys are read.
 */
using System;

namespace KerbinFauna.Logic {
    // Validated configuration for one species, shared by every animal of that species.
    //
    // This is the layer between what the .cfg files say and what the movement engine
    // does: a species definition is written once and every animal reads it. It has no
    // Unity or engine references, so it can be built and tested outside the game.
    public sealed class SpeciesStats {
        public Diet Diet;
        public Activity Activity;
        public Medium Medium;
        public Flight Flight;
        public double EscapeUphill;
        public double Meal;                // how much of a kill the stomach holds

        /// <summary>
        /// The TrotSpeed default of 4.5 is what Read derives from these walk and run defaults:
        /// max(1.4, 10 × 0.45).
        /// </summary>
        public double WalkSpeed = 1.4;
        public double TrotSpeed = 4.5;
        public double RunSpeed  = 10;
        public double StalkSpeed = 1.0;          // the nearing creep
        public double Accel = 5;
        public double LateralAccel = 6;          // limit on turning
        // pivotRate limits the steady turning rate; yawAccel is how quickly that rate
        // builds up and winds down.
        public double PivotRate = 1.2;
        public double YawAccel = 3.0;
        /// <summary>
        /// Read always overwrites this with the species' Length, so this default is not used for
        /// loaded species.
        /// </summary>
        public double BodyLength = 2.0;

        /// <summary>
        /// AlertRadius 240 is twice FleeRadius 120, the same ratio Read applies when only
        /// fleeRadius is set.
        /// </summary>
        public double FleeRadius = 120, AlertRadius = 240, Spread = 40, CalmAfter = 20;
        public double Range = 300;               // wander out this far, then head back
        public double RangeSpeed = 0.05;         // angular speed of the pull back
        public double Endurance = 40;            // seconds of running before a break
        public double Recovery = 120;            // seconds of walking to catch breath

        public double Vigilance = 0.3, Cohesion = 0.5;
        public double AlertNoise = 60, FleeNoise = 80;
        public double FlySpeed = 12, MinFlySpeed = 6;   // m/s through the air
        public double ClimbRate = 3;
        public double FlyHeight = 40;                   // how far above ground/ocean
        public double FlightInterval = 600;             // mean seconds between being flushed
        public double SwimDepth = 6, DepthRange = 4;
        public double HuntRadius = 250, ChaseRadius = 40;
        public double HungerTime = 1800, EatTime = 600; // hungry within half an hour, eats for 10
    }
}
