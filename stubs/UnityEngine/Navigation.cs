// Stand-in for Unity's navigation (UnityEngine.AI): a flat walkable floor that the host's level
// defines, SamplePosition snapping onto it, straight paths, and agents that walk their path each
// frame with their speed and acceleration, turning toward their heading.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance,
        GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance,
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
        public int mask;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        Vector3[] points = Array.Empty<Vector3>();

        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        internal void Set(Vector3[] route, NavMeshPathStatus result) { points = route; status = result; }

        public int GetCornersNonAlloc(Vector3[] results)
        {
            var n = Math.Min(points.Length, results.Length);
            Array.Copy(points, results, n);
            return n;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly List<Bounds> floors = new();

        /// <summary>The host's level declares its walkable floor, a flat rectangle at the box's bottom.</summary>
        public static void AddFloor(Vector3 min, Vector3 max)
        {
            var box = new Bounds((min + max) * 0.5f, Vector3.zero);
            box.Encapsulate(min);
            box.Encapsulate(max);
            floors.Add(box);
        }

        public static void Clear() => floors.Clear();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            var best = float.PositiveInfinity;
            foreach (var floor in floors)
            {
                var point = new Vector3(Mathf.Clamp(sourcePosition.x, floor.min.x, floor.max.x), floor.min.y,
                    Mathf.Clamp(sourcePosition.z, floor.min.z, floor.max.z));
                var distance = Vector3.Distance(point, sourcePosition);
                if (distance > maxDistance || distance >= best) continue;
                best = distance;
                hit = new NavMeshHit { position = point, distance = distance, hit = true, mask = 1 };
            }
            return hit.hit;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        /// <summary>A straight path; partial when the target lies off the floor.</summary>
        internal static bool CalculatePath(Vector3 source, Vector3 target, NavMeshPath path)
        {
            if (!SamplePosition(source, out var from, 0.5f, AllAreas) || !SamplePosition(target, out var to, 100f, AllAreas))
            {
                path.Set(Array.Empty<Vector3>(), NavMeshPathStatus.PathInvalid);
                return false;
            }
            path.Set(new[] { from.position, to.position }, to.distance < 0.5f ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial);
            return true;
        }
    }

    /// <summary>
    /// Only fields. The paths and agents in this stub never consult obstacles, whereas in Unity
    /// agents steer around them and carving obstacles reshape paths.
    /// </summary>
    public sealed class NavMeshObstacle : Behaviour
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float acceleration = 8f;
        public float stoppingDistance;
        public float radius = 0.5f;
        public float height = 2f;
        public int areaMask = -1;
        public int agentTypeID;
        /// <summary>
        /// Step never reads radius, priority or avoidance type, so agents here pass through one
        /// another; Unity's agents avoid each other.
        /// </summary>
        public int avoidancePriority = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool autoBraking = true;
        public bool updateRotation = true;

        readonly NavMeshPath route = new();
        int corner;
        bool stopped;

        public Vector3 velocity { get; set; }
        public Vector3 destination { get; private set; }
        public bool hasPath { get; private set; }
        /// <summary>
        /// Paths are computed at once inside SetDestination, so this is never true; in Unity a path
        /// can still be pending for some frames after the call.
        /// </summary>
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => route.status;
        public bool isStopped { get => stopped; set => stopped = value; }

        public bool isOnNavMesh =>
            enabled && gameObject.activeInHierarchy && NavMesh.SamplePosition(transform.position, out var hit, 0.25f, areaMask);

        public Vector3 desiredVelocity
        {
            get
            {
                if (!hasPath || stopped) return Vector3.zero;
                var gap = route.corners[corner] - transform.position;
                gap.y = 0f;
                return gap.sqrMagnitude < 1e-6f ? Vector3.zero : gap.normalized * speed;
            }
        }

        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                var corners = route.corners;
                var total = Vector3.Distance(transform.position, corners[corner]);
                for (var i = corner + 1; i < corners.Length; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
                return total;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError($"{name}: SetDestination can only be called on an active agent placed on a NavMesh.");
                return false;
            }
            // A single straight segment from the nearest floor point to the target's floor point.
            // Unity routes around unwalkable gaps; here nothing in between is checked.
            if (!NavMesh.CalculatePath(transform.position, target, route)) return false;
            destination = target;
            corner = 1;
            hasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            isOnNavMesh && NavMesh.CalculatePath(transform.position, targetPosition, path);

        public void ResetPath()
        {
            hasPath = false;
            route.Set(Array.Empty<Vector3>(), NavMeshPathStatus.PathInvalid);
        }

        /// <summary>Displaces the agent directly, kept on the floor.</summary>
        public void Move(Vector3 offset)
        {
            if (NavMesh.SamplePosition(transform.position + offset, out var hit, 5f, areaMask)) transform.position = hit.position;
        }

        /// <summary>One frame of walking: reach the speed at the acceleration, follow the corners, face the heading while steering a path.</summary>
        internal void Step(float deltaTime)
        {
            if (!isOnNavMesh)
            {
                if (NavMesh.SamplePosition(transform.position, out var snap, 2f, areaMask)) transform.position = snap.position;
                return;
            }
            var wanted = desiredVelocity;
            if (wanted != Vector3.zero && autoBraking)
                wanted = wanted.normalized * Mathf.Min(speed, Mathf.Sqrt(2f * Mathf.Max(0.1f, acceleration) * remainingDistance));
            velocity = Vector3.MoveTowards(velocity, wanted, acceleration * deltaTime);
            var step = velocity * deltaTime;
            if (hasPath && !stopped)
            {
                var target = route.corners[corner];
                var gap = target - transform.position;
                gap.y = 0f;
                if (gap.magnitude <= Mathf.Max(step.magnitude, 0.05f) + stoppingDistance)
                {
                    transform.position = new Vector3(target.x, transform.position.y, target.z);
                    step = Vector3.zero;
                    if (++corner >= route.corners.Length) { hasPath = false; velocity = Vector3.zero; }
                }
            }
            Move(step);
            var heading = new Vector3(velocity.x, 0f, velocity.z);
            if (updateRotation && hasPath && !stopped && heading.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(heading), angularSpeed * deltaTime);
        }
    }
}
