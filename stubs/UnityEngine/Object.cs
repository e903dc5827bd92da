// Stand-in for Unity's core object model: Object (Unity null, Destroy, Instantiate, Find), GameObject, components, Transform hierarchy, Time, Debug, Application, Resources, JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        internal static readonly List<Object> all = new List<Object>();
        static readonly List<Object> pending = new List<Object>();
        static bool anyDestroyed;
        readonly int id = ++lastId;
        string objectName = "";
        internal bool destroyed, dying, queued;

        public Object() { lock (all) all.Add(this); }

        public string name
        {
            get => this is Component c && c.owner is object ? c.owner.objectName : objectName;
            set { if (this is Component c && c.owner is object) c.owner.objectName = value; else objectName = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object exists) => !Dead(exists);
        public static bool operator ==(Object x, Object y) => Dead(x) || Dead(y) ? Dead(x) && Dead(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj)
        {
            if (Dead(obj) || obj.queued) return;
            obj.queued = true;
            pending.Add(obj);
        }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.owner;
            if (Dead(go)) return;
            if (go.transform.parent is object) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.sceneRef = SceneManager.dontDestroy;
            go.Sync();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in all.ToArray())
            {
                if (o.destroyed || !(o is T t)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.owner;
                if (go is object && (!go.scene.IsValid() || !includeInactive && !go.activeInHierarchy)) continue;
                found.Add(t);
            }
            return found.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object { T[] found = FindObjectsOfType<T>(); return found.Length > 0 ? found[0] : null; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace);

        internal void MarkDestroyed()
        {
            destroyed = true;
            anyDestroyed = true;
            if (this is MonoBehaviour mb) EngineLoop.StopCoroutines(mb);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed || obj.dying) return;
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead."); return; }
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else
            {
                obj.dying = true;
                EngineLoop.Send(obj, "OnDisable");
                EngineLoop.Send(obj, "OnDestroy");
                obj.MarkDestroyed();
            }
        }

        internal static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                Object[] batch = pending.ToArray();
                pending.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void Compact()
        {
            if (!anyDestroyed) return;
            anyDestroyed = false;
            lock (all) all.RemoveAll(o => o.destroyed);
        }

        static Object Clone(Object original, Transform parent, bool worldSpace)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.owner;
            if (source is null)
            {
                var copy = (Object)Create(original.GetType());
                CopyFields(original, copy, null, 0);
                copy.name = original.name + "(Clone)";
                EngineLoop.Send(copy, "Awake");
                EngineLoop.Send(copy, "OnEnable");
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map, 0);
            Transform t = root.transformRef, s = source.transformRef;
            if (parent is object && !parent.destroyed)
            {
                t.parentRef = parent;
                parent.children.Add(t);
                if (worldSpace)
                {
                    t.rotation = s.rotation;
                    t.localScale = Transform.Divide(s.lossyScale, parent.lossyScale);
                    t.position = s.position;
                }
            }
            else
            {
                root.sceneRef = SceneManager.active;
                t.localRotation = s.rotation;
                t.localPosition = s.position;
            }
            root.Sync();
            return map[original];
        }

        static GameObject CloneTree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.name, default(Scene)) { layer = s.layer };
            g.active = s.active;
            map[s] = g;
            if (s.transformRef.GetType() != typeof(Transform)) g.ReplaceTransform((Transform)Create(s.transformRef.GetType()));
            g.transformRef.CopyPose(s.transformRef);
            map[s.transformRef] = g.transformRef;
            foreach (Component c in s.components)
            {
                if (c is Transform) continue;
                var n = (Component)Create(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).enabledFlag = b.enabledFlag;
                g.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in s.transformRef.children)
            {
                Transform ct = CloneTree(child.owner, map).transformRef;
                ct.parentRef = g.transformRef;
                g.transformRef.children.Add(ct);
            }
            return g;
        }

        static object Create(Type type) =>
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : FormatterServices.GetUninitializedObject(type);

        static bool Core(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);

        // Unity's serialization rules: engine (stand-in) types keep all their state; other types only public or [SerializeField] fields. Delegates and non-serializable objects keep the clone's own initial value.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = from.GetType(); t != null && !Core(t); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (MapValue(f.GetValue(from), map, depth, out object value)) f.SetValue(to, value);
                }
            }
        }

        static bool MapValue(object value, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            if (value is null || value is string) return true;
            if (value is Object o) { if (map != null && map.TryGetValue(o, out Object c)) result = c; return true; }
            if (value is Delegate) return false;
            Type type = value.GetType();
            if (type.IsValueType) return true;
            if (depth > 8) return false;
            if (value is Array a && a.Rank == 1)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) if (MapValue(a.GetValue(i), map, depth + 1, out object e)) copy.SetValue(e, i);
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)value) if (MapValue(e, map, depth + 1, out object m)) copy.Add(m);
                result = copy;
                return true;
            }
            if (!type.IsSerializable || type.Namespace != null && type.Namespace.StartsWith("System")) return false;
            object nested = Create(type);
            CopyFields(value, nested, map, depth + 1);
            result = nested;
            return true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        internal Scene sceneRef;
        internal bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, SceneManager.active) { }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }
        internal GameObject(string name, Scene scene)
        {
            this.name = name;
            sceneRef = scene;
            transformRef = new Transform();
            Attach(transformRef);
        }

        public Transform transform => transformRef;
        /// <summary>
        /// The layer is stored without a range check, so any integer is accepted; Unity's
        /// GameObject.layer only takes values 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy { get { for (Transform t = transformRef; t is object; t = t.parentRef) if (!t.owner.active) return false; return true; } }
        public Scene scene => transformRef.Root().owner.sceneRef;

        internal bool IsLive
        {
            get
            {
                if (destroyed) return false;
                Transform t = transformRef;
                for (; ; t = t.parentRef)
                {
                    if (!t.owner.active || t.owner.dying) return false;
                    if (t.parentRef is null) break;
                }
                return t.owner.sceneRef.IsValid();
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Sync();
        }

        internal void Sync()
        {
            foreach (Component c in components.ToArray()) c.Refresh();
            foreach (Transform child in transformRef.children.ToArray()) child.owner.Sync();
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) { Debug.LogError("AddComponent on a destroyed GameObject."); return null; }
            if (componentType.IsInstanceOfType(transformRef)) return transformRef;
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType)) { Debug.LogError("Can't add component of type " + componentType + "."); return null; }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) is null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            if (c is Transform t) { ReplaceTransform(t); return t; }
            Attach(c);
            c.Refresh();
            return c;
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = transformRef;
            t.owner = this;
            t.parentRef = old.parentRef;
            if (old.parentRef is object) old.parentRef.children[old.parentRef.children.IndexOf(old)] = t;
            foreach (Transform child in old.children) child.parentRef = t;
            t.children.AddRange(old.children);
            old.children.Clear();
            components[components.IndexOf(old)] = t;
            transformRef = t;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.localPosition = old.localPosition;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }
        internal Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components) if (c is T t) found.Add(t);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Gather(this, includeInactive, found);
            return found.ToArray();
        }
        static void Gather<T>(GameObject g, bool includeInactive, List<T> found)
        {
            foreach (Component c in g.components) if (c is T t) found.Add(t);
            foreach (Transform child in g.transformRef.children)
                if (includeInactive || child.owner.active) Gather(child.owner, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transformRef; t is object; t = t.parentRef)
            {
                if (!includeInactive && !t.owner.activeInHierarchy) continue;
                T c = t.owner.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultMaterial;
            // Only a Cube gets a BoxCollider; every other primitive gets a plain Collider, whereas
            // Unity gives a Sphere a SphereCollider, a Capsule or Cylinder a CapsuleCollider, and
            // a Plane or Quad a MeshCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<Collider>();
            return go;
        }

        internal void DestroyHierarchy()
        {
            var tree = new List<GameObject>();
            Collect(tree);
            foreach (GameObject g in tree) g.dying = true;
            Sync();
            foreach (GameObject g in tree)
                foreach (Component c in g.components.ToArray())
                {
                    if (c.dying) continue;
                    c.dying = true;
                    if (c.awoken) EngineLoop.Send(c, "OnDestroy");
                }
            if (transformRef.parentRef is object) transformRef.parentRef.children.Remove(transformRef);
            transformRef.parentRef = null;
            tree.Clear();
            Collect(tree);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.components) c.MarkDestroyed();
                g.MarkDestroyed();
            }
        }

        void Collect(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in transformRef.children) child.owner.Collect(into);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, enabledNow, started;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transformRef;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);

        // Brings Awake/OnEnable/OnDisable in line with the object's state: live in a scene, active in hierarchy, enabled, not being destroyed.
        internal void Refresh()
        {
            if (destroyed || owner is null) return;
            bool live = !dying && owner.IsLive;
            if (live && !awoken)
            {
                awoken = true;
                EngineLoop.Send(this, "Awake");
                if (destroyed) return;
                live = !dying && owner.IsLive;
            }
            bool want = live && awoken && (!(this is Behaviour b) || b.enabledFlag);
            if (want && !enabledNow)
            {
                enabledNow = true;
                if (this is MonoBehaviour mb) EngineLoop.Register(mb);
                EngineLoop.Send(this, "OnEnable");
            }
            else if (!want && enabledNow)
            {
                enabledNow = false;
                if (this is MonoBehaviour mb) EngineLoop.Unregister(mb);
                EngineLoop.Send(this, "OnDisable");
            }
            if (!live && this is MonoBehaviour owned) EngineLoop.StopCoroutines(owned);
        }

        internal void DestroyComponent()
        {
            dying = true;
            Refresh();
            if (awoken) EngineLoop.Send(this, "OnDestroy");
            owner?.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; Refresh(); }
        }
        public bool isActiveAndEnabled => enabledNow;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        internal void CopyPose(Transform from)
        {
            localPos = from.localPos;
            localRot = from.localRot;
            localScl = from.localScl;
        }

        public Vector3 position
        {
            get => parentRef is null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef is null ? value : parentRef.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRef is null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = parentRef is null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        public Vector3 lossyScale => parentRef is null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentRef is null ? local : parentRef.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return parentRef is null ? p : parentRef.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = parentRef is null ? position : parentRef.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
        }
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        internal Transform Root() { Transform t = this; while (t.parentRef is object) t = t.parentRef; return t; }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is object && parent.destroyed) parent = null;
            if (ReferenceEquals(parent, parentRef)) return;
            for (Transform t = parent; t is object; t = t.parentRef)
                if (ReferenceEquals(t, this)) { Debug.LogError("Can't parent '" + name + "' under its own child."); return; }
            Vector3 worldPos = position, worldScale = lossyScale;
            Quaternion worldRot = rotation;
            Scene before = owner.scene;
            parentRef?.children.Remove(this);
            parentRef = parent;
            if (parent is null) owner.sceneRef = before;
            else parent.children.Add(this);
            if (worldPositionStays)
            {
                localRotation = parent is null ? worldRot : Quaternion.Inverse(parent.rotation) * worldRot;
                localScale = parent is null ? worldScale : Divide(worldScale, parent.lossyScale);
                position = worldPos;
            }
            owner.Sync();
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is object; t = t.parentRef) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        List<Transform> Siblings()
        {
            if (parentRef is object) return parentRef.children;
            var roots = new List<Transform>();
            Scene s = owner.scene;
            foreach (Object o in all) if (o is GameObject g && !g.destroyed && g.transformRef.parentRef is null && g.sceneRef.handle == s.handle) roots.Add(g.transformRef);
            return roots;
        }
        public int GetSiblingIndex() => Siblings().IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root Transform keeps its place in this stub. Unity's SetSiblingIndex also reorders
            // root objects within their scene, which Siblings and GetSiblingIndex here would then
            // reflect.
            if (parentRef is null) return;
            parentRef.children.Remove(this);
            parentRef.children.Insert(Math.Max(0, Math.Min(index, parentRef.children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Send(o, "Awake");
            EngineLoop.Send(o, "OnEnable");
            return o;
        }
    }
}
namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>
    /// Only the single-type constructor exists here. Unity's RequireComponent also has constructors
    /// taking two or three types, stored in m_Type1 and m_Type2, and AddComponent adds each of
    /// them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    // Simulated clock: EngineLoop.Step advances one frame of 1/60 s; wall time is never read.
    public static class Time
    {
        static double scaled, unscaled, fixedClock;
        static float frameDelta;
        static bool inFixed;

        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = EngineLoop.FrameTime;
        public static float time => (float)(inFixed ? fixedClock : scaled);
        public static float unscaledTime => (float)unscaled;
        public static float unscaledDeltaTime => frameCount > 0 ? EngineLoop.FrameTime : 0f;
        public static float realtimeSinceStartup => (float)unscaled;

        internal static void BeginFrame()
        {
            frameCount++;
            unscaled = frameCount / 60.0;
            frameDelta = EngineLoop.FrameTime * timeScale;
            scaled += frameDelta;
        }

        internal static bool NextFixedStep()
        {
            float step = fixedDeltaTime;
            inFixed = step > 0f && fixedClock + step <= scaled + step * 1e-3;
            if (inFixed) fixedClock += step;
            return inFixed;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        // Like Unity, Debug output goes only to Application.logMessageReceived; the host prints it.
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Application.Raise(message is Exception e ? e.GetType().Name + ": " + e.Message : text, (message as Exception)?.StackTrace ?? "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// This is a settable value that defaults to LAN reachability. In Unity,
        /// internetReachability is read-only and is reported by the device.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        /// <summary>
        /// This version string is settable and defaults to "1.0". In Unity, Application.version is
        /// read-only and comes from the player settings.
        /// </summary>
        public static string version { get; set; } = "1.0";
        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.all) if (!o.destroyed && o is T t) found.Add(t);
            return found.ToArray();
        }
    }

    // On System.Text.Json with Unity's rules: fields only (public or [SerializeField]), no properties, missing keys keep initialisers, null strings and lists written empty.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = Options(false), pretty = Options(true);

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj is null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, compact);

        static JsonSerializerOptions Options(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UnityFields);
            return new JsonSerializerOptions { WriteIndented = indented, TypeInfoResolver = resolver, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
        }

        static void UnityFields(JsonTypeInfo info)
        {
            // Only object-kind contracts are rewritten. Dictionaries and other non-object kinds
            // keep System.Text.Json's default handling, so a Dictionary field is written and read
            // here, whereas Unity's JsonUtility skips it.
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            if (info.CreateObject == null && !info.Type.IsAbstract && !info.Type.IsInterface) info.CreateObject = () => Activator.CreateInstance(info.Type, true);
            var chain = new List<Type>();
            for (Type t = info.Type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    // Fields that reference a UnityEngine.Object are left out entirely. Unity's
                    // JsonUtility writes such a reference as an object holding its instanceID.
                    if (typeof(Object).IsAssignableFrom(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    JsonPropertyInfo p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    FieldInfo field = f;
                    p.Get = o => field.GetValue(o) ?? Empty(field.FieldType);
                    p.Set = (o, v) => field.SetValue(o, v);
                    info.Properties.Add(p);
                }
        }

        static object Empty(Type type)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
            return null;
        }
    }
}
