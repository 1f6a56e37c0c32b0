// Stand-in for the engine's (UnityEngine) physics: box, sphere and capsule colliders as oriented
// boxes or spheres; overlap and ray queries with layer masks and trigger handling; trigger
// enter/stay/exit between colliders where one side has a rigidbody; rigidbody integration (gravity,
// drag, forces in each ForceMode, MovePosition/MoveRotation, kinematic). No contact resolution.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's physics for tests. Every collider describes its world shape through
    /// Shape as a centre, a rotation and half extents, or as a sphere radius, and the overlap,
    /// raycast and trigger code all work from that one description. Each query scans every live
    /// collider in the scene on each call, then filters by layer mask and trigger setting. Simulate
    /// first moves each rigidbody with Integrate. UpdateTriggers then compares this step's
    /// overlapping pairs with the set kept from the last step and sends enter, stay and exit
    /// messages. ExitTriggers sends exit messages early for pairs whose objects are given to it.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public void Encapsulate(Vector3 p) { Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p); center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f; }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        /// <summary>
        /// These two properties are independent here, so setting one never changes the other. In
        /// Unity, reading material makes an instance copy of sharedMaterial and assigns it to the
        /// collider.
        /// </summary>
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Bounds bounds
        {
            get
            {
                Shape(out Vector3 c, out Quaternion r, out Vector3 h, out bool sphere);
                if (sphere) return new Bounds(c, Vector3.one * h.x * 2f);
                Vector3 ax = r * new Vector3(h.x, 0f, 0f), ay = r * new Vector3(0f, h.y, 0f), az = r * new Vector3(0f, 0f, h.z);
                var e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(c, e * 2f);
            }
        }
        /// <summary>World centre, rotation and half extents (x is the radius for a sphere).</summary>
        internal virtual void Shape(out Vector3 center, out Quaternion rot, out Vector3 half, out bool sphere)
        {
            center = transform.position; rot = transform.rotation; half = Vector3.Scale(transform.lossyScale, Vector3.one) * 0.5f; sphere = false;
        }
        public Vector3 ClosestPoint(Vector3 p)
        {
            Shape(out Vector3 c, out Quaternion r, out Vector3 h, out bool sphere);
            if (sphere) { Vector3 d = p - c; return d.magnitude <= h.x ? p : c + d.normalized * h.x; }
            Vector3 l = Quaternion.Inverse(r) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + r * l;
        }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.RayHit(this, ray.origin, ray.direction.normalized, maxDistance, out hit);
        internal bool Live => !m_destroyed && enabled && gameObject.m_inScene && gameObject.activeInHierarchy;
    }

    public class PhysicMaterial : Object { }
    public struct Ray { public Vector3 origin, direction; public Ray(Vector3 o, Vector3 d) { origin = o; direction = d; } }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override void Shape(out Vector3 c, out Quaternion r, out Vector3 h, out bool sphere)
        {
            c = transform.TransformPoint(m_Center); r = transform.rotation; sphere = false;
            Vector3 s = transform.lossyScale;
            h = new Vector3(Math.Abs(m_Size.x * s.x), Math.Abs(m_Size.y * s.y), Math.Abs(m_Size.z * s.z)) * 0.5f;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        internal override void Shape(out Vector3 c, out Quaternion r, out Vector3 h, out bool sphere)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(m_Center); r = transform.rotation; sphere = true;
            h = Vector3.one * m_Radius * Mathf.Max(Math.Abs(s.x), Mathf.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    /// <summary>Treated as the box around the capsule.</summary>
    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }
        internal override void Shape(out Vector3 c, out Quaternion r, out Vector3 h, out bool sphere)
        {
            c = transform.TransformPoint(m_Center); r = transform.rotation; sphere = false;
            Vector3 size = Vector3.one * m_Radius * 2f;
            size[m_Direction] = Mathf.Max(m_Height, m_Radius * 2f);
            h = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            h = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
        }
    }

    /// <summary>No mesh here: a unit box scaled by the transform.</summary>

    public class Rigidbody : Component
    {
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private float m_Drag;
        [SerializeField] private float m_AngularDrag = 0.05f;
        [SerializeField] private bool m_UseGravity = true;
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private float m_MaxAngularVelocity = 7f;
        internal Vector3 m_force;
        internal Vector3? m_movePosition;
        internal Quaternion? m_moveRotation;

        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1E-07f, value); }
        public float drag { get => m_Drag; set => m_Drag = value; }
        public float angularDrag { get => m_AngularDrag; set => m_AngularDrag = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public float maxAngularVelocity { get => m_MaxAngularVelocity; set => m_MaxAngularVelocity = value; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (m_IsKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_force += force / m_Mass; break;
                case ForceMode.Acceleration: m_force += force; break;
                case ForceMode.Impulse: velocity += force / m_Mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }
        public void MovePosition(Vector3 p) => m_movePosition = p;
        public void MoveRotation(Quaternion r) => m_moveRotation = r;

        internal void Integrate(float dt)
        {
            if (m_movePosition.HasValue) { transform.position = m_movePosition.Value; m_movePosition = null; }
            if (m_moveRotation.HasValue) { transform.rotation = m_moveRotation.Value; m_moveRotation = null; }
            if (m_IsKinematic) { m_force = Vector3.zero; return; }
            Vector3 v = velocity + (m_force + (m_UseGravity ? Physics.gravity : Vector3.zero)) * dt;
            v *= Mathf.Clamp01(1f - m_Drag * dt);
            velocity = v;
            Vector3 w = angularVelocity * Mathf.Clamp01(1f - m_AngularDrag * dt);
            if (w.magnitude > m_MaxAngularVelocity) w = w.normalized * m_MaxAngularVelocity;
            // Only the full FreezeRotation bit set is tested here, and position bits are never
            // read. So FreezeAll stops rotation but the body still moves under velocity and
            // gravity, unlike Unity, where it stays in place.
            if ((constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation) w = Vector3.zero;
            angularVelocity = w;
            m_force = Vector3.zero;
            transform.position += v * dt;
            if (w.sqrMagnitude > 0f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
        }
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            // The layer names come from this fixed table, whereas Unity reads them from the
            // project's layer settings.
            string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character",
                "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
                "hitbox", "skybox", "Weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
                "vehicle", "smoke", "WaterVolume", "camera_ignore", "Hidden", "NoWater" };
            Array.Copy(names, s_names, names.Length);
        }
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        private static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

        internal static void Reset() => s_touching.Clear();
        private static IEnumerable<Collider> Colliders() => Engine.SceneObjects().Where(g => g.activeInHierarchy)
            .SelectMany(g => g.m_components).OfType<Collider>().Where(c => c.Live);

        private static bool Accept(Collider c, int mask, QueryTriggerInteraction q)
        {
            if ((mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders().Where(c => Accept(c, layerMask, q) && Overlaps(c, center, orientation, halfExtents, false)).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, mask, q), results);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders().Where(c => Accept(c, layerMask, q) && Overlaps(c, position, Quaternion.identity, Vector3.one * radius, true)).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);

        private static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders())
                if (Accept(c, layerMask, q) && RayHit(c, origin, dir, maxDistance, out RaycastHit hit)) hits.Add(hit);
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);

        internal static bool RayHit(Collider c, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            c.Shape(out Vector3 center, out Quaternion rot, out Vector3 half, out bool sphere);
            float t;
            Vector3 normal;
            if (sphere)
            {
                Vector3 oc = origin - center;
                float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - half.x * half.x, disc = b * b - cc;
                if (disc < 0f) return false;
                t = -b - Mathf.Sqrt(disc);
                // A ray that starts inside a sphere is reported as a hit at distance 0. In Unity,
                // raycasts do not report colliders that contain the ray origin.
                if (t < 0f) { if (cc > 0f) return false; t = 0f; }
                normal = (origin + dir * t - center).normalized;
            }
            else
            {
                Quaternion inv = Quaternion.Inverse(rot);
                Vector3 o = inv * (origin - center), d = inv * dir;
                float tmin = 0f, tmax = maxDistance; int axis = -1; float sign = 1f;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1E-09f) { if (o[i] < -half[i] || o[i] > half[i]) return false; continue; }
                    float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                    float s = -1f;
                    if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                    if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                    tmax = Math.Min(tmax, t2);
                    if (tmin > tmax) return false;
                }
                // A box that contains the origin also hits at t = 0, since tmin starts at 0. Axis
                // then stays -1, so the normal is the zero vector. Unity would report no hit for
                // such a box.
                t = tmin;
                Vector3 n = Vector3.zero;
                if (axis >= 0) n[axis] = sign;
                normal = rot * n;
            }
            if (t > maxDistance) return false;
            hit = new RaycastHit { collider = c, distance = t, point = origin + dir * t, normal = normal };
            return true;
        }

        /// <summary>Whether a collider overlaps a box (or a sphere when <paramref name="sphere"/>, radius in half.x).</summary>
        internal static bool Overlaps(Collider c, Vector3 center, Quaternion rot, Vector3 half, bool sphere)
        {
            c.Shape(out Vector3 cc, out Quaternion cr, out Vector3 ch, out bool cs);
            if (sphere && cs) return (cc - center).magnitude <= half.x + ch.x;
            if (sphere) return (c.ClosestPoint(center) - center).magnitude <= half.x;
            if (cs) { Vector3 l = Quaternion.Inverse(rot) * (cc - center); Vector3 cl = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z)); return (l - cl).magnitude <= ch.x; }
            return BoxesOverlap(center, rot, half, cc, cr, ch);
        }

        private static bool BoxesOverlap(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
        {
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            Vector3 d = cb - ca;
            var axes = new List<Vector3>(a); axes.AddRange(b);
            foreach (Vector3 x in a) foreach (Vector3 y in b) { Vector3 cr = Vector3.Cross(x, y); if (cr.sqrMagnitude > 1E-08f) axes.Add(cr.normalized); }
            foreach (Vector3 axis in axes)
            {
                float pa = Math.Abs(Vector3.Dot(a[0], axis)) * ha.x + Math.Abs(Vector3.Dot(a[1], axis)) * ha.y + Math.Abs(Vector3.Dot(a[2], axis)) * ha.z;
                float pb = Math.Abs(Vector3.Dot(b[0], axis)) * hb.x + Math.Abs(Vector3.Dot(b[1], axis)) * hb.y + Math.Abs(Vector3.Dot(b[2], axis)) * hb.z;
                if (Math.Abs(Vector3.Dot(d, axis)) > pa + pb + 1E-05f) return false;
            }
            return true;
        }

        /// <summary>One physics step: rigidbodies move, then trigger enter/stay/exit messages go out.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in Engine.SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<Rigidbody>().ToList())
                if (!rb.m_destroyed) rb.Integrate(dt);
            UpdateTriggers();
        }

        private static void UpdateTriggers()
        {
            List<Collider> all = Colliders().ToList();
            var bounds = all.Select(c => c.bounds).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if (ra == null && rb == null) continue;
                    if (ra != null && ra == rb) continue;
                    if (!bounds[i].Intersects(bounds[j])) continue;
                    b.Shape(out Vector3 c, out Quaternion r, out Vector3 h, out bool s);
                    if (!Overlaps(a, c, r, h, s)) continue;
                    var key = a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);
                    now.Add(key);
                }
            foreach (var pair in now.ToList())
                Notify(pair, s_touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in s_touching.ToList())
                if (!now.Contains(pair) && pair.Item1 && pair.Item2) Notify(pair, "OnTriggerExit");
            s_touching = now;
        }

        internal static void ExitTriggers(List<GameObject> objects)
        {
            foreach (var pair in s_touching.ToList())
                if (objects.Contains(pair.Item1.gameObject) || objects.Contains(pair.Item2.gameObject))
                {
                    s_touching.Remove(pair);
                    Notify(pair, "OnTriggerExit");
                }
        }

        private static void Notify((Collider, Collider) pair, string message)
        {
            Send(pair.Item1, pair.Item2, message);
            Send(pair.Item2, pair.Item1, message);
        }

        private static void Send(Collider self, Collider other, string message)
        {
            var targets = new List<GameObject> { self.gameObject };
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) targets.Add(rb.gameObject);
            foreach (GameObject go in targets)
                foreach (Component c in go.m_components.ToList())
                    if (c is MonoBehaviour mb && !mb.m_destroyed && mb.enabled && mb.m_awoken) Lifecycle.SendWith(mb, message, other);
        }
    }
}
