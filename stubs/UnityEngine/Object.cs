// Stand-in for UnityEngine (the engine): the object model. Objects keep a registry of the live ones,
// destroyed objects compare equal to null, GameObjects hold components and a transform, and
// PlayerLoop is the frame driver that advances Time and calls every live component's Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_nextId = 1;
        internal static readonly List<Object> s_live = new List<Object>();
        private readonly int _id = s_nextId++;
        internal bool m_destroyed;

        public string name { get; set; } = "";

        protected Object() { s_live.Add(this); }

        public int GetInstanceID() => _id;

        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed, bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Does nothing in this stub, so PlayerLoop.Reset destroys such objects too, while in Unity
        /// they survive a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction happens at once here, so the object compares equal to null as soon as this
        /// returns, while Unity defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToList()) Destroy(child.gameObject);
                foreach (var c in go.m_components.ToList()) if (!(c is Transform)) Destroy(c);
                go.transform.SetParent(null);
                go.transform.Kill();
            }
            else if (obj is Component comp)
            {
                comp.gameObject.m_components.Remove(comp);
                // Only OnDestroy is sent here, while Unity first sends OnDisable to an enabled
                // behaviour.
                if (comp is MonoBehaviour mb) PlayerLoop.Call(mb, "OnDestroy");
            }
            obj.Kill();
        }

        internal void Kill() { m_destroyed = true; s_live.Remove(this); }

        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().ToArray();
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform among the components replaces the plain Transform, as in the engine.
            var transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_gameObject = this;
            t.name = name;
            m_components.Add(t);
            transform = t;
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, while Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Components a type requires come first, as the engine adds them with it.
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(need.m_Type0) == null) AddComponent(need.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            c.name = name;
            // Awake is the only start-up message sent here, while Unity also sends OnEnable after
            // Awake and Start before the component's first Update, and this stub never calls
            // either.
            m_components.Add(c);
            // Awake runs at once, before AddComponent returns.
            if (c is MonoBehaviour mb) PlayerLoop.Call(mb, "Awake");
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.m_children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// Changing this sends nothing here, while Unity sends OnEnable or OnDisable when it
        /// changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour { }

    public partial class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value); }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            _parent?.m_children.Remove(this);
            _parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
    }

    /// <summary>
    /// The frame driver: each Step advances the clock and calls Update on every live, enabled
    /// MonoBehaviour, in the order they were created.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (var mb in Object.s_live.OfType<MonoBehaviour>().ToList())
                if (!mb.m_destroyed && mb.isActiveAndEnabled) Call(mb, "Update");
        }

        /// <summary>Runs frames of deltaTime until seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }

        /// <summary>
        /// Destroys every live object, as loading a new world does. The clock runs on, as the
        /// engine's does across scene loads.
        /// </summary>
        public static void Reset()
        {
            foreach (var go in Object.s_live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Object.Destroy(go);
            foreach (var o in Object.s_live.ToList()) o.Kill();
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            var type = mb.GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            // The component's own exception is thrown on, with its stack, so a fault is not hidden.
            try { info?.Invoke(mb, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}
