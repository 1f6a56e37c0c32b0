// Stand-in for the engine's (UnityEngine) scene objects: Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour and ScriptableObject, with a plain scene model that lets the plug-ins run.
// Not the engine: no rendering, no serialisation to disk; Instantiate copies a hierarchy in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Models objects, the scene hierarchy and the lifecycle in memory: scene GameObjects register
    /// with Engine, each keeps its components in a list with its Transform first, and activation,
    /// enabling and destruction report to Lifecycle.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    public enum Space { World, Self }

    public class Object
    {
        private static int s_nextId = 1;
        private readonly int m_instanceId = s_nextId++;
        internal bool m_destroyed;
        [SerializeField] private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, default, default);
        /// <summary>
        /// worldPositionStays is ignored here, while in Unity true keeps the copy's world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, while Unity refuses to destroy assets unless it
        /// is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_destroyed = true; }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            // The root of any object is marked here, while Unity applies this only to root objects
            // and warns otherwise.
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.SceneObjects().SelectMany(g => g.m_components).OfType<T>()
            .Where(c => !(c is Component comp) || comp.gameObject.activeInHierarchy).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not called here, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        [SerializeField] internal bool m_activeSelf = true;
        /// <summary>False for templates loaded from a bundle: they never wake, as in the engine.</summary>
        internal bool m_inScene = true;
        internal bool m_dontDestroyOnLoad;
        [SerializeField] private int m_layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            m_inScene = inScene;
            Transform t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            if (inScene) Engine.Register(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any layer is kept here, while Unity rejects layers outside 0 to 31.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        /// <summary>
        /// Any tag is kept here, while Unity throws when setting a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) Lifecycle.ActiveChanged(this, isActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            // RequireComponent is not honoured here, while Unity also adds the required
            // components.
            if (m_inScene && activeInHierarchy) Lifecycle.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.InChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.InChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.AllInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.AllInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.InParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => transform.InParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => transform.AllInParent<T>();

        /// <summary>
        /// Only an exact name matches here, while Unity also accepts a path with slashes.
        /// </summary>
        public static GameObject Find(string name) => Engine.SceneObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) Lifecycle.ActiveChanged(this, false);
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToList()) Lifecycle.Destroyed(c);
            foreach (Component c in m_components) c.m_destroyed = true;
            transform.SetParentRaw(null);
            m_destroyed = true;
            Engine.Unregister(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.InChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.InChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.AllInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.AllInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.InParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => transform.InParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => transform.AllInParent<T>();

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Destroying a Transform destroys its GameObject here, while Unity refuses to destroy
            // a Transform.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            Lifecycle.Destroyed(this);
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_gameObject != null && m_gameObject.m_inScene && m_gameObject.activeInHierarchy) Lifecycle.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float m_seconds; public WaitForSeconds(float seconds) { m_seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_waitUntil;
        internal Coroutine m_waitFor;
        internal bool m_done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);
        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
    }
}
