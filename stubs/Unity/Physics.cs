// Stand-in for the engine's physics: colliders with world bounds, rigidbodies as data, and queries
// (ray, sphere, capsule and box casts, overlaps, penetration) tested against collider bounds.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public Bounds bounds => BoundsAt(transform.localToWorldMatrix);
        public Rigidbody attachedRigidbody => m_gameObject.GetComponentInParent<Rigidbody>(true);

        /// <summary>World bounds of the shape placed by <paramref name="m"/> (its local-to-world matrix).</summary>
        internal virtual Bounds BoundsAt(Matrix4x4 m) => new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal static Bounds BoxBounds(Matrix4x4 m, Bounds local)
        {
            var e = local.extents;
            var ext = new Vector3();
            for (int i = 0; i < 3; i++)
                ext[i] = Mathf.Abs(m[i, 0]) * e.x + Mathf.Abs(m[i, 1]) * e.y + Mathf.Abs(m[i, 2]) * e.z;
            return new Bounds(m.MultiplyPoint3x4(local.center), ext * 2f);
        }

        internal static Vector3 Column(Matrix4x4 m, int i) => new Vector3(m[0, i], m[1, i], m[2, i]);
        internal static Vector3 ToSphere(Vector3 p, Vector3 c, float r) => (p - c).sqrMagnitude <= r * r ? p : c + (p - c).normalized * r;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Bounds BoundsAt(Matrix4x4 m) => BoxBounds(m, new Bounds(center, size));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position) - center;
            var h = size * 0.5f;
            return transform.TransformPoint(center + Vector3.Max(-h, Vector3.Min(h, local)));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private float WorldRadius(Matrix4x4 m)
            => radius * Mathf.Max(Column(m, 0).magnitude, Column(m, 1).magnitude, Column(m, 2).magnitude);
        internal override Bounds BoundsAt(Matrix4x4 m) => new Bounds(m.MultiplyPoint3x4(center), Vector3.one * (2f * WorldRadius(m)));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var m = transform.localToWorldMatrix;
            return ToSphere(position, m.MultiplyPoint3x4(center), WorldRadius(m));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        /// <summary>The world segment (centre, unit axis, half length) and radius.</summary>
        private void Shape(Matrix4x4 m, out Vector3 c, out Vector3 axis, out float half, out float r)
        {
            var a = Column(m, direction);
            r = radius * Mathf.Max(Column(m, (direction + 1) % 3).magnitude, Column(m, (direction + 2) % 3).magnitude);
            half = Mathf.Max(height * a.magnitude * 0.5f - r, 0f);
            axis = a.normalized;
            c = m.MultiplyPoint3x4(center);
        }

        internal override Bounds BoundsAt(Matrix4x4 m)
        {
            Shape(m, out var c, out var axis, out var half, out var r);
            var ext = new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)) * half + Vector3.one * r;
            return new Bounds(c, ext * 2f);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Shape(transform.localToWorldMatrix, out var c, out var axis, out var half, out var r);
            var onSegment = c + axis * Mathf.Clamp(Vector3.Dot(position - c, axis), -half, half);
            return ToSphere(position, onSegment, r);
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;

        /// <summary>
        /// Without a sharedMesh this stub collides as a unit box at the origin, where Unity's mesh
        /// collider with no mesh collides with nothing. The convex flag is ignored, and only the
        /// mesh bounds count.
        /// </summary>
        internal override Bounds BoundsAt(Matrix4x4 m)
            => BoxBounds(m, sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one));
    }

    /// <summary>
    /// Holds values only: nothing integrates velocity, damping or gravity, so a body moves only
    /// when its position or transform is set. Unity's physics step moves non-kinematic bodies.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyInterpolation interpolation;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public float mass = 1f;
        public LayerMask excludeLayers;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;

        /// <summary>
        /// Empty because every query reads bounds from the current transform. Unity uses this call
        /// to push transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.s_live.OfType<Collider>().Where(c => c && c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)).ToList();
        }

        // ---- casts: the shape's centre is ray-cast against each collider's bounds grown by the shape's half extents ----

        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            // A ray that starts inside the grown bounds keeps tmin at zero and hits at distance 0.
            // Unity's raycasts and sphere casts do not report colliders they start inside.
            float tmin = 0f, tmax = float.PositiveInfinity;
            var mn = b.min; var mx = b.max;
            normal = -d;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i]) return false;
                    continue;
                }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i], side = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); side = 1f; }
                if (t1 > tmin) { tmin = t1; normal = Vector3.zero; normal[i] = side; }
                tmax = Mathf.Min(tmax, t2);
                if (tmax < tmin) return false;
            }
            t = tmin;
            return true;
        }

        /// <summary>
        /// Casts test each collider's axis-aligned bounds, not its shape. A ray passing just
        /// outside a sphere but inside its bounding box hits here and misses in Unity, and the
        /// normals are always along an axis.
        /// </summary>
        private static IEnumerable<RaycastHit> Sweep(Vector3 origin, Vector3 half, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var d = direction.normalized;
            if (d == Vector3.zero) yield break;
            foreach (var c in Candidates(mask, q))
            {
                var b = c.bounds;
                var grown = new Bounds(b.center, (b.extents + half) * 2f);
                if (RayBox(origin, d, grown, out float t, out var n) && t <= maxDistance)
                    yield return new RaycastHit { collider = c, distance = t, normal = n, point = b.ClosestPoint(origin + d * t) };
            }
        }

        private static bool First(IEnumerable<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (var h in hits)
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Sorted by distance here, while Unity returns RaycastAll hits in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, Vector3.zero, ray.direction, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, Vector3.one * radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The capsule sweeps as the axis-aligned box around both end spheres. BoxCast treats
            // its rotated box the same way. Both can hit where Unity's exact shapes miss.
            var h = (point1 - point2) * 0.5f;
            var half = new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z)) + Vector3.one * radius;
            return First(Sweep((point1 + point2) * 0.5f, half, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var half = Collider.BoxBounds(Matrix4x4.TRS(Vector3.zero, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f)).extents;
            return First(Sweep(center, half, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        // ---- overlaps ----

        private static bool SphereTouches(Bounds b, Vector3 c, float r) => b.SqrDistance(c) <= r * r;

        /// <summary>Separating-axis test of an oriented box against an axis-aligned one.</summary>
        private static bool BoxTouches(Bounds b, Vector3 c, Vector3 h, Quaternion q)
        {
            Vector3[] world = { Vector3.right, Vector3.up, Vector3.forward };
            Vector3[] box = { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
            var axes = world.Concat(box).Concat(box.SelectMany(a => world.Select(w => Vector3.Cross(a, w))));
            var d = b.center - c;
            var e = b.extents;
            foreach (var l in axes)
            {
                if (l.sqrMagnitude < 1e-10f) continue;
                float ra = h.x * Mathf.Abs(Vector3.Dot(box[0], l)) + h.y * Mathf.Abs(Vector3.Dot(box[1], l)) + h.z * Mathf.Abs(Vector3.Dot(box[2], l));
                float rb = e.x * Mathf.Abs(l.x) + e.y * Mathf.Abs(l.y) + e.z * Mathf.Abs(l.z);
                if (Mathf.Abs(Vector3.Dot(d, l)) > ra + rb) return false;
            }
            return true;
        }

        private static int Fill(IEnumerable<Collider> found, Collider[] results)
        {
            int n = 0;
            foreach (var c in found)
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        /// <summary>
        /// Overlaps and checks also test only bounds, unlike Unity's shape tests.
        /// </summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => SphereTouches(c.bounds, position, radius));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => SphereTouches(c.bounds, position, radius)).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => BoxTouches(c.bounds, center, halfExtents, orientation.normalized)).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction), results);

        /// <summary>Overlap of the two colliders' bounds at the given poses: the shallowest axis, pointing from B to A.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Unity measures the exact shapes, but this uses bounds only. Take A spanning x 0..2
            // and B spanning x 1..3, with the other axes overlapping more. This gives distance 1
            // and direction (-1,0,0), because A's centre lies below B's. Bounds that only touch
            // return false.
            var a = BoundsAtPose(colliderA, positionA, rotationA);
            var b = BoundsAtPose(colliderB, positionB, rotationB);
            direction = Vector3.zero;
            distance = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float overlap = Mathf.Min(a.max[i], b.max[i]) - Mathf.Max(a.min[i], b.min[i]);
                if (overlap <= 0f) { distance = 0f; direction = Vector3.zero; return false; }
                if (overlap < distance)
                {
                    distance = overlap;
                    direction = Vector3.zero;
                    direction[i] = a.center[i] < b.center[i] ? -1f : 1f;
                }
            }
            return true;
        }

        private static Bounds BoundsAtPose(Collider c, Vector3 position, Quaternion rotation)
        {
            var t = c.transform;
            var move = Matrix4x4.TRS(position, rotation, Vector3.one) * Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            return c.BoundsAt(move * t.localToWorldMatrix);
        }
    }
}
