// Stand-in for Unity's physics queries: rigidbodies keep their state, colliders report world bounds,
// and raycasts test the live, enabled colliders (boxes in their own space, others by their bounds).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores state only: no gravity, forces or collisions are simulated, unlike Unity's physics.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger;
        /// <summary>
        /// A zero-size box at the transform's position, so a plain Collider is hit only by rays
        /// through that point; in Unity the bounds enclose the collider's actual shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Entry distance along the ray, or false when the ray misses or starts inside.
        internal virtual bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            normal = -ray.direction;
            return Physics.Slab(ray.origin, ray.direction, bounds.min, bounds.max, out distance, out int axis, out float side) && Physics.Face(axis, side, out normal);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => Renderer.WorldBounds(transform.localToWorldMatrix, new Bounds(center, size));

        // Cast in the box's own space, so rotated and scaled boxes are hit exactly.
        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            var box = new Bounds(center, size);
            if (!Physics.Slab(toLocal.MultiplyPoint3x4(ray.origin), toLocal.MultiplyVector(ray.direction), box.min, box.max, out distance, out int axis, out float side)) return false;
            Physics.Face(axis, side, out Vector3 n);
            normal = new Vector3(toLocal.m00 * n.x + toLocal.m10 * n.y + toLocal.m20 * n.z, toLocal.m01 * n.x + toLocal.m11 * n.y + toLocal.m21 * n.z, toLocal.m02 * n.x + toLocal.m12 * n.y + toLocal.m22 * n.z).normalized;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static bool queriesHitTriggers = true;
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && (queryTriggerInteraction == QueryTriggerInteraction.Ignore || queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers)) continue;
                if (!c.Cast(ray, out float d, out Vector3 n) || d > maxDistance || found && d >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d), normal = n };
                found = true;
            }
            return found;
        }

        // Slab test of origin + t * dir against an axis-aligned box; t is in units of dir.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out int axis, out float side)
        {
            double tmin = double.NegativeInfinity, tmax = double.PositiveInfinity;
            t = 0f; axis = 0; side = -1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                double t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; side = s; }
                tmax = System.Math.Min(tmax, t2);
            }
            if (tmax < tmin || tmin < 0) return false;
            t = (float)tmin;
            return true;
        }

        internal static bool Face(int axis, float side, out Vector3 normal)
        {
            normal = Vector3.zero;
            normal[axis] = side;
            return true;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
