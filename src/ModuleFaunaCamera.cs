/*
 * Drives a part camera on a two-axis gimbal with stepped zoom, turns its photographs into stored
 * science samples, and cracks its lens under airflow or shock. OnStart builds the pan and tilt
 * axes and the zoom from the part's fields, finds the "pan" and "tilt" model transforms and
 * remembers their rest rotations. Each frame Update steps those axes and writes the angles onto
 * the transforms, and Eye reads the tilt transform back to place the view. Record notes a shot in
 * the Bestiary and hands up to two samples to Store. Store keeps one sample per subject in the
 * part's list, and puts the picture and note in static dictionaries that every camera instance
 * shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KerbinFauna.Logic;
using UnityEngine;

namespace KerbinFauna
{
    public class ModuleFaunaCamera : PartModule, IScienceDataContainer
    {
        /// <summary>
        /// OnStart uses it as both bounds of the pan axis, so 150 allows a 300-degree sweep.
        /// </summary>
        [KSPField] public float panLimit = 150f;     // each side of the rest position
        [KSPField] public float elevationMin = -45f;
        [KSPField] public float elevationMax = 45f;
        [KSPField] public float panRate = 40f;       // degrees per second
        [KSPField] public float tiltRate = 30f;
        [KSPField] public float zoomSeconds = 0.8f;
        [KSPField] public float mouseDegrees = 3f;   // at the widest field of view
        [KSPField] public float range = 400f;
        /// <summary>
        /// OnStart parses these with the invariant culture and drops entries that fail to parse or
        /// lie outside 0.5 to 120 exclusive, so "50, x, 200, 12" yields the steps 50 and 12.
        /// </summary>
        [KSPField] public string fovSteps = "50, 25, 12";
        [KSPField] public Vector3 eyeOffset = new Vector3(0f, 0f, 0.115f); // end of the lens, in the tilt transform's space
        [KSPField] public float dataQuality = 0.6f;
        [KSPField] public float crackPressure;       // kPa at which the lens cracks
        [KSPField] public float crackG;              // and the g at which shock cracks it; both 0 for a lens that never cracks
        /// <summary>
        /// Persisted, and any non-empty text means cracked: Ready, View and FixedUpdate all test it
        /// against "", and Crack fills it with the reason.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = false, guiName = "Lens")]
        public string lens = ""; // "" for a lens that works
        /// <summary>
        /// Store keeps at most one sample per subject id here, and OnSave and OnLoad write and read
        /// exactly this list as ScienceData nodes.
        /// </summary>
        private readonly List<ScienceData> photos = new List<ScienceData>();
        /// <summary>
        /// Zero means the resume has not been timed yet: FixedUpdate resets it while packed and
        /// stamps Time.time on the first unpacked tick.
        /// </summary>
        private double unpackedAt;           // when the vessel last unpacked, so the lens does not crack at the resume
        internal const string ExperimentId = "kfWildlifePhoto";

        /// <summary>
        /// Keyed by subject id and static, so all cameras share them. OnSave writes only the
        /// samples, so the pictures last only while the game runs.
        /// </summary>
        internal static readonly Dictionary<string, Texture2D> Pictures = new Dictionary<string, Texture2D>();
        internal static readonly Dictionary<string, string> Notes = new Dictionary<string, string>();

        public GimbalAxis Pan, Tilt;
        public ZoomSteps Zoom;
        private Transform panT, tiltT;
        /// <summary>
        /// Captured at start so that the gimbal angles are applied on top of the model's own pose
        /// rather than replacing it.
        /// </summary>
        private Quaternion panRest, tiltRest;

        /// <summary>The gimbal is on the model and the lens is whole.</summary>
        public virtual bool Ready => panT != null && tiltT != null && lens == "";
        /// <summary>
        /// Appended to the species name in Subject, so one species gives separate subjects for part
        /// cameras and the helmet camera, which returns "InPerson".
        /// </summary>
        internal virtual string Half => "Camera";
        internal virtual string CameraName => part.partInfo.title;

        public override void OnStart(StartState state)
        {
            Pan = new GimbalAxis(-panLimit, panLimit, panRate, 0f);
            Tilt = new GimbalAxis(elevationMin, elevationMax, tiltRate, 0f);

            // If every entry is rejected, ZoomSteps receives an empty array.
            var steps = new List<float>();
            foreach (var s in fovSteps.Split(','))
                if (float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) && f > 0.5f && f < 120f)
                    steps.Add(f);
            Zoom = new ZoomSteps(steps.ToArray(), zoomSeconds);

            // If either transform is missing, Ready stays false, and Update and Eye then do
            // nothing.
            panT = part.FindModelTransform("pan");
            tiltT = part.FindModelTransform("tilt");
            if (panT != null)  panRest = panT.localRotation;
            if (tiltT != null) tiltRest = tiltT.localRotation;

            // Shows the lens field only when a cracked lens was loaded with the part.
            Fields["lens"].guiActive = lens != "";
            Events["View"].active = FaunaParams.Photography();
            Refresh();
        }

        public override void OnSave(ConfigNode node)
        {
            foreach (var d in photos) d.Save(node.AddNode("ScienceData"));
        }

        public override void OnLoad(ConfigNode node)
        {
            photos.Clear();
            foreach (ConfigNode n in node.GetNodes("ScienceData")) photos.Add(new ScienceData(n));
        }

        // ------------------------------------------------------------------
        // The experiment: one subject per species and camera, one per moment,
        // each valued by the body's landed science against the home body's.
        // ------------------------------------------------------------------
        /// <summary>The subject for a species, taken by a camera or in person.</summary>
        internal static ScienceSubject Subject(ScienceExperiment exp, SpeciesDef sp, CelestialBody body, string half)
        {
            // Only the exact string "Camera" reads as camera; any other half reads as in person.
            var thing = half == "Camera" ? "camera" : "in person";
            var s = ResearchAndDevelopment.GetExperimentSubject(exp, ExperimentSituations.SrfLanded, body,
                sp.Name + half, sp.Title + " (" + thing + ")");
            // Value and cap are set equal and scaled by Scale. For example, a body with three
            // times the home body's landed value gives three times the science.
            s.subjectValue = s.scienceCap = (float)(Photo.HalfValue(sp) * FaunaWorld.PhotoScience) * Scale(body);
            s.title = "Wildlife photograph: " + sp.Title + " (" + thing + "), " + body.bodyName;
            return s;
        }

        /// <summary>The subject for a moment: one per moment, whatever the animal.</summary>
        internal static ScienceSubject MomentSubject(ScienceExperiment exp, Moment m, CelestialBody body)
        {
            // The moment's enum name is the subject key, so a moment on a body is one subject
            // whatever animal shows it. The int cast indexes the title and science tables.
            var title = Photo.MomentTitle[(int)m];
            var s = ResearchAndDevelopment.GetExperimentSubject(exp, ExperimentSituations.SrfLanded, body,
                m.ToString(), title);
            s.subjectValue = s.scienceCap = (float)(Photo.MomentScience[(int)m] * FaunaWorld.PhotoScience) * Scale(body);
            s.title = "Wildlife photograph: " + title + ", " + body.bodyName;
            return s;
        }

        /// <summary>
        /// Max guards the division. A home value of 0 divides by 0.01, so a body worth 8 would
        /// scale by 800.
        /// </summary>
        private static float Scale(CelestialBody body) =>
            body.scienceValues.LandedDataValue / Mathf.Max(0.01f, FlightGlobals.GetHomeBody().scienceValues.LandedDataValue);

        /// <summary>A photograph has been taken: note it in the Bestiary and store it as science.</summary>
        /// <remarks>
        /// The species' subject is stored first; a captured moment gets a second sample with a copy
        /// of the picture. Without an experiment the Bestiary is all there is.
        /// </remarks>
        internal void Record(SpeciesDef sp, bool alert, Moment moment, Texture2D picture, string note)
        {
            var body = vessel.mainBody;
            // The Bestiary is updated before the experiment check, so it records the shot even
            // when no sample can be stored.
            Bestiary.Photographed(sp, Half, Bestiary.BiomeAt(body, vessel.latitude, vessel.longitude), note);
            if (moment != Moment.None) Bestiary.Caught(body, moment);

            // With no research running or no such experiment defined, the picture is not stored,
            // so it is destroyed to free the texture.
            var exp = ResearchAndDevelopment.Instance != null ? ResearchAndDevelopment.GetExperiment(ExperimentId) : null;
            if (exp == null)
            {
                ScreenMessages.PostScreenMessage("Photographed: " + sp.Title +
                    (moment != Moment.None ? ", " + Photo.MomentTitle[(int)moment] : "") +
                    ". It is in the Bestiary now.", 4f, ScreenMessageStyle.UPPER_LEFT);
                Destroy(picture);
                return;
            }

            // The moment sample gets its own texture copy because each Store call takes ownership
            // of its picture and may destroy it or a replaced one.
            Store(Subject(exp, sp, body, Half), (float)Photo.DataAmount(dataQuality, alert), picture, note, "a picture of the " + sp.Title, 0.8f);
            if (moment != Moment.None)
                Store(MomentSubject(exp, moment, body), dataQuality, UnityEngine.Object.Instantiate(picture), note,
                    "a picture of " + Photo.MomentTitle[(int)moment], 0.2f);
        }

        /// <summary>One subject's sample: replaces the camera's copy only when it holds more data.</summary>
        private void Store(ScienceSubject subject, float amount, Texture2D picture, string note, string what, float x)
        {
            var kept = photos.Find(d => d.subjectID == subject.id);
            // Equal amounts are refused too. If the camera holds 6 units and the new shot is also
            // worth 6, the new picture is destroyed and the old sample stays.
            if (kept != null && kept.dataAmount >= amount)
            {
                ScreenMessages.PostScreenMessage("The camera already holds as good " + what + ".", 4f, ScreenMessageStyle.UPPER_LEFT);
                Destroy(picture);
                return;
            }
            if (kept != null) photos.Remove(kept);
            var d = new ScienceData(amount, 1f, 0f, subject.id, subject.title, false, part.flightID);
            photos.Add(d);
            // Destroys the texture of the sample being replaced before the entry is overwritten,
            // so only one texture per subject is kept alive.
            if (Pictures.TryGetValue(subject.id, out var old) && old != null) Destroy(old);
            Pictures[subject.id] = picture;
            Notes[subject.id] = note;
            Refresh();
            PhotoResults.Show(this, d, x);
        }

        /// <summary>Sends a sample by the craft's best antenna and drops it from the camera.</summary>
        internal void Transmit(ScienceData d)
        {
            var t = ScienceUtil.GetBestTransmitter(vessel);
            // With no antenna the sample stays in the camera.
            if (t == null) { ScreenMessages.PostScreenMessage("No antenna on this craft can send it.", 3f, ScreenMessageStyle.UPPER_LEFT); return; }
            t.TransmitData(new List<ScienceData> { d });
            // The sample is dropped only after it has been handed to the transmitter.
            DumpData(d);
        }

        private void Refresh()
        {
            // The review label carries the count, and collection is offered only while photos are
            // held.
            Events["Review"].active = photos.Count > 0;
            Events["Review"].guiName = "Review photos (" + photos.Count + ")";
            Events["TakePhotos"].active = photos.Count > 0;
        }

        [KSPEvent(guiActive = true, guiName = "Review photos", active = false)]
        public void Review() => ReviewData();

        /// <summary>EVA: the photos go into the crewman's science container.</summary>
        [KSPEvent(guiActive = false, guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 1.5f,
            guiName = "Take photos", active = false)]
        public void TakePhotos()
        {
            // The event is EVA-only, so the active vessel is the crewman, whose container takes
            // the samples through this module's IScienceDataContainer methods.
            var hand = FlightGlobals.ActiveVessel.FindPartModuleImplementing<ModuleScienceContainer>();
            if (hand != null && hand.StoreData(new List<IScienceDataContainer> { this }, false, false, false))
                ScreenMessages.PostScreenMessage("Photos taken.", 3f, ScreenMessageStyle.UPPER_CENTER);
            Refresh();
        }

        // ----- IScienceDataContainer -----
        public ScienceData[] GetData() => photos.ToArray();
        public int GetScienceCount() => photos.Count;
        public bool IsRerunnable() => true;
        /// <summary>
        /// Ignores null and samples already held by reference.
        /// </summary>
        public void ReturnData(ScienceData data) { if (data != null && !photos.Contains(data)) photos.Add(data); Refresh(); }
        public void DumpData(ScienceData data) { photos.Remove(data); Refresh(); }
        /// <summary>
        /// Iterates a copy, so changes made to the list during the loop cannot disturb it.
        /// </summary>
        public void ReviewData() { foreach (var d in photos.ToArray()) PhotoResults.Show(this, d, 0.8f); }
        public void ReviewDataItem(ScienceData data) => PhotoResults.Show(this, data, 0.8f);

        [KSPEvent(guiActive = true, guiName = "Camera view")]
        public void View()
        {
            if (lens != "") { ScreenMessages.PostScreenMessage("The lens is cracked (" + lens + "). Recover the camera to have it replaced.", 4f, ScreenMessageStyle.UPPER_LEFT); return; }
            // Runs before the view toggles, so a subclass can set its aim before the first frame.
            Entering();
            FieldCameraView.Toggle(this);
        }

        /// <summary>Sets up the view as it opens; the helmet camera aims where the crewman faces.</summary>
        protected virtual void Entering() { }

        /// <summary>Dynamic pressure and g-force crack the lens, from a few seconds after the vessel unpacks.</summary>
        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || lens != "" || (crackPressure <= 0f && crackG <= 0f) || vessel == null) return;
            // A sample: unpacking at time 100 stamps 100 on the first tick, and cracks are checked
            // from 103 on. Packing again resets the stamp, so every resume gets the same grace.
            if (vessel.packed || unpackedAt == 0)
            {
                unpackedAt = vessel.packed ? 0f : Time.time;
                return;
            }
            if (Time.time - unpackedAt < 3 || !FaunaParams.FragileHD()) return;
            // Crack returns a reason, or null when neither limit is passed.
            var why = Photo.Crack(part.ShieldedFromAirstream, vessel.dynamicPressurekPa, vessel.geeForce, crackPressure, crackG);
            if (why != null) Crack(why);
        }

        internal void Crack(string why)
        {
            // A non-empty lens makes FixedUpdate return early, so a lens cracks once and stays
            // cracked through saves.
            lens = "cracked: " + why;
            Fields["lens"].guiActive = true;
            ScreenMessages.PostScreenMessage(part.partInfo.title + ": the lens cracked (" + why + ").", 5f, ScreenMessageStyle.UPPER_LEFT);
        }

        [KSPAction("Camera view")]
        public void ViewAction(KSPActionParam p) => View();

        // ------------------------------------------------------------------
        // The steering.
        // ------------------------------------------------------------------
        public void Steer(float mouseX, float mouseY, float wheel)
        {
            // Drag speed scales with the zoom so it feels the same.
            var s = mouseDegrees * Zoom.Fov / Zoom.Fovs[0];
            // With steps 50, 25, 12 at the tightest zoom, s is 3 × 12 / 50 = 0.72 degrees per
            // mouse unit.
            Pan.Push(mouseX * s);
            Tilt.Push(mouseY * s);
            if (wheel > 0) Zoom.In();
            else if (wheel < 0) Zoom.Out();
        }

        public virtual void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight || !Ready || Pan == null) return;
            var dt = Time.deltaTime;
            Pan.Step(dt);
            Tilt.Step(dt);
            Zoom.Step(dt);
            var pan = Quaternion.AngleAxis(Pan.Value, Vector3.up);
            panT.localRotation = pan * panRest;                                   // horizontal
            // The tilt transform receives the pan as well. The negated angle about the right axis
            // makes positive tilt values raise the view.
            tiltT.localRotation = pan * Quaternion.AngleAxis(-Tilt.Value, Vector3.right) * tiltRest; // then vertical
        }

        public virtual bool Eye(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (!Ready) return false;
            // The offset is in tilt space, so the eye follows the lens as it moves.
            position = tiltT.TransformPoint(eyeOffset);
            var fwd = tiltT.forward;
            var up = part.transform.up;
            // If forward is nearly parallel to the part's up, LookRotation has no defined roll, so
            // the tilt transform's up is used instead.
            if (Vector3.Cross(fwd, up).sqrMagnitude < 1e-6f) up = tiltT.up;
            rotation = Quaternion.LookRotation(fwd, up);
            return true;
        }
    }
}
