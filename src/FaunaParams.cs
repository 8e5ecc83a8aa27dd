/*
 * Declares the Wildlife difficulty page and its options. It also gives static readers that other
 * code can call at any time; each falls back to the default when no game or no settings node is
 * loaded.
 */
namespace KerbinFauna
{
    /// Difficulty settings, saved with the save like every GameParameters node.
    public class FaunaParams : GameParameters.CustomParameterNode
    {
        [GameParameters.CustomParameterUI("Animals",
            toolTip = "Wild animals, birds and fish near your craft")]
        public bool enabled = true;

        [GameParameters.CustomFloatParameterUI("Density", minValue = 0.2f, maxValue = 2.0f,
            stepCount = 10, displayFormat = "F1",
            toolTip = "How many herds and flocks (new areas only)")]
        public float density = 1f;

        [GameParameters.CustomParameterUI("Animals hear engines",
            toolTip = "Off: they react to what they see only")]
        public bool hearing = true;

        [GameParameters.CustomParameterUI("Animal shadows")]
        public bool shadows = true;

        [GameParameters.CustomParameterUI("Bird shadows",
            toolTip = "Small birds' own sharp shadows, low over the ground")]
        public bool birdShadows = true;

        [GameParameters.CustomParameterUI("Swarm shadows",
            toolTip = "One soft shadow under a flock")]
        public bool swarmShadows = true;

        [GameParameters.CustomParameterUI("Wildlife photography",
            toolTip = "Off: ambient wildlife only (no camera parts, photo science or Bestiary)")]
        public bool photography = true;

        [GameParameters.CustomParameterUI("Fragile HD camera",
            toolTip = "The HD camera's lens cracks in the open airstream (over 1 kPa) or over 8 g: fly it in a fairing or bay")]
        public bool fragileHD = true;

        /// <summary>
        /// Stored as a CameraKey, not a KeyCode, and converted to a KeyCode by CameraExitKey.
        /// </summary>
        [GameParameters.CustomParameterUI("Leave camera view key",
            toolTip = "Leaves a wildlife camera's view (the button on screen does too)")]
        public CameraKey cameraExit = CameraKey.F9;

        public override string Title { get { return "Wildlife"; } }
        public override string DisplaySection { get { return "Kerbin Fauna"; } }
        public override string Section { get { return "Kerbin Fauna"; } }
        public override int SectionOrder { get { return 1; } }
        public override GameParameters.GameMode GameMode { get { return GameParameters.GameMode.ANY; } }
        /// <summary>
        /// With no presets, the field initialisers give the starting values.
        /// </summary>
        public override bool HasPresets { get { return false; } }

        public static bool Photography()
        {
            // ?? true: photography counts as on unless a loaded game says otherwise.
            return HighLogic.CurrentGame?.Parameters?.CustomParams<FaunaParams>()?.photography ?? true;
        }

        public static bool FragileHD()
        {
            return HighLogic.CurrentGame?.Parameters?.CustomParams<FaunaParams>()?.fragileHD ?? true;
        }

        public static UnityEngine.KeyCode CameraExitKey()
        {
            // The chosen CameraKey becomes a KeyCode by its member name, so each CameraKey name
            // must also be a KeyCode name, or Enum.Parse throws.
            return (UnityEngine.KeyCode)System.Enum.Parse(typeof(UnityEngine.KeyCode),
                (HighLogic.CurrentGame?.Parameters?.CustomParams<FaunaParams>()?.cameraExit
                    ?? CameraKey.F9).ToString());
        }
    }
}
