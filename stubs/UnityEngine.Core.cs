// Stand-in for the engine's object model (UnityEngine): objects, game objects, components, transforms,
// the behaviour lifecycle and the frame loop, time, input and resources. Plain and single-threaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int nextInstanceId;
        private static readonly List<Object> live = new List<Object>();

        [NonSerialized] private readonly int instanceId;
        [NonSerialized] private string objectName = "";
        [NonSerialized] internal bool destroyed;

        public Object()
        {
            instanceId = ++nextInstanceId;
            live.Add(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public int GetInstanceID() => instanceId;

        internal static Object[] Live => live.ToArray();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj != null) Engine.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Component c && !(obj is Transform))
            {
                c.gameObject.RemoveComponent(c);
            }
            else if (!(obj is Transform))
            {
                obj.MarkDestroyed();
            }
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of a child object is marked here, so the whole hierarchy is kept. Unity, by
            // contrast, keeps only root objects this way and only warns when given a child.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Engine.Clone(original, null, true);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component).transform;
            t.position = position;
            t.rotation = rotation;
            t.gameObject.SetActive(Engine.WasActive(original));
            return clone;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.owner = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                Transform p = transform.parent;
                return active && (p == null || p.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) PropagateActivation(activeInHierarchy);
        }

        internal void PropagateActivation(bool nowActive)
        {
            foreach (Component c in components.ToArray())
            {
                if (!(c is Behaviour b) || b.destroyed) continue;
                if (nowActive)
                {
                    Activate(b);
                }
                else if (b.enabled)
                {
                    Engine.Send(b, "OnDisable");
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) child.gameObject.PropagateActivation(nowActive);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(UI.Graphic).IsAssignableFrom(type)) EnsureRectTransform();
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) Activate(b);
            return c;
        }

        /// <summary>Runs Awake once, then OnEnable while the behaviour is enabled and the object active.</summary>
        private void Activate(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Engine.Send(b, "Awake");
            }
            if (b.enabled && !b.destroyed && activeInHierarchy) Engine.Send(b, "OnEnable");
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.awoken)
            {
                if (b.enabled && activeInHierarchy) Engine.Send(b, "OnDisable");
                Engine.Send(b, "OnDestroy");
            }
            components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyHierarchy();
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b && b.awoken && !b.destroyed)
                {
                    if (wasActive && b.enabled) Engine.Send(b, "OnDisable");
                    Engine.Send(b, "OnDestroy");
                }
            }
            transform.parent?.children.Remove(transform);
            foreach (Component c in components) c.MarkDestroyed();
            MarkDestroyed();
        }

        /// <summary>Swaps the plain Transform for a RectTransform once, as UI objects carry.</summary>
        internal RectTransform EnsureRectTransform()
        {
            if (transform is RectTransform rect) return rect;
            Transform old = transform;
            RectTransform rt = new RectTransform
            {
                owner = this,
                localPosition = old.localPosition,
                localRotation = old.localRotation,
                localScale = old.localScale,
                parentTransform = old.parentTransform
            };
            rt.children.AddRange(old.children);
            foreach (Transform child in rt.children) child.parentTransform = rt;
            if (old.parentTransform != null)
            {
                List<Transform> siblings = old.parentTransform.children;
                siblings[siblings.IndexOf(old)] = rt;
            }
            components[0] = rt;
            old.MarkDestroyed();
            return rt;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        public override string name
        {
            get { return owner != null ? owner.name : base.name; }
            set { if (owner != null) owner.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentTransform == null ? q : parentTransform.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = (parentTransform == null ? p : parentTransform.InverseTransformPoint(p)) - localPosition;
            q = Quaternion.Inverse(localRotation) * q;
            return new Vector3(Divide(q.x, localScale.x), Divide(q.y, localScale.y), Divide(q.z, localScale.z));
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(scale.x, ps.x), Divide(scale.y, ps.y), Divide(scale.z, ps.z));
            }
            if (was != gameObject.activeInHierarchy) gameObject.PropagateActivation(!was);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == other) return true;
            }
            return false;
        }

        /// <summary>
        /// Only direct children are matched, by their whole name, unlike Unity's Transform.Find,
        /// which also takes a path such as "a/b" and searches down through it.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (owner == null || !awoken || !owner.activeInHierarchy) return;
                Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public const float FrameLength = 1f / 60f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance()
        {
            // Every frame lasts exactly FrameLength here. In Unity, deltaTime follows the real
            // time each frame took.
            unscaledDeltaTime = FrameLength;
            deltaTime = FrameLength * timeScale;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> current = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> up = new HashSet<KeyCode>();

        /// <summary>The host's one call: the key's state from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool isHeld)
        {
            if (isHeld) held.Add(key);
            else held.Remove(key);
        }

        internal static void NextFrame()
        {
            down = new HashSet<KeyCode>(held.Except(current));
            up = new HashSet<KeyCode>(current.Except(held));
            current = new HashSet<KeyCode>(held);
        }

        internal static void Reset()
        {
            held.Clear();
            current.Clear();
            down.Clear();
            up.Clear();
        }

        public static bool GetKey(KeyCode key) => current.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    /// <summary>Stand-in only: the frame loop and the object-copying that the engine does.</summary>
    public static class Engine
    {
        private static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame()
        {
            Time.Advance();
            Input.NextFrame();
            Behaviour[] behaviours = Object.Live.OfType<Behaviour>().ToArray();
            foreach (Behaviour b in behaviours)
            {
                if (b.started || !b.isActiveAndEnabled || b.destroyed) continue;
                b.started = true;
                Send(b, "Start");
            }
            foreach (Behaviour b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled && !b.destroyed) Send(b, "Update");
            }
            foreach (Behaviour b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled && !b.destroyed) Send(b, "LateUpdate");
            }
            foreach (KeyValuePair<Object, float> pending in pendingDestroys.ToArray())
            {
                if (pending.Value > Time.time) continue;
                pendingDestroys.Remove(pending);
                Object.DestroyImmediate(pending.Key);
            }
        }

        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / Time.FrameLength));
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>Destroys every object and clears time, input and the scene callbacks.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>())
            {
                if (go.transform.parent == null) go.DestroyHierarchy();
            }
            foreach (Object o in Object.Live) o.MarkDestroyed();
            pendingDestroys.Clear();
            SceneManager.ClearCallbacks();
            Time.Reset();
            Input.Reset();
        }

        internal static void ScheduleDestroy(Object obj, float due)
        {
            pendingDestroys.Add(new KeyValuePair<Object, float>(obj, due));
        }

        internal static void Send(Behaviour target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            // Only parameterless methods are found, and the method is only invoked. A Start or
            // other message written as an IEnumerator therefore creates its enumerator without
            // running its body, unlike Unity, which starts it as a coroutine.
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine($"[Exception] {type.Name}.{message}: {ex.InnerException}");
            }
        }

        internal static bool WasActive(Object original) => (original as GameObject ?? (original as Component).gameObject).activeSelf;

        /// <summary>Copies a game object's hierarchy: components, their fields (references into the copy are
        /// pointed at the copy) and serializable plain values, deep. The copy keeps the original's active state.</summary>
        internal static T Clone<T>(T original, Transform parent, bool leaveInactive = false) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only game objects and components can be copied here. Unity's Instantiate also copies
            // other objects, such as materials.
            if (source == null) throw new NotSupportedException("Only game objects and components are copied.");
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyObjects(source, map);
            foreach (KeyValuePair<object, object> pair in map.ToArray())
            {
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, typeof(Component), map);
            }
            root.transform.SetParent(parent, false);
            if (!leaveInactive) root.SetActive(source.activeSelf);
            return (T)map[original];
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(false);
            if (source.transform is RectTransform) copy.EnsureRectTransform();
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1)) map[c] = copy.AddComponent(c.GetType());
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyObjects(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Type stopAt, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != stopAt; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields are copied too, unless marked NonSerialized. Unity's
                    // Instantiate copies only public or SerializeField fields and leaves other
                    // private fields as the new component's initializers set them.
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value.GetType().IsValueType) return value;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object) return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (!type.IsSerializable) return value;
            object plain = RuntimeHelpers.GetUninitializedObject(type);
            map[value] = plain;
            CopyFields(value, plain, null, map);
            return plain;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
