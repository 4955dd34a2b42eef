// Stand-in for Unity's physics queries. Box, capsule and character colliders are tested as their
// world boxes, sphere colliders as spheres; casts and overlaps honour layer masks and the trigger
// option. Each frame a trigger collider sends OnTriggerStay for every solid collider inside it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [SerializeField] bool enabledValue = true;
        public bool isTrigger;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public Bounds bounds => BoundsAt(transform.position, transform.rotation);

        /// <summary>The world box of this collider were its object at that pose.</summary>
        internal abstract Bounds BoundsAt(Vector3 position, Quaternion rotation);

        /// <summary>A sphere collider's world sphere at that pose; others are boxes.</summary>
        internal virtual bool SphereAt(Vector3 position, Quaternion rotation, out Vector3 center, out float radius)
        {
            center = default;
            radius = 0f;
            return false;
        }

        protected Bounds Box(Vector3 position, Quaternion rotation, Vector3 center, Vector3 size)
        {
            var scale = transform.lossyScale;
            var half = Vector3.Scale(size, scale) * 0.5f;
            var middle = position + rotation * Vector3.Scale(scale, center);
            var world = new Bounds(middle, Vector3.zero);
            for (var i = 0; i < 8; i++)
                world.Encapsulate(middle + rotation * new Vector3((i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
            return world;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation) => Box(position, rotation, center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation)
        {
            SphereAt(position, rotation, out var c, out var r);
            return new Bounds(c, Vector3.one * (r * 2f));
        }

        internal override bool SphereAt(Vector3 position, Quaternion rotation, out Vector3 c, out float r)
        {
            var scale = transform.lossyScale;
            c = position + rotation * Vector3.Scale(scale, center);
            r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        internal override Bounds BoundsAt(Vector3 position, Quaternion rotation) =>
            Box(position, rotation, center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public sealed class CharacterController : CapsuleCollider { }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal skips triggers here; in Unity it follows Physics.queriesHitTriggers, which is
        /// true by default.
        /// </summary>
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide));

        /// <summary>Distance along the ray to the shape grown by a margin, or infinity.</summary>
        static float Hit(Collider c, Vector3 origin, Vector3 direction, float margin)
        {
            if (c.SphereAt(c.transform.position, c.transform.rotation, out var center, out var radius))
            {
                var r = radius + margin;
                var m = origin - center;
                // A ray that starts inside the grown shape hits at distance 0 here, and the box
                // path does the same; Unity reports no hit for a collider that contains the
                // origin.
                if (m.sqrMagnitude <= r * r) return 0f;
                var b = Vector3.Dot(m, direction);
                var disc = b * b - (m.sqrMagnitude - r * r);
                return b > 0f || disc < 0f ? float.PositiveInfinity : -b - Mathf.Sqrt(disc);
            }
            var box = c.bounds;
            box.extents += Vector3.one * margin;
            float near = 0f, far = float.PositiveInfinity;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < box.min[i] || origin[i] > box.max[i]) return float.PositiveInfinity;
                    continue;
                }
                var t1 = (box.min[i] - origin[i]) / direction[i];
                var t2 = (box.max[i] - origin[i]) / direction[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far ? near : float.PositiveInfinity;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float margin, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return hits;
            foreach (var c in Colliders(mask, triggers))
            {
                var d = Hit(c, origin, dir, margin);
                // The normal is always the reversed ray direction here; Unity gives the surface
                // normal at the hit point.
                if (d <= maxDistance) hits.Add(new RaycastHit { distance = d, point = origin + dir * d, normal = -dir, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            var n = Math.Min(found.Count, results.Length);
            for (var i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, end - start, 0f, (end - start).magnitude, layerMask, triggers).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, triggers);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, triggers), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = Cast(origin, direction, radius, maxDistance, layerMask, triggers);
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        /// <summary>The capsule sweeps as the sphere round its middle, grown to its half length.</summary>
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(Cast((point1 + point2) * 0.5f, direction, radius + (point1 - point2).magnitude * 0.5f, maxDistance, layerMask, triggers), results);

        static bool Overlaps(Collider c, Bounds box) =>
            c.SphereAt(c.transform.position, c.transform.rotation, out var center, out var r)
                ? (box.ClosestPoint(center) - center).sqrMagnitude <= r * r
                : c.bounds.Intersects(box);

        static bool Overlaps(Collider c, Vector3 center, float radius) =>
            c.SphereAt(c.transform.position, c.transform.rotation, out var other, out var r)
                ? (other - center).magnitude <= r + radius
                : (c.bounds.ClosestPoint(center) - center).sqrMagnitude <= radius * radius;

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Colliders(layerMask, triggers).Any(c => Overlaps(c, position, radius));

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(Colliders(layerMask, triggers).Where(c => Overlaps(c, position, radius)).ToList(), results);

        /// <summary>
        /// The capsule is tested as the box around both end points grown by the radius; Unity tests
        /// the true capsule.
        /// </summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers)
        {
            var box = new Bounds((point0 + point1) * 0.5f, Vector3.zero);
            box.Encapsulate(point0);
            box.Encapsulate(point1);
            box.extents += Vector3.one * radius;
            return Fill(Colliders(layerMask, triggers).Where(c => Overlaps(c, box)).ToList(), results);
        }

        /// <summary>Whether the two shapes, at the given poses, overlap; the way out and depth of the first.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            var a = colliderA.BoundsAt(positionA, rotationA);
            var b = colliderB.BoundsAt(positionB, rotationB);
            bool overlap;
            if (colliderA.SphereAt(positionA, rotationA, out var ca, out var ra))
                overlap = (b.ClosestPoint(ca) - ca).sqrMagnitude < ra * ra;
            else if (colliderB.SphereAt(positionB, rotationB, out var cb, out var rb))
                overlap = (a.ClosestPoint(cb) - cb).sqrMagnitude < rb * rb;
            else overlap = a.Intersects(b);
            if (!overlap) return false;
            // Direction and depth come from the two boxes' centres and the diagonal of their
            // summed extents; Unity returns the shortest way out and its depth.
            var gap = a.center - b.center;
            direction = gap.sqrMagnitude > 1e-9f ? gap.normalized : Vector3.up;
            distance = (a.extents + b.extents).magnitude - gap.magnitude;
            return true;
        }

        /// <summary>Each frame, every enabled trigger collider tells its object's behaviours about each solid collider inside it.</summary>
        internal static void SendTriggerStay()
        {
            var all = Colliders(-1, QueryTriggerInteraction.Collide).ToArray();
            foreach (var trigger in all.Where(c => c.isTrigger))
            {
                var zone = trigger.bounds;
                // Only the trigger's own enabled behaviours get the call here, and no Rigidbody is
                // needed. Unity sends OnTriggerStay to both objects, only when a Rigidbody is
                // involved, and to disabled behaviours too.
                foreach (var other in all)
                    if (!other.isTrigger && other.gameObject != trigger.gameObject && Overlaps(other, zone))
                        foreach (var behaviour in trigger.gameObject.components.OfType<MonoBehaviour>().Where(b => b && b.enabled).ToArray())
                            Engine.Call(behaviour, "OnTriggerStay", other);
            }
        }
    }
}
