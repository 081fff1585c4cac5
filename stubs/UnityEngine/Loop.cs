// Stand-in: a plain stand-in of the Unity engine API (time, frame loop, messages, coroutines, object bookkeeping).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double __time, __unscaled, __real;
        public static float time => (float)__time;
        public static float unscaledTime => (float)__unscaled;
        /// <summary>
        /// This advances only by each step's dt here, whereas in Unity it follows wall-clock time.
        /// </summary>
        public static float realtimeSinceStartup => (float)__real;
        /// <summary>The step's dt times timeScale (the step's dt while timeScale is 1).</summary>
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The frame loop that the host and tests call.</summary>
    public static class EngineLoop
    {
        public static void Run(int frames, float deltaTime = 1f / 60f) { for (int i = 0; i < frames; i++) Step(deltaTime); }
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = deltaTime;
            // Unity caps deltaTime at Time.maximumDeltaTime, but here a step's dt passes
            // unclamped, so a large dt moves time and WaitForSeconds forward by its full length.
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.__time += Time.deltaTime;
            Time.__unscaled += deltaTime;
            Time.__real += deltaTime;
            Time.frameCount++;
            foreach (var d in Engine.delayedDestroy.ToArray())
                if (Time.__time + 1e-5 >= d.at) { Engine.delayedDestroy.Remove(d); Object.Destroy(d.obj); }
            foreach (var b in Engine.behaviours.ToArray())
                if (!b.__started && b.__onEnabled && !b.__destroyed) { b.__started = true; Engine.Call(b, "Start"); }
            // No FixedUpdate is sent and no physics runs, unlike Unity, which calls FixedUpdate on
            // a fixed timestep before Update.
            foreach (var b in Engine.behaviours.ToArray()) if (b.__started && b.__onEnabled && !b.__destroyed) Engine.Call(b, "Update");
            foreach (var b in Engine.behaviours.ToArray()) if (b.__started && b.__onEnabled && !b.__destroyed) Engine.Call(b, "LateUpdate");
            // Unity resumes coroutines waiting on null or WaitForSeconds after Update and before
            // LateUpdate, while this stub resumes them only after LateUpdate.
            Engine.StepCoroutines(false);
            Engine.StepCoroutines(true);
            Engine.EndOfFrame();
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour __owner;
        internal readonly Stack<IEnumerator> __stack = new Stack<IEnumerator>();
        internal object __wait;
        internal int __frame;
        internal double __until;
        internal bool __done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float waitTime; public WaitForSecondsRealtime(float time) { waitTime = time; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    internal static class Engine
    {
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, double at)> delayedDestroy = new List<(Object, double)>();
        internal static readonly List<Object> pendingRemoval = new List<Object>();

        // Message methods (Awake, Update, ...) are found by name on the class or a base class, private ones included.
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo FindMethod(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
            return methodCache[(type, name)] = m;
        }

        /// <summary>Runs a message; like the engine, an exception is logged and the loop goes on. An IEnumerator Start runs as a coroutine.</summary>
        internal static void Call(Object target, string name)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return;
            object r;
            try { r = m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return; }
            if (r is IEnumerator e2 && target is MonoBehaviour mb) StartCoroutine(mb, e2);
        }

        internal static Component Attach(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("Cannot add a component of type " + type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.__go = go;
            go.__comps.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            return c;
        }

        internal static void ReplaceTransform(GameObject go, RectTransform rt)
        {
            var old = go.__tr;
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            rt.__parent = old.__parent; rt.__children = old.__children;
            foreach (var ch in rt.__children) ch.__parent = rt;
            if (old.__parent != null) old.__parent.__children[old.__parent.__children.IndexOf(old)] = rt;
            go.__comps.Remove(rt); go.__comps[go.__comps.IndexOf(old)] = rt;
            go.__tr = rt;
            old.__destroyed = true; objects.Remove(old);
        }

        // Awake once the component is on an active object; OnEnable/OnDisable as active-and-enabled changes.
        internal static void Sync(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.__destroyed || mb.__go == null || mb.__go.__building) return;
            bool act = mb.__go.activeInHierarchy;
            if (act && !mb.__awoken) { mb.__awoken = true; Call(mb, "Awake"); if (mb.__destroyed) return; act = mb.__go.activeInHierarchy; }
            bool want = act && mb.__enabled;
            if (want && !mb.__onEnabled) { mb.__onEnabled = true; Call(mb, "OnEnable"); }
            else if (!want && mb.__onEnabled) { mb.__onEnabled = false; Call(mb, "OnDisable"); }
            if (!act) StopCoroutines(mb);
        }
        internal static void SyncTree(GameObject go)
        {
            if (go == null || go.__destroyed || go.__building) return;
            foreach (var c in go.__comps.ToArray()) Sync(c);
            foreach (var ch in go.__tr.__children.ToArray()) SyncTree(ch.__go);
        }

        // Like the engine, FindObjectsOfType leaves out objects flagged DontSave (e.g. HideAndDontSave hosts).
        static bool DontSave(Object o) => (o.__hideFlags & HideFlags.DontSave) == HideFlags.DontSave || (o is Component c && c.__go != null && (c.__go.__hideFlags & HideFlags.DontSave) == HideFlags.DontSave);
        internal static IEnumerable<Object> Find(Type type, bool includeInactive) => objects.ToArray().Where(o =>
            !o.__destroyed && type.IsInstanceOfType(o) && !DontSave(o) &&
            (includeInactive || (o is GameObject g ? g.activeInHierarchy : !(o is Component c) || (c.__go != null && c.__go.activeInHierarchy))));

        // Destroy: Unity-null, OnDisable and OnDestroy at once; taken out of the hierarchy at the end of the frame (DestroyImmediate: at once).
        internal static void DestroyNow(Object obj, bool immediate)
        {
            int mark = pendingRemoval.Count;
            if (obj is GameObject go)
            {
                foreach (var ch in go.__tr.__children.ToArray()) DestroyNow(ch.__go, false);
                foreach (var c in go.__comps.ToArray()) if (!(c is Transform)) DestroyNow(c, false);
                go.__destroyed = go.__tr.__destroyed = true;
            }
            else if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            else if (obj is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                // Unity calls OnDisable and OnDestroy, and makes the object compare equal to null,
                // only when it is really destroyed after the current frame's updates. This stub
                // does all of these inside the Destroy call itself, so code after Destroy in the
                // same frame already sees the object as gone.
                if (mb.__onEnabled) { mb.__onEnabled = false; Call(mb, "OnDisable"); }
                mb.__destroyed = true;
                if (mb.__awoken) Call(mb, "OnDestroy");
            }
            else if (obj is ScriptableObject) { Call(obj, "OnDisable"); Call(obj, "OnDestroy"); }
            obj.__destroyed = true;
            pendingRemoval.Add(obj);
            if (immediate) { var mine = pendingRemoval.Skip(mark).ToArray(); pendingRemoval.RemoveRange(mark, mine.Length); Remove(mine); }
        }

        internal static void EndOfFrame()
        {
            var list = pendingRemoval.ToArray(); pendingRemoval.Clear();
            Remove(list);
        }

        static void Remove(Object[] list)
        {
            foreach (var o in list)
            {
                objects.Remove(o);
                if (o is GameObject go) { go.__tr.__parent?.__children.Remove(go.__tr); objects.Remove(go.__tr); }
                else if (o is Component c) { c.__go?.__comps.Remove(c); if (c is MonoBehaviour mb) behaviours.Remove(mb); }
            }
        }

        // Instantiate copies the object, its children and components. Fields are copied as the engine's serialised
        // fields are: values and references as they are, lists and arrays as new copies, references into the copied
        // hierarchy pointed at the copy; events, delegates, readonly and [NonSerialized] fields keep the new object's own.
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var so = original.__CloneRaw();
                so.__id = ++Object.__nextId; so.__destroyed = false; so.__name = original.__name + "(Clone)";
                objects.Add(so);
                return so;
            }
            var srcGo = original as GameObject ?? ((Component)original).__go;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(srcGo, map);
            root.__name = srcGo.__name + "(Clone)";
            foreach (var pair in map) if (pair.Value is Component cc && !(cc is Transform)) CopyFields((Component)pair.Key, cc, map);
            if (parent != null) root.__tr.SetParent(parent, worldStays);
            if (pos.HasValue) root.__tr.position = pos.Value;
            if (rot.HasValue) root.__tr.rotation = rot.Value;
            foreach (var g in map.Values.OfType<GameObject>()) g.__building = false;
            SyncTree(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.__name, src.__tr is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.__building = true;
            go.__active = src.__active; go.layer = src.layer; go.__hideFlags = src.__hideFlags;
            map[src] = go; map[src.__tr] = go.__tr;
            CopyFields(src.__tr, go.__tr, null);
            foreach (var c in src.__comps)
            {
                if (c.__destroyed || c is Transform) continue;
                var nc = Attach(go, c.GetType());
                if (c is Behaviour b) ((Behaviour)nc).__enabled = b.__enabled;
                map[c] = nc;
            }
            foreach (var ch in src.__tr.__children)
            {
                if (ch.__go.__destroyed) continue;
                var cg = CloneTree(ch.__go, map);
                cg.__tr.__parent = go.__tr; go.__tr.__children.Add(cg.__tr);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            // Unity copies only public fields and those marked SerializeField, and of those only
            // types it can serialise. This stub also copies private fields without SerializeField,
            // and fields of types Unity does not serialise, such as dictionaries.
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) list.Add(f);
            return fieldCache[type] = list.ToArray();
        }
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Remap(f.GetValue(src), map));
        }
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v == null || map == null) return v;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : v;
            if (v is Array a) { var c = (Array)a.Clone(); if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i); return c; }
            var t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) l.Add(Remap(x, map));
                return l;
            }
            // A plain [Serializable] class instance is shared with the original here, whereas
            // Unity's Instantiate gives the copy its own deep copy of it.
            return v;
        }

        // Coroutines: run to the first yield at once, then resume from the frame loop.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine { __owner = owner };
            co.__stack.Push(routine);
            if (owner.__go == null || !owner.__go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                co.__done = true;
                return co;
            }
            coroutines.Add(co);
            Advance(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.ToArray()) if (c.__owner == owner) Finish(c);
        }
        static void Finish(Coroutine co) { co.__done = true; coroutines.Remove(co); }

        static void Advance(Coroutine co)
        {
            while (!co.__done)
            {
                var top = co.__stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.__done) return;
                if (!more)
                {
                    co.__stack.Pop();
                    if (co.__stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.__stack.Push(nested); continue; }
                co.__wait = y; co.__frame = Time.frameCount;
                if (y is WaitForSeconds w) co.__until = Time.__time + w.m_Seconds;
                else if (y is WaitForSecondsRealtime wr) co.__until = Time.__real + wr.waitTime;
                return;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.__wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.__time + 1e-5 >= co.__until;
                case WaitForSecondsRealtime _: return !endOfFrame && Time.__real + 1e-5 >= co.__until;
                case Coroutine other: return other.__done;
                default: return !endOfFrame && Time.frameCount > co.__frame;
            }
        }

        internal static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.__done) continue;
                if (co.__owner.__destroyed) { Finish(co); continue; }
                if (Ready(co, endOfFrame)) Advance(co);
            }
        }
    }
}
