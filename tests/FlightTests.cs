/*
 * Flies a craft and checks the living world around it: herds spawn and wander, density follows
 * habitat and height, noise alerts or scatters a herd, and a predator kills prey. The first two
 * tests read the running FaunaWorld through its Test helpers. The last two build Herd and
 * Ecosystem objects by hand and step them directly, using only the species stats the flown world
 * loaded.
 */
using System.Linq;
using KerbinFauna.Example;
using KerbinFauna.Logic;
using Xunit;

// The stand-in engine's clock and scene are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KerbinFauna.Tests
{
    public class FlightTests
    {
        [Fact]
        public void HerdsAppearNearTheCraftAndMove()
        {
            FaunaWorld w = Host.Fly(0, 0.2);
            Vector3d craft = Host.Craft.GetWorldPos3D();
            Assert.Contains(w.TestHerds(craft), l => l.StartsWith("strider herd"));
            // The nearest strider is found again near its old spot after 20 s, and it must be more
            // than half a metre away.
            Vector3d before = w.TestNearestAnimal("strider", craft);
            Host.Frames(20);
            Assert.True((w.TestNearestAnimal("strider", before) - before).magnitude > 0.5);
        }

        [Fact]
        public void DensityFollowsTheHabitat()
        {
            FaunaWorld w = Host.Fly(0, 0.2);
            CelestialBody k = Host.Kerbin;
            SpeciesDef strider = w.TestSpecies("strider"), fish = w.TestSpecies("lumenfin");
            Assert.True(w.TestDensity(strider, k, 0, 0.2) > 0);            // grassland
            Assert.Equal(0, w.TestDensity(strider, k, 0, -0.1));            // under the sea
            Assert.Equal(0, w.TestDensity(strider, k, 0, 1.4));             // above its 2500 m
            Assert.True(w.TestDensity(fish, k, 0, -0.1) > 0);               // 250 m deep
            Assert.Equal(0, w.TestDensity(fish, k, 0, 0.02));               // 10 m: too shallow
            Assert.Equal(0, w.TestDensity(fish, k, 0, 0.2));                // dry land

            Assert.Equal(0, w.TestDensity(strider, k, -0.1, 0.06));         // the space centre stays clear
        }

        [Fact]
        public void HerdsAlertToAFaintNoiseAndFleeALoudOne()
        {
            FaunaWorld w = Host.Fly(0, 0.2);
            Herd quiet = new Herd(w.TestSpecies("strider").Stats, 6, 1, 0), alarmed = new Herd(w.TestSpecies("strider").Stats, 6, 1, 0);
            quiet.Settle(); alarmed.Settle();
            quiet.Hear(quiet.A[0].X, quiet.A[0].Y + 500, 120, Noise.AirAbsorb);        // about 63 dB: alert
            alarmed.Hear(alarmed.A[0].X, alarmed.A[0].Y + 30, 120, Noise.AirAbsorb);       // about 90 dB: flee
            // The whole herd reacts, not only the animal the sound was placed next to.
            Assert.All(quiet.A, a => Assert.Equal(AnimalState.Alert, a.State));
            Assert.All(alarmed.A, a => Assert.Equal(AnimalState.Flee, a.State));
            Herd deaf = new Herd(w.TestSpecies("strider").Stats, 6, 1, 0);
            deaf.Settle();
            deaf.Hear(deaf.A[0].X, deaf.A[0].Y + 2000, 120, Noise.AirAbsorb);        // about 44 dB: nothing
            // At 2000 m the herd may be in any state but alert or fleeing.
            Assert.DoesNotContain(deaf.A, a => a.State == AnimalState.Alert || a.State == AnimalState.Flee);
        }

        [Fact]
        public void AHungryPredatorHuntsAndKills()
        {
            FaunaWorld w = Host.Fly(0, 0.2);
            SpeciesDef filin = w.TestSpecies("filin"), strider = w.TestSpecies("strider");
            var eco = new Ecosystem();
            Herd prey = new Herd(strider.Stats, 8, 2, 0), hunter = new Herd(filin.Stats, 1, 3, 0);
            prey.Settle(); hunter.Settle();
            eco.Add(prey, strider, null, 0, 0);
            eco.Add(hunter, filin, null, 60, 0);
            hunter.Hunger = 0;
            prey.Daylight = hunter.Daylight = 0;             // the filin hunts by night
            SpeciesDef by = null;
            // Killed receives the killer's species as its third argument. The loop steps 0.1 s at
            // a time for at most 600 s and stops at the first kill.
            eco.Killed = (m, i, s) => by = s;
            for (double t = 0; t < 600 && by == null; t += 0.1) eco.Step(0.1, t);
            Assert.Same(filin, by);
            // One kill leaves seven of the eight striders alive.
            Assert.Equal(7, prey.AliveCount);
        }
    }
}
