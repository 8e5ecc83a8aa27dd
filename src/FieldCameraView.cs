/*
 * Looks through a camera part instead of the flight camera and turns clicks into photographs.
 * Toggle keeps one static view object and binds it to a camera part. Each LateUpdate checks that
 * the view may go on, steers, and shoots. On the first frame with a valid eye it also saves the
 * flight camera and takes it over, then moves it to the part's eye and judges what is in frame.
 * Shoot uses that judgement and starts a coroutine that hides the interface, captures the screen
 * and hands a scaled picture to the part. OnGUI draws the overlay from the same state, and
 * OnDestroy gives the flight camera back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KerbinFauna.Logic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace KerbinFauna
{
    /// Looking through the camera: the flight camera's own update is switched off, and its transform and field of
    /// view are set every frame to the camera part's eye and zoom. The mouse steers the camera part and takes the
    /// pictures; leaving gives the flight camera back as it was.
    [DefaultExecutionOrder(-500)]
    public sealed class FieldCameraView : MonoBehaviour
    {
        /// <summary>
        /// The one live view. Toggle retargets it to another camera rather than making a second
        /// one, and OnDestroy clears it only if it still points at the instance being destroyed.
        /// </summary>
        private static FieldCameraView view;

        private ModuleFaunaCamera cam;
        /// <summary>
        /// Set once the flight camera has been saved and switched off. OnDestroy restores only when
        /// it is set, and OnGUI draws nothing before it.
        /// </summary>
        private bool taken;
        // What the camera was like when we took over, to give back.
        private Vector3 savedPos;
        private Quaternion savedRot;
        private float savedFov;

        private Vector3 eye;            // Where the camera is
        private Quaternion look;        // Which way it points
        private readonly List<FaunaWorld.Subject> subjects = new List<FaunaWorld.Subject>();
        /// <summary>
        /// Judge adds exactly one candidate per subject, in the same order, so an index from
        /// Photo.Best picks both cands[best] and subjects[best].
        /// </summary>
        private readonly List<PhotoCandidate> cands = new List<PhotoCandidate>();
        private int best = -1;          // cands[best] is what the next shot could show; -1 if nothing
        /// <summary>
        /// The verdict text from Photo.Best, shown above the frame and used in the "No subject"
        /// line.
        /// </summary>
        private string hint = "";
        private float flash;            // The white flash of a shot, in seconds left
        private GUIStyle style;
        private bool capturing;         // The screenshot is being taken, so the overlay and the flash stay out of it
        private Camera ui;              // The interface camera switched off for the capture, and whether it was on
        private bool uiWas;

        /// For the test mode: what has actually been photographed in flight, last, and what did it amount to.
        internal static SpeciesDef LastSpecies;
        internal static PhotoCandidate LastShot;
        internal static Moment LastMoment;
        internal static string LastLine;

        /// The key for leaving the view.
        private KeyCode exitKey = KeyCode.Escape;

        private void Start() { exitKey = FaunaParams.CameraExitKey(); }

        /// The camera that is being looked through right now, if any.
        internal static ModuleFaunaCamera Active => view != null ? view.cam : null;

        /// <summary>
        /// Called with the camera already being viewed, this closes the view. A camera that is not
        /// Ready gets only a message. Retargeting an open view keeps taken and the saved values, so
        /// leaving restores the flight camera as it was before the first camera.
        /// </summary>
        public static void Toggle(ModuleFaunaCamera m)
        {
            if (view != null && view.cam == m) { Destroy(view.gameObject); return; }
            if (!m.Ready) {
                ScreenMessages.PostScreenMessage(
                    "The camera does not respond.", 3f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            if (view == null) view = new GameObject("KerbinFauna camera view").AddComponent<FieldCameraView>();
            view.cam = m;
            view.exitKey = FaunaParams.CameraExitKey();
        }

        private void LateUpdate()
        {
            var fc = FlightCamera.fetch;
            // Any of these ends the view: the part gone or not ready, another vessel active, the
            // map open, or a camera mode other than Flight. Destroy runs OnDestroy, which gives
            // the flight camera back.
            if (cam == null || !cam.Ready || cam.vessel != FlightGlobals.ActiveVessel || fc == null
                || MapView.MapIsEnabled || CameraManager.Instance == null
                || CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight) {
                Destroy(gameObject);
                return;
            }

            // Steering: only while the mouse is over the world (not over a card), and with the right button down,
            // so a click still is one.
            bool hot = EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject();
            if (hot) {
                bool drag = Input.GetMouseButton(1);
                // Pan and tilt are zero unless the right button is held, but the wheel is always
                // passed on, so zoom works without dragging.
                cam.Steer(drag ? Input.GetAxis("Mouse X") : 0f, drag ? Input.GetAxis("Mouse Y") : 0f,
                    GameSettings.AXIS_MOUSEWHEEL.GetAxis());

                // GUIArea is in GUI coordinates, with y measured from the top, so the mouse y is
                // flipped first. At a height of 1080, a mouse y of 1000 becomes 80. A click on the
                // Leave button therefore does not also shoot.
                if (Input.GetMouseButtonDown(0)
                    && !GUIArea().Contains(new Vector2(
                        Input.mousePosition.x, Screen.height - Input.mousePosition.y)))
                    Shoot();
            }
            if (Input.GetKeyDown(exitKey)) { Destroy(gameObject); return; }

            // Without an eye the frame is skipped: no takeover yet, or the camera stays at its
            // last pose, and neither the judgement nor the flash is updated.
            if (!cam.Eye(out eye, out look)) return;

            // Save what is there now, to give back on leaving.
            if (!taken) {
                savedPos = fc.transform.localPosition;
                savedRot = fc.transform.localRotation;
                savedFov = fc.FieldOfView;
                // The flight camera's own update stays off while the view has it.
                fc.DeactivateUpdate();
                taken = true;
            }
            fc.transform.SetPositionAndRotation(eye, look);
            // SetFoV is called only when the difference is more than 0.01 degrees.
            if (Mathf.Abs(fc.FieldOfView - cam.Zoom.Fov) > 0.01f) fc.SetFoV(cam.Zoom.Fov);

            Judge();
            flash = Mathf.Max(0f, flash - Time.unscaledDeltaTime);
        }

        /// What is in the frame just now, and what a shot of it would be: for the numbers on the screen and, when
        /// the button goes down, whether there is a picture to take at all.
        private void Judge()
        {
            cands.Clear();
            var world = FaunaWorld.Instance;
            if (world != null) world.Subjects(eye, cam.range, subjects); else subjects.Clear();

            // tan is the tangent of half the vertical field of view, and aspect is width over
            // height; Max keeps a zero height from dividing by zero.
            float tan = Mathf.Tan(cam.Zoom.Fov * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
            var toView = Quaternion.Inverse(look);
            foreach (var s in subjects) {
                var at = (Vector3)s.at;
                var v = toView * (at - eye);          // x right, y up, z ahead
                var c = new PhotoCandidate { Species = s.sp.Title, Distance = v.z, Alert = s.alert, Moment = s.moment };
                // Only subjects more than 0.1 m ahead get a frame position. Others keep the
                // default X, Y, HeightFrac and Blocked.
                if (v.z > 0.1f) {
                    // Frame fractions, with 0.5 at the centre. For a vertical FoV of 60° (tan
                    // 0.577), a subject 10 m ahead and 2 m up gives Y = 0.5 + 2 / 11.55 ≈ 0.67. A
                    // size of 1.5 m gives HeightFrac ≈ 0.13. X also divides by aspect, because the
                    // frame is wider than it is tall.
                    c.X = 0.5 + v.x / (2 * v.z * tan * aspect);
                    c.Y = 0.5 + v.y / (2 * v.z * tan);
                    c.HeightFrac = s.size / (2 * v.z * tan);
                    // Behind the scenery it cannot be taken.
                    if (Photo.InFrame(in c) && c.Distance <= cam.range) c.Blocked = Physics.Linecast(eye, at, 32768);
                }
                cands.Add(c);
            }
            // Returns the chosen index, or -1, and sets hint.
            best = Photo.Best(cands, cam.range, out hint);
        }

        /// The button that takes the picture: the best subject in frame is photographed, and without anything there
        /// is only the empty flash.
        internal void Shoot()
        {
            // Clicks during a capture are ignored, so only one screenshot is in progress at a
            // time.
            if (capturing) return;
            var moment = best >= 0 ? Photo.BestMoment(cands, cam.range) : Moment.None;
            // The subject and candidate are passed in now, because Judge rebuilds both lists every
            // frame before the coroutine resumes.
            if (best >= 0) StartCoroutine(Take(subjects[best], cands[best], moment));
            else flash = 0.25f;

            // The Last fields are set for empty shots too, with a null species and a default
            // candidate.
            LastSpecies = best >= 0 ? subjects[best].sp : null;
            LastShot = best >= 0 ? cands[best] : default(PhotoCandidate);
            LastMoment = moment;
            LastLine = best >= 0
                ? "Photographed: " + cands[best].Species + (cands[best].Alert ? " (it had seen you)" : "")
                    + (moment != Moment.None ? ", and " + Photo.MomentTitle[(int)moment] + "!" : "")
                : "No subject: " + hint;
            ScreenMessages.PostScreenMessage(LastLine, 4f, ScreenMessageStyle.UPPER_LEFT);
            Debug.Log("[KerbinFauna] photo: " + LastLine + (best >= 0
                ? ", " + (LastShot.HeightFrac * 100).ToString("F0", CultureInfo.InvariantCulture) + " % of the frame at " + LastShot.Distance.ToString("F0", CultureInfo.InvariantCulture) + " m" : ""));
        }

        /// The screen, without the game's interface: the camera's own lens does not see the cards or the gauges,
        /// so the picture does not have them either. The interface camera is switched off for the picture and put
        /// back as it was afterwards.
        private System.Collections.IEnumerator Take(FaunaWorld.Subject s, PhotoCandidate c, Moment moment)
        {
            // While capturing is set, OnGUI draws nothing and Shoot returns at once.
            capturing = true;
            ui = KSP.UI.UIMasterController.Instance != null ? KSP.UI.UIMasterController.Instance.uiCamera : null;
            uiWas = ui != null && ui.enabled;
            if (ui != null) ui.enabled = false;             // So the UI overlay, drawn later every frame, stays off
            yield return new WaitForEndOfFrame();           // Only then is the whole frame on the screen

            var full = ScreenCapture.CaptureScreenshotAsTexture();
            // The interface camera goes back to its earlier state, which is not necessarily
            // enabled.
            if (ui != null) ui.enabled = uiWas;
            capturing = false;
            // The flash starts only after the capture, so it is not in the picture.
            flash = 0.25f;
            if (full == null) yield break;

            // Scaled down to 512 wide; the zoom is in the 3D, not here.
            const int w = 512;
            // Integer math keeps the aspect: 1920×1080 gives 512 × 1080 / 1920 = 288.
            int h = Mathf.Max(1, w * full.height / full.width);
            var rt = RenderTexture.GetTemporary(w, h);
            var before = RenderTexture.active;
            // Blit scales into the temporary texture, and ReadPixels reads from whichever render
            // texture is active. The earlier active texture is put back and the temporary one
            // released.
            Graphics.Blit(full, rt);
            RenderTexture.active = rt;
            var shot = new Texture2D(w, h, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            shot.Apply();
            RenderTexture.active = before;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(full);

            // The current cam receives the picture, which is the one the view points at when the
            // capture finishes.
            if (cam != null) cam.Record(s.sp, s.alert, moment, shot, Note(s, c, moment));
            else Destroy(shot);
        }

        /// <summary>
        /// The biome comes from the subject's position, not the vessel's. Numbers use the invariant
        /// culture.
        /// </summary>
        private string Note(FaunaWorld.Subject s, PhotoCandidate c, Moment moment)
        {
            var body = cam.vessel.mainBody;
            string biome = ScienceUtil.GetExperimentBiome(body, body.GetLatitude(s.at), body.GetLongitude(s.at));
            var inv = CultureInfo.InvariantCulture;
            return s.sp.Title + ", " + body.bodyName + " " + biome + ", " + c.Distance.ToString("F0", inv)
                + " m, " + cam.Zoom.Power.ToString("0.0", inv) + "x zoom. "
                + (s.alert ? "It had already seen us: head up, ready to bolt. A calm shot would tell more."
                           : "Calm, going about its day: it never knew we were there.")
                + (moment != Moment.None ? " Caught on the picture: " + Photo.MomentTitle[(int)moment] + "." : "");
        }

        // Test mode only: what the view is aimed at, without pressing the shutter.
        internal static string TestAim() =>
            view != null ? view.subjects.Count + " animals in reach, " + view.cands.Count(c => Photo.InFrame(in c)) + " in the frame" +
                (view.subjects.Count > 0
                    ? ", the nearest " + Vector3.Angle(view.look * Vector3.forward, (Vector3)view.subjects.OrderBy(s =>
                        (s.at - view.eye).sqrMagnitude).First().at - view.eye).ToString("F1", CultureInfo.InvariantCulture) + " deg off the axis"
                    : "") : "no view";

        internal static void TestShoot() { if (view != null) view.Shoot(); }

        /// The overlay's font size, scaled with the screen height.
        private static int FontSize() => Mathf.Max(12, Mathf.RoundToInt(Screen.height / 1080f * 20f));

        /// The leave button, at the top left under the labels.
        private static Rect GUIArea()
        {
            float line = FontSize() * 1.4f, pad = Screen.height * 0.03f;
            return new Rect(pad, pad + 3.2f * line, 150f, 36f);
        }

        private void OnGUI()
        {
            // Nothing is drawn before the takeover or during a capture.
            if (!taken || cam == null || capturing) return;
            float W = Screen.width, H = Screen.height;
            if (style == null) style = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            style.fontSize = FontSize();                    // Scaled with the window
            float line = style.fontSize * 1.4f, pad = H * 0.03f;

            // The button is handled on every event; everything after the Repaint check is only
            // drawing.
            if (GUI.Button(GUIArea(), "Leave camera")) { Destroy(gameObject); return; }
            if (Event.current.type != EventType.Repaint) return;   // The rest is only drawn

            var prev = GUI.color;

            // The frame: a rectangle in the middle of the screen, corner marks whose colour is the verdict.
            float fw = W * 0.6f, fh = H * 0.6f, fx = (W - fw) / 2, fy = (H - fh) / 2, len = H * 0.04f, t = Mathf.Max(2, H / 540f);
            // Amber when the best subject is alert, green when it is calm, translucent white when
            // there is none.
            GUI.color = best >= 0
                ? (cands[best].Alert ? new Color(1f, 0.8f, 0.3f, 0.9f) : new Color(0.5f, 1f, 0.5f, 0.9f))
                : new Color(1f, 1f, 1f, 0.7f);
            foreach (var corner in new[] { new Vector2(fx, fy), new Vector2(fx + fw, fy), new Vector2(fx, fy + fh), new Vector2(fx + fw, fy + fh) }) {
                // dx and dy point inward, so each corner's marks extend into the frame.
                float dx = corner.x > W / 2 ? -1 : 1, dy = corner.y > H / 2 ? -1 : 1;
                GUI.DrawTexture(new Rect(dx > 0 ? corner.x : corner.x - len, dy > 0 ? corner.y : corner.y - t, len, t), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(dx > 0 ? corner.x : corner.x - t, dy > 0 ? corner.y : corner.y - len, t, len), Texture2D.whiteTexture);
            }
            // A small cross at the screen centre.
            GUI.DrawTexture(new Rect(W / 2 - len / 4, H / 2 - t / 2, len / 2, t), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(W / 2 - t / 2, H / 2 - len / 4, t, len / 2), Texture2D.whiteTexture);

            var inv = CultureInfo.InvariantCulture;
            Label(new Rect(pad, pad, W * 0.5f, line), cam.CameraName.ToUpperInvariant());
            // The formats force a sign: azimuth has three digits, elevation two.
            Label(new Rect(pad, pad + line, W * 0.5f, line), "AZ " + cam.Pan.Value.ToString("+000;-000", inv)
                + "   EL " + cam.Tilt.Value.ToString("+00;-00", inv) + "   " + cam.Zoom.Power.ToString("0.0", inv) + "x");
            Label(new Rect(W * 0.25f, fy - line * 1.4f, W * 0.5f, line), hint, TextAnchor.UpperCenter);
            Label(new Rect(pad, pad + 2 * line, W * 0.5f, line), "click: shoot   right drag: aim   wheel: zoom   " + exitKey + ": leave");

            if (flash > 0) {
                // Alpha is flash·3, so a 0.25 s flash starts at 0.75 and fades linearly to zero.
                GUI.color = new Color(1f, 1f, 1f, flash * 3f);
                GUI.DrawTexture(new Rect(0, 0, W, H), Texture2D.whiteTexture);
            }
            GUI.color = prev;
        }

        /// <summary>
        /// Drawn twice: a dark copy offset by one pixel, then the text in the current colour.
        /// </summary>
        private void Label(Rect r, string text, TextAnchor a = TextAnchor.UpperLeft)
        {
            style.alignment = a;
            var prev = GUI.color; GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, style);   // Drop shadow
            GUI.color = prev;
            GUI.Label(r, text, style);
        }

        private void OnDestroy()
        {
            // A view that was retargeted and then replaced does not clear a newer one.
            if (view == this) view = null;
            // A capture cut short by the view's end still gives the interface camera back.
            if (capturing && ui != null) ui.enabled = uiWas;
            var fc = FlightCamera.fetch;
            // Nothing to give back if the flight camera was never taken.
            if (!taken || fc == null) return;
            // The saved values are local, so they are restored locally before the flight camera's
            // own update resumes.
            fc.transform.localPosition = savedPos;
            fc.transform.localRotation = savedRot;
            fc.SetFoV(savedFov);
            fc.ActivateUpdate();
        }
    }
}
