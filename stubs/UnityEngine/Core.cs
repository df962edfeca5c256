// Stand-in for the Unity engine (not Unity's code): objects, game objects, components,
// transforms and coroutines, written from the calls the scripts make.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t = RuntimeInitializeLoadType.AfterSceneLoad) { loadType = t; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type[] types;
        public RequireComponent(params Type[] types) { this.types = types; }
    }

    public class Object
    {
        internal bool destroyed, destroyQueued;
        string _name;
        public virtual string name { get => _name; set => _name = value; }

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Gone(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Deferred to the end of the frame, as in Unity.</summary>
        public static void Destroy(Object o)
        {
            if (Gone(o) || o.destroyQueued) return;
            o.destroyQueued = true;
            Engine.Destroys.Add(o);
        }
        /// <summary>
        /// Does nothing in this stub; in Unity the object is kept when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored here, so results keep the order the components were added,
        /// while Unity sorts by instance ID when asked. Only components are searched, so a
        /// GameObject type finds nothing.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.Components.OfType<T>().Where(c => c && ((Component)(object)c).gameObject.activeInHierarchy).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object", params Type[] types)
        {
            this.name = name;
            Engine.Objects.Add(this);
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            Engine.Components.Add(transform);
            foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub; Unity also sends OnDisable or OnEnable to the
        /// object's scripts.
        /// </summary>
        public void SetActive(bool on) => active = on;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            foreach (RequireComponent req in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in req.types) if (GetComponent(r) == null) AddComponent(r);
            var c = (Component)Activator.CreateInstance(t, true);
            c.Attach(this);
            Engine.Components.Add(c);
            (c as Behaviour)?.Wake();
            return c;
        }
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        internal virtual void Attach(GameObject go) { gameObject = go; go.components.Add(this); }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => transform.Subtree().Where(t => t.gameObject.activeInHierarchy)
            .SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>()
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy && !destroyed;
        internal bool started;
        internal virtual void Wake() { started = true; }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal double resumeAt;
        internal int frame;
        internal bool done;
    }

    public class WaitForSecondsRealtime
    {
        public readonly float seconds;
        public WaitForSecondsRealtime(float s) { seconds = s; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void Wake()
        {
            // Awake and OnEnable run at once here, even on an inactive object; Unity waits until
            // the object becomes active.
            Engine.Send(this, "Awake");
            if (destroyed) return;
            Engine.Send(this, "OnEnable");
            Engine.PendingStarts.Add(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, frame = Engine.FrameCount };
            c.stack.Push(routine);
            Engine.Coroutines.Add(c);
            Engine.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _localPosition;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public virtual Vector3 localScale { get; set; } = Vector3.one;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var world = position;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            // Only the world position is kept, and a RectTransform keeps nothing, whereas Unity
            // also keeps world rotation and scale and handles RectTransforms too.
            if (worldPositionStays && !(this is RectTransform)) position = world;
        }
        public void SetAsFirstSibling() { if (_parent == null) return; _parent.children.Remove(this); _parent.children.Insert(0, this); }
        public void SetAsLastSibling() { if (_parent == null) return; _parent.children.Remove(this); _parent.children.Add(this); }
        public bool IsChildOf(Transform t) { for (var p = this; p != null; p = p._parent) if (p == t) return true; return false; }
        internal IEnumerable<Transform> Subtree()
        {
            yield return this;
            foreach (var c in children.ToList()) foreach (var d in c.Subtree()) yield return d;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent != null ? _parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            var s = localScale;
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }
        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);
        float _z;

        Canvas RootCanvas => _parent == null ? gameObject.GetComponent<Canvas>() : null;

        Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                if (RootCanvas != null)
                {
                    float k = RootCanvas.scaleFactor;
                    return new Rect(-Screen.width / k / 2, -Screen.height / k / 2, Screen.width / k, Screen.height / k);
                }
                var size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                var pr = ParentRect;
                var lo = pr.min + Vector2.Scale(pr.size, anchorMin);
                var hi = pr.min + Vector2.Scale(pr.size, anchorMax);
                var p = lo + Vector2.Scale(hi - lo, pivot) + anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set { var d = value - localPosition; anchoredPosition += new Vector2(d.x, d.y); _z = value.z; }
        }

        public override Vector3 localScale
        {
            get { var c = RootCanvas; return c != null ? Vector3.one * c.scaleFactor : base.localScale; }
            set => base.localScale = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        /// <summary>World-space box of the rect (screen pixels under an overlay canvas).</summary>
        internal Rect WorldRect()
        {
            var r = rect;
            var a = TransformPoint(r.min); var b = TransformPoint(r.max);
            var c = TransformPoint(new Vector2(r.xMin, r.yMax)); var d = TransformPoint(new Vector2(r.xMax, r.yMin));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera cam, out Vector2 local)
        {
            // The camera is ignored and the result is always true. Unity projects through the
            // camera for non-overlay canvases and can return false.
            local = rect.InverseTransformPoint(screen);
            return true;
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only two layer names are known here; Unity resolves every layer defined in the project.
        /// </summary>
        public static int NameToLayer(string name) => name == "UI" ? 5 : name == "Default" ? 0 : -1;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// This stub has no time scale, so the unscaled values always equal the scaled ones.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
    }

    public static class Debug
    {
        public static void Log(object m) => Engine.Print(m?.ToString());
        public static void LogWarning(object m) => Engine.Print("Warning: " + m);
        public static void LogException(Exception e) => Engine.Print("Exception: " + e);
    }
}
