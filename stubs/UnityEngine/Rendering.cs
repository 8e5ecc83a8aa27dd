// Stand-in for the Unity engine's rendering types (Mesh, Material, Shader, textures, compute,
// Graphics, Camera, renderers, lights, GUI, asset bundles), written for this project from what
// src/ calls; not the engine's code. Nothing is drawn or run on a GPU: these calls do nothing and
// return empty.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        /// <summary>
        /// The getter returns the stored array itself, so writing into it changes the mesh. Unity
        /// returns a new copy on each read.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced. Unity sets only
        /// that submesh's triangles. GetTriangles likewise returns every triangle for any index.
        /// </summary>
        public void SetTriangles(int[] t, int sub) => triangles = t;
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public int[] GetTriangles(int sub) => triangles;
        public uint GetIndexCount(int sub) => (uint)triangles.Length;
        public uint GetIndexStart(int sub) => 0;
        public uint GetBaseVertex(int sub) => 0;
        /// <summary>
        /// Does nothing here, so normals stay as last assigned. Unity computes them from the
        /// triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void UploadMeshData(bool noLongerReadable) { }
        public void MarkDynamic() { }
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; }
    }

    public class Shader : Object
    {
        /// <summary>No shaders are compiled here; every lookup finds nothing.</summary>
        public static Shader Find(string name) => null;
        /// <summary>
        /// Always false here. Unity gives true for a shader the device can run.
        /// </summary>
        public bool isSupported => false;
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, RFloat = 14 }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, false) { }
        public Texture2D(int w, int h, TextureFormat format, bool mips)
        {
            width = Math.Max(1, w); height = Math.Max(1, h);
            pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture { get { var t = new Texture2D(1, 1); t.pixels[0] = Color.white; return t; } }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge, whatever wrapMode is. Unity
        /// repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] c) => Array.Copy(c, pixels, Math.Min(c.Length, pixels.Length));
        public void SetPixels(int x, int y, int w, int h, Color[] c)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) pixels[(y + j) * width + x + i] = c[j * w + i];
        }
        /// <summary>
        /// Copies nothing, so the pixels stay as they were. Unity reads them from the active render
        /// target.
        /// </summary>
        public void ReadPixels(Rect r, int x, int y) { }
        public void Apply() { }
        public void Apply(bool mips, bool noLonger) { }
        /// <summary>
        /// Always false, and the pixels are left unchanged. Unity decodes PNG or JPG data into the
        /// texture and returns true.
        /// </summary>
        public bool LoadImage(byte[] data) => false;

        /// <summary>A valid PNG of the texture's size whose pixels are all black (nothing is rendered here).</summary>
        public byte[] EncodeToPNG() => BlankPng.Make(width, height);
        /// <summary>
        /// Gives PNG bytes, while Unity encodes a JPG at the given quality.
        /// </summary>
        public byte[] EncodeToJPG(int quality) => EncodeToPNG();
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
        public RenderTexture(int w, int h, int depth, RenderTextureFormat f) : this(w, h, depth) { }
        public bool enableRandomWrite { get; set; }
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary drops nothing. Unity hands out
        /// textures from a pool and reuses released ones.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h) => new RenderTexture(w, h, 0);
        public static RenderTexture GetTemporary(int w, int h, int depth) => new RenderTexture(w, h, depth);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f) => new RenderTexture(w, h, depth);
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Material(Shader s) { shader = s; }
        /// <summary>
        /// Copies only shader, color and render queue, so textures set on the source are lost.
        /// Unity copies every property.
        /// </summary>
        public Material(Material m) { shader = m.shader; color = m.color; renderQueue = m.renderQueue; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; }
        public bool enableInstancing { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True only for names set through SetTexture or mainTexture. Unity answers from the
        /// shader's properties.
        /// </summary>
        public bool HasProperty(string name) => textures.ContainsKey(name);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture t) => textures[name] = t;
        public void SetFloat(string name, float v) { }
        public void SetInt(string name, int v) { }
        public void SetColor(string name, Color v) { }
        public void SetVector(string name, Vector4 v) { }
        public void SetMatrix(string name, Matrix4x4 v) { }
        public void SetBuffer(string name, ComputeBuffer b) { }
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public class MaterialPropertyBlock
    {
        public void SetFloat(string name, float v) { }
        public void SetColor(string name, Color v) { }
        public void SetVector(string name, Vector4 v) { }
        public void SetTexture(string name, Texture t) { }
        public void SetBuffer(string name, ComputeBuffer b) { }
        public void SetFloatArray(string name, float[] v) { }
        public void SetVectorArray(string name, Vector4[] v) { }
        public void Clear() { }
    }

    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, IndirectArguments = 256 }

    /// <summary>No GPU: the buffer keeps its size, SetData and GetData move nothing.</summary>
    public sealed class ComputeBuffer : IDisposable
    {
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride) { }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => true;
        public void SetData(Array data) { }
        public void SetData(Array data, int managedStart, int bufferStart, int count) { }
        public void GetData(Array data) { }
        public void Release() { }
        public void Dispose() { }
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int offset) { }
    }

    /// <summary>No GPU: kernels are never dispatched (SystemInfo.supportsComputeShaders is false).</summary>
    public sealed class ComputeShader : Object
    {
        public int FindKernel(string name) => 0;
        public bool HasKernel(string name) => false;
        public void SetBuffer(int kernel, string name, ComputeBuffer b) { }
        public void SetTexture(int kernel, string name, Texture t) { }
        public void SetFloat(string name, float v) { }
        public void SetInt(string name, int v) { }
        public void SetBool(string name, bool v) { }
        public void SetVector(string name, Vector4 v) { }
        public void SetVectorArray(string name, Vector4[] v) { }
        public void SetMatrix(string name, Matrix4x4 v) { }
        public void Dispatch(int kernel, int x, int y, int z) { }
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh m, Matrix4x4 at, Material mat, int layer) { }
        public static void DrawMesh(Mesh m, Matrix4x4 at, Material mat, int layer, Camera cam, int sub, MaterialPropertyBlock p, ShadowCastingMode s, bool receive) { }
        public static void DrawMeshInstanced(Mesh m, int sub, Material mat, Matrix4x4[] at, int count, MaterialPropertyBlock p, ShadowCastingMode s, bool receive, int layer) { }
        public static void DrawMeshInstancedIndirect(Mesh m, int sub, Material mat, Bounds b, ComputeBuffer args, int offset, MaterialPropertyBlock p, ShadowCastingMode s, bool receive, int layer, Camera cam) { }
        public static void DrawMeshInstancedIndirect(Mesh m, int sub, Material mat, Bounds b, ComputeBuffer args, int offset, MaterialPropertyBlock p, ShadowCastingMode s, bool receive, int layer) { }
        public static void Blit(Texture src, RenderTexture dst) { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Null until assigned. In Unity this is read-only and finds the enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public void Render() { }
        public void ResetProjectionMatrix() { }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                // Camera space looks down -z, as the engine's does.
                Matrix4x4 flip = Matrix4x4.identity; flip.m22 = -1;
                return flip * transform.worldToLocalMatrix;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f), n = nearClipPlane, fa = farClipPlane;
                Matrix4x4 m = new Matrix4x4();
                m.m00 = f / aspect; m.m11 = f; m.m22 = -(fa + n) / (fa - n); m.m23 = -2f * fa * n / (fa - n); m.m32 = -1f;
                return m;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector4 c = projectionMatrix * worldToCameraMatrix.MultiplyPoint3x4(p).WithW(1f);
            float w = c.w;
            if (Mathf.Abs(w) < 1e-9f) w = 1e-9f;
            return new Vector3((c.x / w * 0.5f + 0.5f) * pixelWidth, (c.y / w * 0.5f + 0.5f) * pixelHeight, w);
        }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 s = WorldToScreenPoint(p);
            return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Returns the shared material itself. Unity clones it on first read and gives the renderer
        /// its own instance.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        /// <summary>
        /// A fixed unit box around the position. Unity gives the world-space box of the rendered
        /// mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public void SetPropertyBlock(MaterialPropertyBlock p) { }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; } public Transform[] bones { get; set; } = new Transform[0];
        /// <summary>
        /// Copies the shared mesh as it stands, with no bones applied. Unity bakes the current
        /// skinned pose.
        /// </summary>
        public void BakeMesh(Mesh m) { if (sharedMesh != null) { m.vertices = sharedMesh.vertices; m.normals = sharedMesh.normals; m.uv = sharedMesh.uv; m.triangles = sharedMesh.triangles; m.bounds = sharedMesh.bounds; } }
    }
    /// <summary>
    /// The mesh getter returns the shared mesh itself. Unity makes a copy on first read.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Projector : Behaviour
    {
        public Material material { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 100f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 10f;
        public int ignoreLayers { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2 }

    public class AnimationState
    {
        public string name; public float speed = 1f; public float time; public WrapMode wrapMode;
        public bool enabled; public float weight;
        public AnimationClip clip;
        public float length => clip != null ? clip.length : 0f;
        public float normalizedTime { get => length > 0 ? time / length : 0f; set => time = value * length; }
    }

    public class AnimationClip : Object { public float length; public WrapMode wrapMode; }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }

    /// <summary>Holds clips by name; nothing is animated.</summary>
    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        public AnimationCullingType cullingType { get; set; }
        public System.Collections.IEnumerator GetEnumerator() => states.Values.GetEnumerator();
        public void AddClip(AnimationClip clip, string name) => states[name] = new AnimationState { name = name, clip = clip };
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public void Sample() { }
        public void CrossFade(string name, float fade) => Play(name);
        public WrapMode wrapMode { get; set; }
        public AnimationState this[string name] => states.TryGetValue(name, out AnimationState s) ? s : null;
        public bool Play(string name) { playing = name; return states.ContainsKey(name); }
        public bool Play() => true;
        public void Stop() { playing = null; }
        public bool isPlaying => playing != null;
        public bool IsPlaying(string name) => playing == name;
        string playing;
    }

    /// <summary>No bundles can be read here: loading always finds nothing.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool all) { }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; }
    }

    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only font size, style, alignment and word wrap. Unity copies every setting.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; }
        public int fontSize { get; set; } = 12;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI: nothing is drawn and no button is ever pressed.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool Button(Rect r, string text) => false;
        public static void Label(Rect r, string text) { }
        public static void Label(Rect r, string text, GUIStyle s) { }
        public static void DrawTexture(Rect r, Texture t) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Rendering
{
    /// <summary>No GPU: a readback request is never answered.</summary>
    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;
        public bool done => true;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => new Unity.Collections.NativeArray<T>(0);
    }

    public static class AsyncGPUReadback
    {
        public static void Request(ComputeBuffer b, Action<AsyncGPUReadbackRequest> done) { }
        public static void Request(ComputeBuffer b, int size, int offset, Action<AsyncGPUReadbackRequest> done) { }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        public NativeArray(int n) { items = new T[n]; }
        public int Length => items?.Length ?? 0;
        public T[] ToArray() => (T[])(items ?? new T[0]).Clone();
        public void CopyTo(T[] to) => Array.Copy(items ?? new T[0], to, Length);
    }
}
