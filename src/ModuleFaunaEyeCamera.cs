/*
 * A helmet camera for a crewman on EVA, in place of a model gimbal. Update checks once a second
 * that the camera item is in the crewman's inventory, and that check decides Ready and whether
 * View is offered. Each opening of the view resets pan and tilt, with pan measured from the body's
 * local north. Eye places the view just in front of the helmet.
 */
using KerbinFauna.Logic;
using UnityEngine;

namespace KerbinFauna
{
    /// <summary>
    /// The helmet camera: no gimbal on the model, sited with the crewman instead,
    /// and usable while the camera item is in his inventory.
    /// </summary>
    public class ModuleFaunaEyeCamera : ModuleFaunaCamera
    {
        /// <summary>The inventory part the crewman must carry.</summary>
        [KSPField] public string item = "kfDigitalCamera";

        /// <summary>
        /// Cached by the once-a-second inventory check, which uses unscaled time so that time warp
        /// does not change its rate.
        /// </summary>
        private bool carried;
        private float nextCheck;

        /// <summary>Carried, on EVA, over a body.</summary>
        public override bool Ready => carried && vessel != null && vessel.evaController != null && vessel.mainBody != null;
        internal override string Half => "InPerson";
        internal override string CameraName => (PartLoader.getPartInfoByName(item)?.title ?? "Camera") + ", " + vessel.vesselName;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Base OnStart may have shown View, so it is hidden until the first inventory check.
            Events["View"].active = false; // shown once Update finds the item carried
        }

        /// <summary>Each view starts facing where the crewman faces.</summary>
        protected override void Entering()
        {
            var up = Up();
            var pan = Vector3.ProjectOnPlane(vessel.evaController.transform.forward, up);
            // The bounds are wide enough that pan never stops. The start angle is the crewman's
            // facing measured from north about the local up, or 0 when he faces straight up or
            // down.
            Pan = new GimbalAxis(-100000f, 100000f, 720f,
                pan.sqrMagnitude > 1e-6f ? Vector3.SignedAngle(North(up), pan, up) : 0f);
            // Starts a little below the horizon.
            Tilt = new GimbalAxis(-75f, 70f, 360f, -5f);
        }

        /// <summary>
        /// Radial up from the body's centre, cast down from double precision.
        /// </summary>
        private Vector3 Up() => (Vector3)(vessel.transform.position - vessel.mainBody.position).normalized;

        /// <summary>The body's north at this spot, or the crewman's facing at a pole.</summary>
        private Vector3 North(Vector3 up)
        {
            // At a pole the spin axis projects to nearly nothing, so the crewman's facing stands
            // in for north.
            var spin = Vector3.ProjectOnPlane(vessel.mainBody.transform.up, up);
            return spin.sqrMagnitude > 1e-6f ? spin.normalized
                : Vector3.ProjectOnPlane(vessel.evaController.transform.forward, up).normalized;
        }

        public override void Update()
        {
            // Does not call the base Update and does not require Ready, so the axes step even when
            // the item is not carried.
            if (!HighLogic.LoadedSceneIsFlight || Pan == null) return;

            // The inventory check, once a second.
            if (Time.unscaledTime > nextCheck)
            {
                nextCheck = Time.unscaledTime + 1f;
                var inv = part.FindModuleImplementing<ModuleInventoryPart>();
                carried = inv != null && inv.ContainsPart(item);
                Events["View"].active = carried && FaunaParams.Photography();
            }

            var dt = Time.deltaTime;
            Pan.Step(dt);
            Tilt.Step(dt);
            Zoom.Step(dt);
            // No mesh of its own: the eye camera is sited in the helmet, in Eye below.
        }

        public override bool Eye(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (!Ready) return false;
            // From the helmet, aimed by north, pan and tilt.
            var eva = vessel.evaController;
            var head = eva.helmetTransform != null ? eva.helmetTransform : eva.transform;
            var up = Up();
            // North and local up form the base frame, and the pan and the negated tilt are applied
            // within it.
            rotation = Quaternion.LookRotation(North(up), up) * Quaternion.Euler(-Tilt.Value, Pan.Value, 0f);
            // Places the eye 0.05 m above the helmet and 0.22 m ahead along the view.
            position = head.position + up * 0.05f + rotation * Vector3.forward * 0.22f;
            return true;
        }
    }
}
