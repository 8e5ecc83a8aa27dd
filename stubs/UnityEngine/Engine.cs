// Stand-in for the Unity engine's static services (Time, Debug, Input, Screen, Application,
// Physics, SystemInfo, RenderSettings, ScreenCapture) and their enums, written for this project
// from what src/ calls; not the engine's code. There is no physics scene and no GPU here: rays hit
// nothing, compute shaders are unsupported and screenshots are blank.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        internal static double clock;
        public static float time => (float)clock;
        public static float unscaledTime => (float)clock;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime => EngineLoop.FixedStep;
        public static float realtimeSinceStartup => (float)clock;
        public static int frameCount { get; private set; }
        public static int captureFramerate { get; set; }
        public static float timeScale { get; set; } = 1f;
        internal static void Advance(float dt)
        {
            if (captureFramerate > 0) dt = 1f / captureFramerate;
            deltaTime = dt; clock += dt; frameCount++;
        }
    }

    public static class Debug
    {
        /// <summary>Where the stand-in writes the log; the host may point it elsewhere or set it null.</summary>
        public static TextWriter Out = Console.Error;
        public static void Log(object m) => Out?.WriteLine(m);
        public static void LogWarning(object m) => Out?.WriteLine("[WRN] " + m);
        public static void LogError(object m) => Out?.WriteLine("[ERR] " + m);
        public static void LogException(Exception e) => Out?.WriteLine("[EXC] " + e);
    }

    public enum KeyCode
    {
        None, Escape, Tab, Return, Backspace, Delete, Insert, Home, End, PageUp, PageDown, BackQuote, Backslash,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>No keyboard or mouse here: the host sets what is pressed this frame.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static readonly bool[] MouseButtons = new bool[3];
        public static readonly bool[] MouseButtonsDown = new bool[3];
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKeyDown(KeyCode k) => KeysDown.Contains(k);
        public static bool GetMouseButton(int b) => MouseButtons[b];
        public static bool GetMouseButtonDown(int b) => MouseButtonsDown[b];
        public static float GetAxis(string name) => Axes.TryGetValue(name, out float v) ? v : 0f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static string unityVersion => "stand-in";
        public static RuntimePlatform platform =>
            OperatingSystem.IsLinux() ? RuntimePlatform.LinuxPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.WindowsPlayer;
        public static bool QuitCalled { get; set; }
        public static void Quit() => QuitCalled = true;
    }

    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout }
    /// <summary>The GUI event being handled; the frame loop's OnGUI pass is a repaint.</summary>
    public class Event { public EventType type = EventType.Repaint; public static Event current { get; } = new Event(); }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    /// <summary>No physics scene: a collider's bounds are a point at its transform and rays miss it.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true; public bool isTrigger { get; set; }
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public bool Raycast(Ray ray, out RaycastHit hit, float max) { hit = default; return false; }
    }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public class Rigidbody : Component { public bool isKinematic { get; set; } public bool detectCollisions { get; set; } = true; }

    /// <summary>No physics scene: rays and spheres find nothing.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max, int mask) { hit = default; return false; }
        public static bool Linecast(Vector3 a, Vector3 b, int mask) => false;
        public static Collider[] OverlapSphere(Vector3 at, float r, int mask, QueryTriggerInteraction q) => new Collider[0];
        public static void SyncTransforms() { }
    }

    public static class SystemInfo
    {
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => false;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static bool fog { get; set; }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank image (there is nothing rendered).</summary>
        public static void CaptureScreenshot(string path) => File.WriteAllBytes(path, new Texture2D(1, 1).EncodeToPNG());
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }
}
