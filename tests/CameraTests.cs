/*
 * Drives the field camera part module and the photo, gimbal and zoom logic, partly through a flown
 * craft set up by Host. Camera flies a craft with the given parts and lets three frames pass so
 * the part modules start. It then returns the camera module with the FaunaWorld, and the tests act
 * on that module and read the science data it holds. Click presses a button on the open photo
 * result dialog, which a Record call opens in the discard test. Because Click uses First, it
 * throws when no such dialog is open. The last two tests call GimbalAxis, ZoomSteps and Photo
 * directly.
 */
using System.Linq;
using KerbinFauna.Example;
using KerbinFauna.Logic;
using UnityEngine;
using Xunit;

namespace KerbinFauna.Tests
{
    public class CameraTests
    {
        static ModuleFaunaCamera Camera(out FaunaWorld w, params string[] parts)
        {
            w = Host.Fly(0, 0.5, parts);
            Host.Frames(3);
            return Host.Craft.FindPartModuleImplementing<ModuleFaunaCamera>();
        }

        static void Click(string button) =>
            Object.FindObjectsOfType<PopupDialog>().First(d => d.dialogToDisplay.name.StartsWith("kfPhotoResult")).Click(button);

        [Fact]
        public void AShotOfAStriderInViewBecomesScience()
        {
            ModuleFaunaCamera cam = Camera(out FaunaWorld w, "pod", "kfFieldCamera");
            Vector3d strider = w.TestNearestAnimal("strider", Host.Craft.GetWorldPos3D());
            // back is the horizontal direction from the strider toward the craft. Exclude removes
            // the part along local up (body centre to strider), so landing at strider + back * 30
            // puts the craft 30 m from the animal on the side it started from.
            Vector3d back = Vector3d.Exclude((strider - Host.Kerbin.position).normalized, Host.Craft.GetWorldPos3D() - strider).normalized;
            Host.Craft.Land(Host.Kerbin, Host.Kerbin.GetLatitude(strider + back * 30), Host.Kerbin.GetLongitude(strider + back * 30));
            cam.View();
            // The second In needs a frame in between, because ZoomSteps refuses a new step while
            // one is still moving, as the gimbal test shows.
            cam.Zoom.In(); Host.Frames(1); cam.Zoom.In();
            // The aim is looked up again near the old position, since the herd may have moved
            // while the craft landed and zoomed.
            Host.Aim(cam, w.TestNearestAnimal("strider", strider));
            FieldCameraView.TestShoot();
            Host.Frames(0.1);

            ScienceData d = Assert.Single(cam.GetData());
            Assert.EndsWith("striderCamera", d.subjectID);
            // An alerted subject halves the data: 0.6 for a calm shot, 0.3 when the last shot
            // caught it alert.
            Assert.Equal(FieldCameraView.LastShot.Alert ? 0.3f : 0.6f, d.dataAmount, 3);
            Assert.True(ResearchAndDevelopment.GetScienceValue(d.dataAmount, ResearchAndDevelopment.GetSubjectByID(d.subjectID)) > 0);

            // the view ending in the frame of a shot still gives the interface back
            var ui = KSP.UI.UIMasterController.Instance = new GameObject("ui").AddComponent<KSP.UI.UIMasterController>();
            ui.uiCamera = ui.gameObject.AddComponent<UnityEngine.Camera>();
            FieldCameraView.TestShoot();
            // A shot with a UI master controller present turns that controller's UI camera off
            // while the view is up.
            Assert.False(ui.uiCamera.enabled);
            // Destroying the view object after that shot must turn the UI camera back on within
            // the next frames.
            Object.Destroy(Object.FindObjectOfType<FieldCameraView>().gameObject);
            Host.Frames(0.1);
            KSP.UI.UIMasterController.Instance = null;
            Assert.True(ui.uiCamera.enabled);
        }

        [Fact]
        public void TheViewLooksAlongAHeadModelledTilted()
        {
            ModuleFaunaCamera cam = Camera(out _, "pod", "kfFieldCamera");
            Transform tilt = cam.part.FindModelTransform("tilt");
            // The head is turned 30 degrees about x before OnStart, so the module picks up the
            // tilted head when it starts.
            tilt.localRotation = Quaternion.Euler(30, 0, 0);
            cam.OnStart(StartState.Landed);
            cam.Update();
            Assert.True(cam.Eye(out _, out Quaternion look));
            // Eye's look rotation must point along the tilted head's forward axis, within one
            // degree.
            Assert.Equal(0, Vector3.Angle(look * Vector3.forward, tilt.forward), 1);
        }

        [Fact]
        public void DiscardAndTransmitLeaveTheCameraEmpty()
        {
            ModuleFaunaCamera cam = Camera(out FaunaWorld w, "pod", "kfFieldCamera");
            float before = ResearchAndDevelopment.Instance.Science;
            cam.Record(w.TestSpecies("filin"), false, Moment.Kill, new Texture2D(8, 8), "a kill");
            Assert.Equal(2, cam.GetData().Length);                 // the species, and the moment
            // Each click acts on the open result dialog. Discard drops one of the two items, and
            // Transmit sends the other and raises R&D science.
            Click("Discard");
            Assert.Single(cam.GetData());
            Click("Transmit");
            Assert.Empty(cam.GetData());
            Assert.True(ResearchAndDevelopment.Instance.Science > before);

            // without an antenna a transmitted photo stays where it is
            cam = Camera(out w, "kfFieldCamera");
            cam.Record(w.TestSpecies("strider"), true, Moment.None, new Texture2D(8, 8), "alert");
            Click("Transmit");
            // The alert flag gives 0.3, and with no antenna on board the item stays in the module
            // after Transmit.
            Assert.Equal(0.3f, Assert.Single(cam.GetData()).dataAmount, 3);
        }

        [Fact]
        public void TheGimbalStopsAndSlewsAndTheZoomSteps()
        {
            // GimbalAxis(-45, 45, 30): pushing to 100 clamps the target to 45. Step moves at most
            // 30 per second, so Value is 30 after one second and 45 after two.
            var pan = new GimbalAxis(-45, 45, 30);
            pan.Push(100);
            Assert.Equal(45, pan.Target);
            pan.Step(1);
            Assert.Equal(30, pan.Value);
            pan.Step(1);
            Assert.Equal(45, pan.Value);

            // Zoom starts at the first stop, 50, so Out fails. In is refused while a step is under
            // way and works again after Step. Power is the first stop over the current one, 50 /
            // 12 at the last stop.
            var zoom = new ZoomSteps(new[] { 50f, 25f, 12f }, 0.8f);
            Assert.False(zoom.Out());
            Assert.True(zoom.In());
            Assert.False(zoom.In());                          // still moving
            zoom.Step(1);
            Assert.True(zoom.In());
            zoom.Step(1);
            Assert.False(zoom.In());                          // the last stop
            Assert.Equal(50f / 12f, zoom.Power, 3);
        }

        [Fact]
        public void APhotoScoresTheLargestWellFramedAnimalAndItsMoment()
        {
            // Every candidate sits at the frame centre and only size, distance, moment and
            // blocking vary. The species name carries the height fraction, so the reasons can be
            // read back.
            PhotoCandidate Cand(double h, double d = 20, Moment m = Moment.None, bool blocked = false) =>
                new PhotoCandidate { Species = "S" + h, X = 0.5, Y = 0.5, HeightFrac = h, Distance = d, Moment = m, Blocked = blocked };
            // The 0.9 one at 500 m lies beyond the 400 passed to Best and the 0.6 one is blocked,
            // so index 1, the 0.4 kill, wins and its moment is the best.
            var cs = new[] { Cand(0.2, m: Moment.Hunt), Cand(0.4, m: Moment.Kill), Cand(0.9, d: 500), Cand(0.6, blocked: true) };
            Assert.Equal(1, Photo.Best(cs, 400, out _));
            Assert.Equal(Moment.Kill, Photo.BestMoment(cs, 400));
            Assert.Equal(-1, Photo.Best(new[] { Cand(0.05) }, 400, out string why));
            Assert.StartsWith("S0.05: too small", why);
            Assert.Equal(-1, Photo.Best(new[] { Cand(0.6, blocked: true) }, 400, out why));
            Assert.EndsWith("out of sight", why);
            Assert.Equal(-1, Photo.Best(new[] { Cand(0.6, d: 500) }, 400, out why));
            Assert.Equal("nothing in the frame", why);

            // A flee counts as a stampede only with a large second argument: 1 gives None, 20
            // gives Stampede.
            Assert.Equal(Moment.None, Photo.MomentOf(AnimalState.Flee, 1));
            Assert.Equal(Moment.Stampede, Photo.MomentOf(AnimalState.Flee, 20));
            Assert.Equal(0.3, Photo.DataAmount(0.6, true), 6);
        }
    }
}
