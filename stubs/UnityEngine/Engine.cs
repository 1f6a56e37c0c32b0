// Stand-in for the engine's (UnityEngine) player loop: the scene's objects, the component messages
// (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy), coroutines,
// Invoke timers, deferred Destroy and the clock. The host steps it frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
            return s_methods[(type, name)] = m;
        }

        internal static object Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static void SendWith(Component c, string message, object arg)
        {
            MethodInfo m = null;
            for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == message && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.IsInstanceOfType(arg));
            if (m == null) return;
            try { m.Invoke(c, new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static bool IsEnabled(Component c) => !(c is Behaviour b) || b.enabled;

        /// <summary>Awake (once), then OnEnable when the component is enabled.</summary>
        internal static void Wake(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (!mb.m_awoken) { mb.m_awoken = true; Send(c, "Awake"); }
                if (!c.m_destroyed && mb.enabled && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
            }
            Engine.Track(c);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (!go.m_inScene) return;
            var objects = new List<GameObject>();
            Gather(go, objects);
            foreach (GameObject g in objects)
                foreach (Component c in g.m_components.ToList())
                {
                    if (c.m_destroyed) continue;
                    if (active) Wake(c);
                    else if (c is MonoBehaviour mb && mb.m_awoken && mb.enabled) Send(c, "OnDisable");
                }
            if (!active) Engine.ExitTriggers(objects);
        }

        private static void Gather(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform t in go.transform.Children)
                if (t.gameObject.activeSelf) Gather(t.gameObject, list);
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (b is MonoBehaviour mb)
            {
                if (!mb.m_awoken) { Wake(b); return; }
                Send(b, enabled ? "OnEnable" : "OnDisable");
            }
        }

        internal static void Destroyed(Component c)
        {
            if (c is MonoBehaviour mb && mb.m_awoken)
            {
                if (mb.enabled && c.gameObject.activeInHierarchy) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }
            Engine.StopAllCoroutines(c as MonoBehaviour);
            Engine.CancelInvoke(c as MonoBehaviour, null);
        }
    }

    public static class Engine
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Component> s_tracked = new List<Component>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float at, float repeat)> s_invokes = new List<(MonoBehaviour, string, float, float)>();
        private static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        private static double s_time, s_fixedTime;

        /// <summary>Number of frames stepped since the world was reset.</summary>
        public static int FrameCount { get; private set; }

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void Unregister(GameObject go) => s_objects.Remove(go);
        internal static IEnumerable<GameObject> SceneObjects() => s_objects.Where(g => !g.m_destroyed).ToList();
        internal static void Track(Component c) { if (!s_tracked.Contains(c)) s_tracked.Add(c); }
        internal static IEnumerable<T> Live<T>() => s_tracked.Where(Live).OfType<T>();

        /// <summary>A new scene: destroys every object not kept with DontDestroyOnLoad.</summary>
        public static void LoadScene()
        {
            foreach (GameObject g in s_objects.ToList())
                if (!g.m_destroyed && g.transform.parent == null && !g.m_dontDestroyOnLoad) g.DestroyNow();
            s_tracked.RemoveAll(c => c.m_destroyed);
            s_destroys.Clear();
            Physics.Reset();
        }

        /// <summary>One frame: fixed steps with physics up to the new time, Start, Update, coroutines,
        /// Invoke timers, LateUpdate and deferred destroys.</summary>
        public static void Step(float dt)
        {
            FrameCount++;
            s_time += dt;
            Time.time = (float)s_time;
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            RunStarts();
            // Every owed fixed step runs in this frame, however large dt is, so a dt of 1 gives 50
            // FixedUpdate calls at the default 0.02 step. Unity caps the time caught up per frame
            // with Time.maximumDeltaTime, which by default stops after about 16 steps.
            while (s_fixedTime + Time.fixedDeltaTime <= s_time + 1E-06)
            {
                s_fixedTime += Time.fixedDeltaTime;
                // Time.time keeps the frame's time through FixedUpdate here. Unity returns
                // Time.fixedTime from Time.time inside FixedUpdate, so code reading it there sees
                // a different value.
                float frameTime = Time.time;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (Component c in Live<MonoBehaviour>().ToList()) if (Live(c)) Lifecycle.Send(c, "FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                Time.deltaTime = dt;
                Time.time = frameTime;
            }
            foreach (Component c in Live<MonoBehaviour>().ToList()) if (Live(c)) Lifecycle.Send(c, "Update");
            RunCoroutines();
            RunInvokes();
            foreach (Component c in Live<MonoBehaviour>().ToList()) if (Live(c)) Lifecycle.Send(c, "LateUpdate");
            RunDestroys();
            Input.EndFrame();
        }

        private static bool Live(Component c) => !c.m_destroyed && c.gameObject.activeInHierarchy && Lifecycle.IsEnabled(c);

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>().Where(m => !m.m_started).ToList())
            {
                if (!Live(mb) || mb.m_started) continue;
                mb.m_started = true;
                if (Lifecycle.Send(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_coroutines) if (co.m_owner == (object)owner && co.m_stack.Contains(routine)) co.m_done = true;
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            if (owner is null) return;
            foreach (Coroutine co in s_coroutines) if (ReferenceEquals(co.m_owner, owner)) co.m_done = true;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToList())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; continue; }
                if (co.m_waitFor != null && !co.m_waitFor.m_done) continue;
                if (Time.time + 1E-05f < co.m_waitUntil) continue;
                Advance(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        private static void Advance(Coroutine co)
        {
            co.m_waitFor = null;
            co.m_waitUntil = 0f;
            while (co.m_stack.Count > 0 && !co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.m_done = true; return; }
                if (!more) { co.m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { co.m_waitUntil = Time.time + w.m_seconds; return; }
                if (y is Coroutine other) { co.m_waitFor = other; return; }
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                // Any other yielded value, null included, waits only for the next RunCoroutines
                // pass. A coroutine started during Update that yields null is therefore advanced
                // again after Update in this same frame, while Unity resumes it in the next frame.
                // Unity also resumes WaitForFixedUpdate after a fixed step and WaitForEndOfFrame
                // later in the same frame, neither of which happens here.
                return;
            }
            co.m_done = true;
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat) => s_invokes.Add((owner, method, Time.time + time, repeat));
        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            if (owner is null) return;
            s_invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));
        }
        internal static bool IsInvoking(MonoBehaviour owner, string method) => s_invokes.Any(i => ReferenceEquals(i.owner, owner) && i.method == method);

        private static void RunInvokes()
        {
            foreach (var inv in s_invokes.ToList())
            {
                if (!s_invokes.Contains(inv) || Time.time + 1E-05f < inv.at) continue;
                s_invokes.Remove(inv);
                if (inv.owner.m_destroyed) continue;
                if (inv.repeat > 0f) s_invokes.Add((inv.owner, inv.method, inv.at + inv.repeat, inv.repeat));
                if (inv.owner.gameObject.activeInHierarchy || inv.repeat <= 0f) Lifecycle.Send(inv.owner, inv.method);
            }
        }

        internal static void QueueDestroy(Object obj, float t) => s_destroys.Add((obj, Time.time + t));
        private static void RunDestroys()
        {
            foreach (var d in s_destroys.Where(d => Time.time + 1E-05f >= d.at).ToList())
            {
                s_destroys.Remove(d);
                d.obj.DestroyNow();
            }
        }

        internal static void ExitTriggers(List<GameObject> objects) => Physics.ExitTriggers(objects);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }
}
