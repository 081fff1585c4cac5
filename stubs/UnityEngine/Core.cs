// Stand-in: a plain stand-in of the Unity engine API (objects, components, transforms, colliders); no engine behind it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        [NonSerialized] internal string __name;
        [NonSerialized] internal int __id;
        [NonSerialized] internal bool __destroyed;
        [NonSerialized] internal HideFlags __hideFlags;
        internal static int __nextId;

        public Object() { __id = ++__nextId; Engine.objects.Add(this); }

        public string name
        {
            get => this is Component c && c.__go != null ? c.__go.__name : __name;
            set { if (this is Component c && c.__go != null) c.__go.__name = value; else __name = value; }
        }
        public HideFlags hideFlags { get => __hideFlags; set => __hideFlags = value; }
        public int GetInstanceID() => __id;
        public override int GetHashCode() => __id;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && __destroyed);
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";

        // Unity null: a destroyed object compares equal to null and is false as a bool.
        static bool Dead(Object o) => (object)o == null || o.__destroyed;
        public static bool operator ==(Object a, Object b) { bool an = Dead(a), bn = Dead(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t > 0f) Engine.delayedDestroy.Add((obj, Time.__time + t));
            else Engine.DestroyNow(obj, false);
        }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) Engine.DestroyNow(obj, true); }
        /// <summary>
        /// This does nothing in this stub. In Unity it keeps the target alive when a new scene is
        /// loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Engine.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Engine.Clone(original, parent, false, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => (T)Engine.Find(typeof(T), false).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Engine.Find(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.Find(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Engine.Find(type, includeInactive).ToArray();

        internal Object __CloneRaw() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal List<Component> __comps = new List<Component>();
        [NonSerialized] internal Transform __tr;
        [NonSerialized] internal bool __active = true, __building;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            __name = name;
            __building = true;
            __tr = (Transform)Engine.Attach(this, components != null && components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            __building = false;
            if (components != null) foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => __tr;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => __active;
        public bool activeInHierarchy => !__destroyed && __active && (__tr?.__parent == null || __tr.__parent.__go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (__active == value) return;
            __active = value;
            Engine.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform) || (componentType == typeof(RectTransform) && __tr is RectTransform)) return __tr;
            foreach (RequireComponent rq in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rq.m_Type0) == null) AddComponent(rq.m_Type0);
            var c = Engine.Attach(this, componentType);
            if (c is RectTransform rt) { Engine.ReplaceTransform(this, rt); return rt; }
            Engine.Sync(c);
            return c;
        }

        internal IEnumerable<Component> Live => __comps.Where(c => !c.__destroyed);
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();

        internal IEnumerable<GameObject> Descend(bool includeInactive)
        {
            if (__destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var ch in __tr.__children.ToArray()) foreach (var g in ch.__go.Descend(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> Ascend(bool includeInactive)
        {
            for (var t = __tr; t != null; t = t.__parent) if (!t.__go.__destroyed && (includeInactive || t.__go.activeInHierarchy)) yield return t.__go;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Descend(includeInactive).SelectMany(g => g.Live.OfType<T>()).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Descend(includeInactive).SelectMany(g => g.Live).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descend(includeInactive).SelectMany(g => g.Live.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Ascend(includeInactive).SelectMany(g => g.Live.OfType<T>()).FirstOrDefault();

        /// <summary>First active object with this name, or with this path ("a/b", "/root/b").</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            var parts = name.Trim('/').Split('/');
            foreach (var g in Engine.objects.OfType<GameObject>().Where(g => !g.__destroyed && g.activeInHierarchy && g.__name == parts[0]).ToArray())
            {
                if (name.StartsWith("/") && g.__tr.__parent != null) continue;
                var t = parts.Length == 1 ? g.__tr : g.__tr.Find(string.Join("/", parts.Skip(1)));
                if (t != null && t.__go.activeInHierarchy) return t.__go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject __go;
        public GameObject gameObject => __go;
        public Transform transform => __go?.__tr;
        public T GetComponent<T>() => __go.GetComponent<T>();
        public Component GetComponent(Type type) => __go.GetComponent(type);
        public T[] GetComponents<T>() => __go.GetComponents<T>();
        public T GetComponentInChildren<T>() => __go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => __go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => __go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => __go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => __go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => __go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => __go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool __enabled = true;
        public bool enabled { get => __enabled; set { if (__enabled == value) return; __enabled = value; Engine.Sync(this); } }
        public bool isActiveAndEnabled => __enabled && __go != null && __go.activeInHierarchy && !__destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool __awoken, __onEnabled, __started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            so.__name = "";
            Engine.Call(so, "Awake");
            Engine.Call(so, "OnEnable");
            return so;
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform __parent;
        [NonSerialized] internal List<Transform> __children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => __parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.__parent != null) t = t.__parent; return t; } }
        public int childCount => __children.Count;
        public Transform GetChild(int index) => __children[index];
        public IEnumerator GetEnumerator() => __children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == __parent) return;
            for (var t = p; t != null; t = t.__parent) if (t == this) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            __parent?.__children.Remove(this);
            __parent = p;
            p?.__children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Engine.SyncTree(__go);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        /// <summary>
        /// A root transform always gives 0 in this stub. Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => __parent == null ? 0 : __parent.__children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is in this stub. Unity would reorder it among the
            // scene's root objects.
            if (__parent == null) return;
            var l = __parent.__children; l.Remove(this); l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.__parent) if (t == parent) return true; return false; }
        /// <summary>Child by name or path ("a/b"), inactive children included.</summary>
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in (n ?? "").Split('/'))
                if (part.Length > 0 && (cur = cur.__children.FirstOrDefault(c => !c.__go.__destroyed && c.__go.__name == part)) == null) return null;
            return cur;
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformPoint(Vector3 p) { for (var t = this; t != null; t = t.__parent) p = t.localRotation * Vector3.Scale(t.localScale, p) + t.localPosition; return p; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var chain = new List<Transform>(); for (var t = this; t != null; t = t.__parent) chain.Insert(0, t);
            foreach (var t in chain) { p = Quaternion.Inverse(t.localRotation) * (p - t.localPosition); p = new Vector3(Div(p.x, t.localScale.x), Div(p.y, t.localScale.y), Div(p.z, t.localScale.z)); }
            return p;
        }
        public Vector3 position
        {
            get => __parent == null ? localPosition : __parent.TransformPoint(localPosition);
            set => localPosition = __parent == null ? value : __parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => __parent == null ? localRotation : __parent.rotation * localRotation;
            set => localRotation = __parent == null ? value : Quaternion.Inverse(__parent.rotation) * value;
        }
        public Vector3 lossyScale { get { var s = localScale; for (var t = __parent; t != null; t = t.__parent) s = Vector3.Scale(s, t.localScale); return s; } }
    }

    /// <summary>UI rect: anchoredPosition is the local position; rect is sizeDelta around the pivot (no layout pass).</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.objects.Where(o => !o.__destroyed && type.IsInstanceOfType(o)).ToArray();
        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        /// <summary>Built-in fonts exist (inert); nothing else does.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            if (!fonts.TryGetValue(path, out var f) || f == null) fonts[path] = f = Font.CreateDynamicFontFromOSFont(path, 16);
            return (T)(Object)f;
        }
    }

    /// <summary>
    /// In this stub every message goes to standard output, with a text prefix for warnings, errors
    /// and exceptions. Unity sends them to its console and log with a log type.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// The texture format and mipmap flag are ignored in this stub. In Unity they set how the
        /// texture is stored and whether it has mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public Color[] GetPixels() => (Color[])(pixels ??= new Color[width * height]).Clone();
        public void SetPixels(Color[] colors) { if (colors == null || colors.Length != width * height) throw new ArgumentException("Array size must be width*height"); pixels = (Color[])colors.Clone(); }
        /// <summary>
        /// This is empty in this stub. In Unity, Apply uploads the pixels set with SetPixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels, as in the engine.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, __name = "" };
    }

    /// <summary>2D colliders: an axis-aligned box (or circle) at the transform position, scaled by the transform.</summary>
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        internal Vector2 __center => (Vector2)transform.position + offset;
        internal virtual Vector2 __half => Vector2.zero;
        public Bounds bounds => new Bounds(__center, (Vector3)(__half * 2f));
        internal virtual float __DistanceTo(Vector2 p)
        {
            var d = p - __center; var h = __half;
            return new Vector2(Mathf.Max(Mathf.Abs(d.x) - h.x, 0f), Mathf.Max(Mathf.Abs(d.y) - h.y, 0f)).magnitude;
        }
        internal Vector2 __Scaled(Vector2 size) { var s = transform.lossyScale; return new Vector2(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y)) * 0.5f; }
    }
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Vector2 __half => __Scaled(size);
    }
    /// <summary>
    /// A capsule here is measured as the axis-aligned box of its size, with no rounded ends, unlike
    /// Unity's capsule shape.
    /// </summary>
    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        internal override Vector2 __half => __Scaled(size);
    }
    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal float __r { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)); } }
        internal override Vector2 __half => new Vector2(__r, __r);
        internal override float __DistanceTo(Vector2 p) => Mathf.Max(Vector2.Distance(p, __center) - __r, 0f);
    }

    /// <summary>
    /// This stub has only the one-type constructor and field. Unity's attribute also takes two or
    /// three required types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } }
}
