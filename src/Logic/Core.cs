/*
 * Declares the shared enums and plain data structs the logic works on: creature traits, behaviour
 * states, camera moments and per-animal records.
 */
namespace KerbinFauna.Logic
{
    public enum Activity { Day, Night, Always }
    public enum Medium { Land, Air, Water }
    public enum Diet { Grazer, Predator }

    // Whether a flyer will use its wings at every departure or only sometimes.
    public enum Flight { Sometimes, Always }

    public enum AnimalState
    {
        /// <summary>
        /// Photo.MomentOf maps Stalk and Chase to a hunt, Eat to a kill and Flee to a stampede; the
        /// rest record nothing.
        /// </summary>
        Graze, Walk, Rest, Alert, Flee, Stalk, Chase, Eat, Fly, Land
    }

    // An event the camera can record.
    public enum Moment { None, Hunt, Kill, RoostLifting, Stampede, Migration }

    // One animal as the camera sees it.
    public struct PhotoCandidate
    {
        public string Species;
        /// <summary>
        /// Frame coordinates: Photo.InFrame accepts 0.2 to 0.8 on each axis.
        /// </summary>
        public double X, Y;
        /// <summary>
        /// Must be above zero for the candidate to count as in frame.
        /// </summary>
        public double Distance;
        public double HeightFrac;
        public bool Blocked;
        public bool Alert;
        public Moment Moment;
    }

    public struct Animal
    {
        public double X, Y, Z;
        public double Speed;
        public double Heading;       // facing, radians
        public double YawRate;
        public double VZ;            // rate of climb or sink, m/s
        public double TargetX, TargetY, Timer;
        public double Stamina;
        public AnimalState State;
        public bool Settle;
        public double Scan;

        public double UpX, UpY;

        public double Detour;
        public double Lane;
        public double Lunge;
        public bool Alive;
    }
}
