// Stand-in of the Unity engine, written from the mod's calls: plain physics. Colliders are boxes, spheres and capsules
// in world space (a mesh collider uses its mesh's bounds); the ground is a height function the game hands in; bodies
// move by their velocity and gravity in each fixed step and report what they run into.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every collider and body adds itself to shared lists when constructed, and colliders are
    /// binned into a grid of 8-metre cells by their world bounds. Ray, sphere-cast and overlap
    /// queries look only in the cells they reach, plus the ground height function the host hands
    /// in. After each fixed step of the scene, Simulate moves the dynamic bodies by velocity and
    /// gravity, lifts them out of the ground and sends OnCollisionEnter for contacts that are new
    /// since the last step.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] _contacts;
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
        public ContactPoint[] contacts => _contacts;
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private bool _isTrigger;
        protected Collider() { Physics._colliders.Add(this); Physics._unbinned.Add(this); }
        internal (int x0, int y0, int z0, int x1, int y1, int z1) _cells;
        internal bool _binned;
        internal int _seen;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get => _isTrigger; set => _isTrigger = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        private long _shapeAt = -1;
        private Bounds _shape;
        /// <summary>The shape changed in its own space: the world bounds are worked out again.</summary>
        protected void Reshape() => _shapeAt = -1;
        public Bounds bounds
        {
            get
            {
                long moved = transform.LastMoved();
                if (moved != _shapeAt) (_shape, _shapeAt) = (Renderer.World(transform, Local()), moved);
                return _shape;
            }
        }
        internal abstract Bounds Local();
        /// <summary>World bounds that hold all of its shape.</summary>
        internal virtual Bounds Reach => bounds;
        /// <summary>The point of the collider nearest to <paramref name="p"/> (p itself when inside).</summary>
        public abstract Vector3 ClosestPoint(Vector3 p);
        /// <summary>Entry distance of a ray (direction normalised), grown by <paramref name="r"/>, or null.</summary>
        internal abstract float? Ray(Vector3 o, Vector3 d, float r, out Vector3 normal);
        internal bool Live => !_destroyed && _enabled && _gameObject is not null && _gameObject.activeInHierarchy;
    }

    /// <summary>Shapes that are boxes in their own space: box and mesh colliders.</summary>
    public abstract class BoxShaped : Collider
    {
        internal override Bounds Local() => Box();
        internal abstract Bounds Box();
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var b = Box();
            var l = transform.InverseTransformPoint(p);
            return transform.TransformPoint(Vector3.Max(b.min, Vector3.Min(b.max, l)));
        }
        internal override float? Ray(Vector3 o, Vector3 d, float r, out Vector3 normal)
        {
            normal = Vector3.up;
            var s = transform.lossyScale;
            var b = Box();
            var rot = transform.rotation;
            var inv = Quaternion.Inverse(rot);
            // work in the box's unscaled frame, its half sizes scaled and grown by r
            var c = transform.TransformPoint(b.center);
            var half = new Vector3(Mathf.Abs(b.extents.x * s.x) + r, Mathf.Abs(b.extents.y * s.y) + r, Mathf.Abs(b.extents.z * s.z) + r);
            var lo = inv * (o - c);
            var ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 1; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-9f)
                {
                    if (Mathf.Abs(lo[i]) > half[i]) return null;
                    continue;
                }
                float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = ld[i] > 0 ? -1f : 1f; }
                tmax = Mathf.Min(tmax, far);
                if (tmin > tmax) return null;
            }
            if (tmax < 0f) return null;
            var n = Vector3.zero; n[axis] = sign;
            normal = rot * n;
            return Mathf.Max(tmin, 0f);
        }
    }

    public class BoxCollider : BoxShaped
    {
        [SerializeField] private Vector3 _center;
        [SerializeField] private Vector3 _size = Vector3.one;
        public Vector3 center { get => _center; set { _center = value; Reshape(); } }
        public Vector3 size { get => _size; set { _size = value; Reshape(); } }
        internal override Bounds Box() => new Bounds(_center, _size);
    }

    public class MeshCollider : BoxShaped
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; Reshape(); } }
        public bool convex { get; set; }
        /// <summary>
        /// A mesh collider is only its mesh's bounding box here, and convex changes nothing, while
        /// Unity tests the mesh's triangles or, when convex, its hull; with no mesh it is a
        /// zero-size box.
        /// </summary>
        internal override Bounds Box() => _mesh != null ? _mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    /// <summary>Spheres and capsules: a segment in world space with a radius.</summary>
    public abstract class Rounded : Collider
    {
        internal abstract (Vector3 a, Vector3 b, float r) Segment();
        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return a + ab * t;
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var (a, b, r) = Segment();
            var q = OnSegment(a, b, p);
            var d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
        internal override float? Ray(Vector3 o, Vector3 d, float grow, out Vector3 normal)
        {
            var (a, b, r) = Segment();
            r += grow;
            normal = Vector3.up;
            // march in small steps to the first point within r of the segment, then refine
            float len = 0f, step = Mathf.Max(0.05f, r * 0.25f);
            var near = OnSegment(a, b, o);
            if ((o - near).magnitude <= r) { normal = (o - near).normalized; return 0f; }
            float reach = (o - near).magnitude + (b - a).magnitude + r;
            float prev = 0f;
            for (len = step; len <= reach + step; len += step)
            {
                var p = o + d * len;
                if ((p - OnSegment(a, b, p)).magnitude <= r)
                {
                    float lo = prev, hi = len;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        var m = o + d * mid;
                        if ((m - OnSegment(a, b, m)).magnitude <= r) hi = mid; else lo = mid;
                    }
                    var hp = o + d * hi;
                    normal = (hp - OnSegment(a, b, hp)).normalized;
                    return hi;
                }
                prev = len;
            }
            return null;
        }
        internal override Bounds Reach
        {
            get
            {
                var (a, b, r) = Segment();
                var k = new Bounds(a, Vector3.zero);
                k.Encapsulate(b);
                k.Expand(2f * r);
                return k;
            }
        }
        internal static float MaxAbs(Vector3 s) => Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
    }

    public class SphereCollider : Rounded
    {
        [SerializeField] private Vector3 _center;
        [SerializeField] private float _radius = 0.5f;
        public Vector3 center { get => _center; set { _center = value; Reshape(); } }
        public float radius { get => _radius; set { _radius = value; Reshape(); } }
        internal override Bounds Local() => new Bounds(_center, Vector3.one * _radius * 2f);
        internal override (Vector3 a, Vector3 b, float r) Segment()
        {
            var c = transform.TransformPoint(_center);
            return (c, c, _radius * MaxAbs(transform.lossyScale));
        }
    }

    public class CapsuleCollider : Rounded
    {
        [SerializeField] private Vector3 _center;
        [SerializeField] private float _radius = 0.5f;
        [SerializeField] private float _height = 2f;
        [SerializeField] private int _direction = 1;
        public Vector3 center { get => _center; set { _center = value; Reshape(); } }
        public float radius { get => _radius; set { _radius = value; Reshape(); } }
        public float height { get => _height; set { _height = value; Reshape(); } }
        public int direction { get => _direction; set { _direction = value; Reshape(); } }
        internal override Bounds Local()
        {
            var size = Vector3.one * _radius * 2f;
            size[_direction] = Mathf.Max(_height, _radius * 2f);
            return new Bounds(_center, size);
        }
        internal override (Vector3 a, Vector3 b, float r) Segment()
        {
            var axis = Vector3.zero;
            axis[_direction] = Mathf.Max(0f, _height * 0.5f - _radius);
            var s = transform.lossyScale;
            float r = _radius * Mathf.Max(Mathf.Abs(s[(_direction + 1) % 3]), Mathf.Abs(s[(_direction + 2) % 3]));
            return (transform.TransformPoint(_center + axis), transform.TransformPoint(_center - axis), r);
        }
    }

    public class Rigidbody : Component
    {
        [SerializeField] private Vector3 _velocity, _angular;
        [SerializeField] private bool _kinematic, _gravity = true;
        [SerializeField] private float _mass = 1f;
        internal readonly HashSet<Collider> _touching = new HashSet<Collider>();
        public Rigidbody() => Physics._bodies.Add(this);
        public Vector3 linearVelocity { get => _velocity; set => _velocity = value; }
        public Vector3 velocity { get => _velocity; set => _velocity = value; }
        public Vector3 angularVelocity { get => _angular; set => _angular = value; }
        public bool isKinematic { get => _kinematic; set => _kinematic = value; }
        public bool useGravity { get => _gravity; set => _gravity = value; }
        public float mass { get => _mass; set => _mass = value; }
        [field: SerializeField] public float linearDamping { get; set; }
        /// <summary>
        /// The detection mode is stored but never read: every body moves in one plain step and is
        /// tested where it lands, so a fast body can pass through a thin collider, which Unity's
        /// continuous modes guard against.
        /// </summary>
        [field: SerializeField] public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Here this is the centre of the union of the non-trigger child colliders' bounds, or the
        /// transform position when there are none, while Unity weighs the colliders' shapes and
        /// honours a set centre of mass.
        /// </summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                var cs = GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
                if (cs.Length == 0) return transform.position;
                var b = cs[0].bounds;
                foreach (var c in cs) b.Encapsulate(c.bounds);
                return b.center;
            }
        }
        /// <summary>
        /// Moves the transform at once, while Unity's MovePosition and MoveRotation take effect in
        /// the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// Changes the velocity at once, so it shows on the next read, while Unity applies the
        /// force in the next physics step; Force divides by mass and step, e.g. 10 N on 2 kg at
        /// 0.02 s adds 0.1 m/s.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            float dt = Time.fixedDeltaTime;
            _velocity += mode switch
            {
                ForceMode.Force => f * dt / _mass,
                ForceMode.Acceleration => f * dt,
                ForceMode.Impulse => f / _mass,
                _ => f,
            };
        }
        /// <summary>
        /// Does nothing here; in Unity the body sleeps until something wakes it.
        /// </summary>
        public void Sleep() { }
        internal bool Live => !_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        internal static readonly List<Collider> _colliders = new List<Collider>();
        internal static readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        private static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Host side: the ground's height at (x, z), or null where there is none, and the collider that stands for it.</summary>
        public static Func<float, float, float?> GroundHeight;
        public static Collider Ground;

        static Physics() => Scene.AfterFixedStep += Simulate;

        // The colliders are kept in a grid of square cells by their world bounds; a query looks only in the cells it
        // reaches. A transform that moved has its colliders put in their cells again before the next query.
        private const float Cell = 8f;
        private static readonly Dictionary<(int, int, int), List<Collider>> _grid = new Dictionary<(int, int, int), List<Collider>>();
        internal static readonly List<Collider> _unbinned = new List<Collider>();
        internal static readonly List<Transform> _moved = new List<Transform>();
        private static int _query;

        private static (int, int, int, int, int, int) Cells(Bounds b) => (Mathf.FloorToInt(b.min.x / Cell), Mathf.FloorToInt(b.min.y / Cell),
            Mathf.FloorToInt(b.min.z / Cell), Mathf.FloorToInt(b.max.x / Cell), Mathf.FloorToInt(b.max.y / Cell), Mathf.FloorToInt(b.max.z / Cell));
        private static long Count((int x0, int y0, int z0, int x1, int y1, int z1) c) => (long)(c.x1 - c.x0 + 1) * (c.y1 - c.y0 + 1) * (c.z1 - c.z0 + 1);

        private static void Bin(Collider c)
        {
            if (c._binned)
                foreach (var list in Lists(c._cells)) list.Remove(c);
            c._binned = false;
            if (c._destroyed || c._gameObject is null) return;
            c._cells = Cells(c.bounds);
            // A collider whose bounds would span more than 65536 cells sits in no cell, so no
            // query or contact test finds it as another collider; Unity has no such limit.
            if (Count(c._cells) > 65536) c._cells = (0, 0, 0, -1, -1, -1); // boundless: nowhere
            var (x0, y0, z0, x1, y1, z1) = c._cells;
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        if (!_grid.TryGetValue((x, y, z), out var list)) _grid[(x, y, z)] = list = new List<Collider>();
                        list.Add(c);
                    }
            c._binned = true;
        }

        private static void Sync()
        {
            if (_moved.Count > 0)
            {
                var moved = _moved.ToArray();
                _moved.Clear();
                foreach (var t in moved)
                {
                    t._logged = false;
                    if (!t._destroyed) _unbinned.AddRange(t.GetComponentsInChildren<Collider>(true));
                }
            }
            if (_unbinned.Count == 0) return;
            var fresh = _unbinned.ToArray();
            _unbinned.Clear();
            foreach (var c in fresh) Bin(c);
        }

        /// <summary>The live colliders of the layers whose cells a region reaches (each once).</summary>
        private static List<Collider> Near(Bounds region, int mask, QueryTriggerInteraction q)
        {
            Sync();
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var live = new List<Collider>();
            var cells = Cells(region);
            _query++;
            foreach (var list in Count(cells) > _grid.Count ? _grid.Values : Lists(cells))
                foreach (var c in list)
                {
                    if (c._seen == _query) continue;
                    c._seen = _query;
                    if ((triggers || !c.isTrigger) && c.Live && (mask & (1 << c._gameObject.layer)) != 0 && !ReferenceEquals(c, Ground)) live.Add(c);
                }
            return live;
        }

        private static IEnumerable<List<Collider>> Lists((int x0, int y0, int z0, int x1, int y1, int z1) c)
        {
            for (int x = c.x0; x <= c.x1; x++)
                for (int y = c.y0; y <= c.y1; y++)
                    for (int z = c.z0; z <= c.z1; z++)
                        if (_grid.TryGetValue((x, y, z), out var list)) yield return list;
        }

        private static Bounds Around(Vector3 a, Vector3 b, float r)
        {
            var box = new Bounds(a, Vector3.zero);
            box.Encapsulate(b);
            box.Expand(2f * r + 0.02f);
            return box;
        }

        private static bool GroundIn(int mask) => Ground != null && GroundHeight != null && (mask & (1 << Ground.gameObject.layer)) != 0;

        private static float? Terrain(Vector3 p) => GroundHeight?.Invoke(p.x, p.z);

        /// <summary>Where a ray first meets the ground, lifted by r, within max metres.</summary>
        private static float? GroundRay(Vector3 o, Vector3 d, float max, float r)
        {
            max = Mathf.Min(max, 4000f);
            float Over(float t) { var p = o + d * t; var h = Terrain(p); return h.HasValue ? p.y - (h.Value + r) : 1f; }
            if (Over(0f) <= 0f) return 0f;
            float step = 0.5f, prev = 0f;
            for (float t = step; t <= max + step; t += step)
            {
                float at = Mathf.Min(t, max);
                if (Over(at) <= 0f)
                {
                    float lo = prev, hi = at;
                    for (int i = 0; i < 24; i++) { float m = (lo + hi) * 0.5f; if (Over(m) <= 0f) hi = m; else lo = m; }
                    return hi;
                }
                prev = at;
                if (at >= max) break;
            }
            return null;
        }

        private static Vector3 GroundNormal(Vector3 p)
        {
            float h = Terrain(p) ?? p.y, hx = Terrain(p + Vector3.right * 0.5f) ?? h, hz = Terrain(p + Vector3.forward * 0.5f) ?? h;
            return Vector3.Cross(new Vector3(0f, hz - h, 0.5f), new Vector3(0.5f, hx - h, 0f)).normalized;
        }

        private static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            var d = dir.normalized;
            // The search region ends 4000 metres along the ray, so colliders further out can be
            // missed even with an endless maxDistance, which Unity does not limit.
            foreach (var c in Near(Around(o, o + d * Mathf.Min(max, 4000f), 2f * r), mask, q))
            {
                if (!Crosses(c.bounds, o, d, r, max)) continue;
                var t = c.Ray(o, d, r, out var n);
                // as in Unity, a ray doesn't see a collider it starts inside
                if (t.HasValue && t.Value <= max && (r > 0f || t.Value > 0f))
                    hits.Add(new RaycastHit { point = o + d * t.Value - n * r, normal = n, distance = t.Value, collider = c });
            }
            if (GroundIn(mask))
            {
                var t = GroundRay(o, d, max, r);
                if (t.HasValue)
                {
                    var p = o + d * t.Value;
                    hits.Add(new RaycastHit { point = p - Vector3.up * r, normal = GroundNormal(p), distance = t.Value, collider = Ground });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>Whether a ray passes within r of a box's bounds before max (the quick test before the exact one; a turned box
        /// grown by r reaches up to r times the square root of 3 further).</summary>
        private static bool Crosses(Bounds b, Vector3 o, Vector3 d, float r, float max)
        {
            b.Expand(3.47f * r + 0.01f);
            float lo = 0f, hi = max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                lo = Mathf.Max(lo, Mathf.Min(t1, t2));
                hi = Mathf.Min(hi, Mathf.Max(t1, t2));
                if (lo > hi) return false;
            }
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, maxDistance, layerMask, q).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0f, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, q).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        /// <summary>
        /// A collider that the sphere already overlaps at its origin is hit here at distance 0,
        /// while Unity's SphereCast does not report it.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, radius, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, q).ToArray();

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = Near(Around(position, position, radius), layerMask, q).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToList();
            if (GroundIn(layerMask) && Terrain(position) is float h && position.y - radius <= h) found.Add(Ground);
            return found.ToArray();
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var found = Near(Around(point0, point1, radius), layerMask, q).Where(c =>
            {
                var p = c.ClosestPoint(Rounded.OnSegment(point0, point1, c.bounds.center));
                return (p - Rounded.OnSegment(point0, point1, p)).magnitude <= radius;
            }).ToList();
            if (GroundIn(layerMask) && (Terrain(point0) is float h0 && Mathf.Min(point0.y, point1.y) - radius <= h0)) found.Add(Ground);
            return found.ToArray();
        }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(start, end, radius, layerMask, q).Length > 0;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.w == 0f && orientation.x == 0f && orientation.y == 0f && orientation.z == 0f) orientation = Quaternion.identity;
            var inv = Quaternion.Inverse(orientation);
            bool Inside(Vector3 p)
            {
                var l = inv * (p - center);
                return Mathf.Abs(l.x) <= halfExtents.x && Mathf.Abs(l.y) <= halfExtents.y && Mathf.Abs(l.z) <= halfExtents.z;
            }
            // A collider counts only when its point nearest the centre lies in the box, so one
            // that reaches just a corner of a turned or long box can be missed, while Unity tests
            // the full overlap; the ground is tested at nine points of the box's bottom face.
            if (Near(Around(center, center, halfExtents.magnitude), layerMask, q).Any(c => Inside(c.ClosestPoint(center)))) return true;
            if (!GroundIn(layerMask)) return false;
            for (int i = 0; i < 9; i++)
            {
                var p = center + orientation * new Vector3((i % 3 - 1) * halfExtents.x, -halfExtents.y, (i / 3 - 1) * halfExtents.z);
                if (Terrain(p) is float h && h >= p.y) return true;
            }
            return false;
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { _ignored.Add((a, b)); _ignored.Add((b, a)); }
            else { _ignored.Remove((a, b)); _ignored.Remove((b, a)); }
        }

        // ---------------------------------------------------------------- bodies ---

        private static void Simulate(float dt)
        {
            foreach (var c in _colliders) if (c._destroyed && c._binned) Bin(c);
            _colliders.RemoveAll(c => c._destroyed);
            _bodies.RemoveAll(b => b._destroyed);
            foreach (var body in _bodies.ToArray())
            {
                if (!body.Live || body.isKinematic) continue;
                if (body.useGravity) body.linearVelocity += gravity * dt;
                if (body.linearDamping > 0f) body.linearVelocity *= Mathf.Max(0f, 1f - body.linearDamping * dt);
                var t = body.transform;
                t.position += body.linearVelocity * dt;
                var w = body.angularVelocity;
                if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * t.rotation;
                Contacts(body);
            }
        }

        /// <summary>New contacts of a moving body: OnCollisionEnter on both sides; the ground stops it.</summary>
        private static void Contacts(Rigidbody body)
        {
            var own = body.GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger).ToArray();
            if (own.Length == 0) return;
            var now = new HashSet<Collider>();
            var entered = new List<(Collider other, Vector3 point, Vector3 normal)>();
            foreach (var mine in own)
            {
                var centre = mine.bounds.center;
                if (Ground != null && Terrain(centre) is float h)
                {
                    var low = mine.ClosestPoint(centre - Vector3.up * 1000f);
                    if (low.y <= h)
                    {
                        now.Add(Ground);
                        var t = body.transform;
                        t.position += Vector3.up * (h - low.y);
                        var v = body.linearVelocity;
                        if (v.y < 0f) body.linearVelocity = new Vector3(v.x, 0f, v.z);
                        if (!body._touching.Contains(Ground)) entered.Add((Ground, new Vector3(low.x, h, low.z), Vector3.up));
                    }
                }
                centre = mine.bounds.center;
                var near = mine.Reach;
                near.Expand(0.01f);
                foreach (var other in Near(near, AllLayers, QueryTriggerInteraction.Ignore))
                {
                    if (own.Contains(other) || _ignored.Contains((mine, other))) continue;
                    if (other is BoxShaped && !other.bounds.Intersects(near)) continue;
                    var p = other.ClosestPoint(centre);
                    if ((mine.ClosestPoint(p) - p).sqrMagnitude > 1e-6f) continue;
                    if (other.attachedRigidbody == body) continue;
                    // Touching another collider only records the contact and raises events;
                    // nothing pushes the body out or changes its velocity, while Unity resolves
                    // the collision. Only the ground stops it.
                    now.Add(other);
                    if (!body._touching.Contains(other)) entered.Add((other, p, (centre - p).normalized));
                }
            }
            // relativeVelocity here is this body's velocity alone, taken after a landing has
            // zeroed its downward part, with the other body's motion left out; Unity uses the
            // difference of the two.
            var rel = body.linearVelocity;
            body._touching.Clear();
            body._touching.UnionWith(now);
            // Only OnCollisionEnter is sent, and only when a dynamic body meets something; Unity
            // also sends OnCollisionStay, OnCollisionExit and the trigger messages.
            foreach (var (other, point, normal) in entered)
            {
                var contact = new[] { new ContactPoint { point = point, normal = normal } };
                foreach (var mb in body.GetComponents<MonoBehaviour>())
                    Scene.Send(mb, "OnCollisionEnter", new Collision { collider = other, _contacts = contact, relativeVelocity = rel });
                var target = other == Ground || other.gameObject == null ? null : other.attachedRigidbody != null ? other.attachedRigidbody.gameObject : other.gameObject;
                if (target != null)
                    foreach (var mb in target.GetComponents<MonoBehaviour>())
                        Scene.Send(mb, "OnCollisionEnter", new Collision { collider = own[0], _contacts = contact, relativeVelocity = -rel });
            }
        }
    }
}
