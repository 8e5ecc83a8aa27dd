/*
 * Runs whole-game scenarios: saving and reloading the mod's records, the Bestiary dialog at the
 * R&D complex, the game settings, the editor part list, and the FaunaApi other mods call. Each
 * test flies a craft with Host.Fly, then changes scene through HighLogic or fires GameEvents. It
 * lets a fraction of a second pass so the scene's code runs before the checks. Dialog finds an
 * open popup by exact name and returns null when there is none, which the settings test relies on.
 * FaunaScenario.Deaths and the Bestiary collections are static, so tests clear them where counts
 * matter.
 */
using System.Linq;
using KerbinFauna.Example;
using UnityEngine;
using Xunit;

namespace KerbinFauna.Tests
{
    public class GameTests
    {
        static PopupDialog Dialog(string name) => Object.FindObjectsOfType<PopupDialog>().FirstOrDefault(d => d.dialogToDisplay.name == name);

        [Fact]
        public void DeathsAndTheBestiaryComeBackFromASave()
        {
            FaunaWorld w = Host.Fly(0, 0.5);
            Host.Frames(3);
            FaunaApi.FindNearest(Host.Kerbin, Host.Craft.GetWorldPos3D(), 3000, out Vector3d at, out _);
            // Eating an animal found within 3000 gives Deaths a fresh entry to save beside the old
            // one.
            FaunaApi.EatWithin(Host.Kerbin, at, 1, "a test");
            FaunaScenario.Deaths["Kerbin/9/9/strider#0"] = Planetarium.GetUniversalTime() - 2e7;   // long ago: forgotten
            Bestiary.Photographed(w.TestSpecies("bul"), "Camera", "Highlands", "a bul");
            Bestiary.Caught(Host.Kerbin, Logic.Moment.Kill);
            ConfigNode saved = HighLogic.CurrentGame.ToNode();
            // The static records are emptied so the checks below can only pass if the saved node
            // refills them.
            FaunaScenario.Deaths.Clear(); Bestiary.Entries.Clear(); Bestiary.Moments.Clear();

            Game g = Game.FromNode(saved);
            g.startScene = GameScenes.SPACECENTER;
            // Starting the loaded game at the space centre runs the scenario load that restores
            // the records.
            g.Start();
            Host.Frames(0.02);
            // Only the fresh kill survives the reload, since the entry dated 2e7 seconds back is
            // dropped.
            Assert.Single(FaunaScenario.Deaths);
            Assert.True(Bestiary.Entries["bul"].Camera);
            Assert.Equal("a bul", Bestiary.Entries["bul"].Note);
            Assert.Contains("Kerbin:Kill", Bestiary.Moments);
        }

        [Fact]
        public void TheRnDComplexOpensTheBestiaryWithItsCards()
        {
            FaunaWorld w = Host.Fly(0, 0.5);
            // Entries is cleared so the counts below come only from the two calls here.
            Bestiary.Entries.Clear();
            Bestiary.Photographed(w.TestSpecies("bul"), "Camera", "Highlands", "a bul");
            Bestiary.Met(w.TestSpecies("strider"), "Grasslands");
            HighLogic.LoadScene(GameScenes.SPACECENTER);
            Host.Frames(0.02);
            GameEvents.onGUIRnDComplexSpawn.Fire();
            Dialog("kfBestiaryButton").Click("Bestiary");
            var texts = Dialog("kfBestiary").Elements.Select(e => e.text).ToList();
            // The photographed bul also counts as met, giving 2 met out of the 15 shipped species.
            Assert.Contains(texts, t => t.EndsWith("15 species, 2 met, 1 photographed"));
            Assert.Contains(texts, t => t.Contains("<b>Bul</b>") && t.Contains("a bul"));
            // A species that was only met shows as Unknown, with the biome where it was met.
            Assert.Contains(texts, t => t.Contains("<b>Unknown</b>") && t.Contains("Met: Grasslands"));
            GameEvents.onGUIRnDComplexDespawn.Fire();
        }

        [Fact]
        public void TheSettingsReachTheCodeThatReadsThem()
        {
            FaunaWorld w = Host.Fly(0, 0.5, "pod", "kfFieldCamera");
            Host.Frames(3);
            FaunaParams pars = HighLogic.CurrentGame.Parameters.CustomParams<FaunaParams>();
            Assert.NotEmpty(w.TestHerds(Host.Craft.GetWorldPos3D()));
            pars.enabled = false;
            Host.Frames(0.1);
            // Turning enabled off empties the herds near the craft within 0.1 s, with no scene
            // change.
            Assert.Empty(w.TestHerds(Host.Craft.GetWorldPos3D()));
            pars.enabled = true;

            // photography off: no camera view offered, no Bestiary button, no camera parts in the editor
            pars.photography = false;
            // OnStart is run again so the module rereads the photography setting and hides its
            // View event.
            Host.Craft.FindPartModuleImplementing<ModuleFaunaCamera>().OnStart(StartState.Landed);
            Assert.False(Host.Craft.FindPartModuleImplementing<ModuleFaunaCamera>().Events["View"].active);
            HighLogic.LoadScene(GameScenes.SPACECENTER);
            Host.Frames(0.02);
            GameEvents.onGUIRnDComplexSpawn.Fire();
            Assert.Null(Dialog("kfBestiaryButton"));
            GameEvents.onGUIRnDComplexDespawn.Fire();
        }

        [Fact]
        public void TheEditorHidesTheCameraPartsWithoutPhotography()
        {
            Host.Fly(0, 0.5);
            FaunaParams pars = HighLogic.CurrentGame.Parameters.CustomParams<FaunaParams>();
            // Off is checked before on, and the editor is reloaded each time, so the shown list
            // must follow each change.
            foreach (bool on in new[] { false, true })
            {
                pars.photography = on;
                HighLogic.LoadScene(GameScenes.EDITOR);
                Host.Frames(0.02);
                // With photography on, exactly the three camera parts are listed, in this order.
                Assert.Equal(on ? new[] { "kfFieldCamera", "kfHDCamera", "kfDigitalCamera" } : new string[0],
                             KSP.UI.Screens.EditorPartList.Instance.Shown.Select(p => p.name));
            }
        }

        [Fact]
        public void AnotherModReachesTheLiveWorldOrGetsNothing()
        {
            FaunaWorld w = Host.Fly(0, 0.5);
            Host.Frames(3);
            // A radius of 1 finds nothing, while 3000 finds an animal and gives its mass.
            Assert.False(FaunaApi.FindNearest(Host.Kerbin, Host.Craft.GetWorldPos3D(), 1, out _, out _));
            Assert.True(FaunaApi.FindNearest(Host.Kerbin, Host.Craft.GetWorldPos3D(), 3000, out Vector3d at, out double kg));
            string eaten = null;
            System.Action<string, string, Vector3d> seen = (s, by, p) => eaten = s + " by " + by;
            FaunaApi.Eaten += seen;
            // EatWithin returns the mass eaten, the same as FindNearest reported, and raises Eaten
            // with the species and the eater's label. The handler is removed in finally so it
            // cannot reach later tests.
            try { Assert.Equal(kg, FaunaApi.EatWithin(Host.Kerbin, at, 0.5, "a test")); }
            finally { FaunaApi.Eaten -= seen; }
            Assert.EndsWith(" by a test", eaten);

            HighLogic.LoadScene(GameScenes.SPACECENTER);            // no live world
            // Outside flight both calls return nothing even with a radius of 100.
            Assert.Equal(0, FaunaApi.EatWithin(Host.Kerbin, at, 100, "a test"));
            Assert.False(FaunaApi.FindNearest(Host.Kerbin, at, 100, out _, out _));
        }
    }
}
