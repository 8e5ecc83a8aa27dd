// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour, coroutines) and its frame loop, written for this project from what src/ calls;
// not the engine's code. Components and transforms are really held; EngineLoop.Step is the
// stand-in's own way for a host program to run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        internal bool destroyed;
        string ownName = "";
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : ownName;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else ownName = value; }
        }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destruction happens at once here, including OnDisable and OnDestroy on behaviours,
        /// unlike Unity, which defers destroying the object until the end of the current frame's
        /// update loop.
        /// </summary>
        public static void Destroy(Object o) { if (o != null) o.DestroyNow(); }
        /// <summary>
        /// The delay is ignored, so the object is destroyed immediately, unlike Unity, which waits
        /// the given number of seconds.
        /// </summary>
        public static void Destroy(Object o, float delay) { Destroy(o); }
        public static void DestroyImmediate(Object o) { Destroy(o); }
        public static void DestroyImmediate(Object o, bool allowAssets) { Destroy(o); }
        public static void DontDestroyOnLoad(Object o) { GameObject g = o as GameObject ?? (o as Component)?.gameObject; if (g != null) g.keep = true; }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// A component passed in is cloned alone here, not with its whole GameObject as Unity does,
        /// so the returned copy still points to the original GameObject.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T c = Instantiate(original);
            GameObject g = c as GameObject ?? (c as Component)?.gameObject;
            g?.transform.SetParent(parent, false);
            return c;
        }
        public static Object Instantiate(Object original) => original.Clone();
        public static T Instantiate<T>(T original, Vector3 at, Quaternion rotation) where T : Object
        {
            T c = Instantiate(original);
            Transform t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(at, rotation);
            return c;
        }
        internal virtual Object Clone() => (Object)MemberwiseClone();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T))) return GameObject.all.Where(g => g.activeInHierarchy).OfType<T>().ToArray();
            return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object x && this == x;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        bool active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("GameObject") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            all.Add(this);
            foreach (Type t in types) if (t != typeof(RectTransform)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // OnEnable and OnDisable go only to this object's own behaviours, unlike Unity, which
            // also sends them to behaviours on children whose active-in-hierarchy state changes.
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToList())
                if (b.enabled) b.Send(value ? "OnEnable" : "OnDisable");
        }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            Component c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour b)
            {
                EngineLoop.behaviours.Add(b);
                // Awake runs at once even on an inactive object, unlike Unity, which delays Awake
                // until the GameObject first becomes active.
                b.Send("Awake");
                if (activeInHierarchy && b.enabled) b.Send("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, List<T> list, bool inactive)
        {
            if (!inactive && !t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform c in t.children) Collect(c, list, inactive);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            g.AddComponent<MeshRenderer>();
            // A plain Collider is added with an empty Mesh, unlike Unity, which adds a
            // shape-specific collider such as BoxCollider or SphereCollider and a built-in mesh
            // for each primitive.
            g.AddComponent<Collider>();
            return g;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Transform c in transform.children.ToList()) c.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null);
            all.Remove(this);
        }

        internal override Object Clone()
        {
            GameObject g = new GameObject(name);
            g.layer = layer;
            g.transform.localPosition = transform.localPosition;
            g.transform.localRotation = transform.localRotation;
            g.transform.localScale = transform.localScale;
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                Component copy = (Component)c.Clone();
                // Copied behaviours are attached without Awake or OnEnable and are not added to
                // EngineLoop.behaviours, so they never receive frame messages, unlike Unity, which
                // runs these on instantiated scripts.
                g.Attach(copy);
            }
            foreach (Transform ch in transform.children.ToList())
                ((GameObject)ch.gameObject.Clone()).transform.SetParent(g.transform, false);
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { gameObject?.DestroyNow(); return; }
            if (this is MonoBehaviour b)
            {
                if (b.enabled && gameObject.activeInHierarchy) b.Send("OnDisable");
                b.Send("OnDestroy");
                EngineLoop.behaviours.Remove(b);
            }
            destroyed = true;
            gameObject?.components.Remove(this);
        }
        internal override Object Clone()
        {
            if (this is Transform) return transform.gameObject.Clone();
            Component c = (Component)MemberwiseClone();
            return c;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour b && gameObject != null && gameObject.activeInHierarchy) b.Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal double resumeAt;
        internal bool done;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { public readonly float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { public readonly float seconds; public WaitForSecondsRealtime(float s) { seconds = s; } }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        readonly List<KeyValuePair<double, string>> invokes = new List<KeyValuePair<double, string>>();

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine();
            c.stack.Push(routine);
            routines.Add(c);
            EngineLoop.Advance(c, this);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) { c.done = true; routines.Remove(c); } }
        public void StopAllCoroutines() { foreach (Coroutine c in routines) c.done = true; routines.Clear(); }
        public void Invoke(string method, float delay) => invokes.Add(new KeyValuePair<double, string>(Time.time + delay, method));
        public void CancelInvoke() => invokes.Clear();

        internal void RunInvokes()
        {
            foreach (var i in invokes.ToList())
                if (Time.time >= i.Key) { invokes.Remove(i); Send(i.Value); }
        }

        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal void Send(string message)
        {
            Type type = GetType();
            if (!cache.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }
    }

    /// <summary>The stand-in's frame loop: the host program calls Step once a frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        public static float FixedStep = 0.02f;
        static double fixedClock;

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Run(b => { if (!b.started) { b.started = true; b.Send("Start"); } });
            while (fixedClock + FixedStep <= Time.time)
            {
                fixedClock += FixedStep;
                Run(b => b.Send("FixedUpdate"));
                Resume(typeof(WaitForFixedUpdate));
            }
            Run(b => b.Send("Update"));
            Run(b => b.RunInvokes());
            Resume(null);
            Run(b => b.Send("LateUpdate"));
            Run(b => b.Send("OnGUI"));
            Resume(typeof(WaitForEndOfFrame));
        }

        /// <summary>Destroys every object not marked DontDestroyOnLoad (a scene change).</summary>
        public static void ClearScene()
        {
            foreach (GameObject g in GameObject.all.ToList())
                if (!g.keep && g.transform.parent == null && !g.transform.KeptBelow()) Object.Destroy(g);
        }

        static void Run(Action<MonoBehaviour> a)
        {
            foreach (MonoBehaviour b in behaviours.ToList())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) a(b);
        }

        static void Resume(Type kind)
        {
            foreach (MonoBehaviour b in behaviours.ToList())
            {
                if (b.destroyed || !b.gameObject.activeInHierarchy) continue;
                foreach (Coroutine c in b.routines.ToList())
                {
                    if (c.done) continue;
                    object w = c.waiting;
                    bool ready = kind == null
                        ? w == null || (w is WaitForSeconds || w is WaitForSecondsRealtime) && Time.clock >= c.resumeAt
                        : w != null && w.GetType() == kind;
                    if (w is Coroutine inner) ready = kind == null && inner.done;
                    if (ready) Advance(c, b);
                }
            }
        }

        internal static void Advance(Coroutine c, MonoBehaviour owner)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); c.stack.Clear(); break; }
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waiting = y;
                if (y is WaitForSeconds ws) c.resumeAt = Time.clock + ws.seconds;
                if (y is WaitForSecondsRealtime wr) c.resumeAt = Time.clock + wr.seconds;
                return;
            }
            c.done = true;
            owner.routines.Remove(c);
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// The order value is stored but never read, since EngineLoop runs behaviours in the order they
    /// were added, unlike Unity, which sorts script execution by this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
