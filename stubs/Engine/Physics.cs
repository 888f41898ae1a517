// Stand-in for the Unity engine's physics queries over the scene's colliders, so the mod runs here.
// Every collider is its world box (bounds); spheres and capsules also answer overlaps by their round
// shape, so plants set apart by their radius don't touch at the box's corners.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each query scans all enabled colliders of live objects on the masked layers. Nothing moves
    /// or collides on its own.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    /// <summary>
    /// Empty here: there is no simulation, so nothing falls or is pushed, unlike with a Unity
    /// Rigidbody.
    /// </summary>
    public class Rigidbody : Component { }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public abstract Bounds bounds { get; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Uses the box for every shape. Unity returns the nearest point on the actual sphere,
        /// capsule or mesh.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!bounds.IntersectRay(ray, out var d, out var n) || d > maxDistance || bounds.Contains(ray.origin))
                return false;
            hit = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = this };
            return true;
        }

        /// <summary>The round part: a segment and a radius, where the shape has one.</summary>
        internal virtual bool Round(out Vector3 a, out Vector3 b, out float radius) { a = b = default; radius = 0; return false; }

        /// <summary>Box corners of a local box, carried into the world.</summary>
        protected Bounds World(Vector3 center, Vector3 size)
        {
            var result = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (var i = 0; i < 8; i++)
                result.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size / 2,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return result;
        }

        protected float Scaled(float r)
        {
            var s = transform.lossyScale;
            return r * Mathf.Max(Math.Abs(s.x), Math.Abs(s.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => World(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        /// <summary>
        /// The radius grows with the larger of the x and z scales only. Unity scales a sphere's
        /// radius by the largest of all three axes.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * Scaled(radius) * 2);

        internal override bool Round(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = transform.TransformPoint(center);
            r = Scaled(radius);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        public override Bounds bounds
        {
            get
            {
                var r = Scaled(radius);
                // The capsule always stands along world Y, and its box ignores rotation. Unity's
                // capsule has a direction axis and turns with the transform.
                var h = Math.Max(height * Math.Abs(transform.lossyScale.y), 2 * r);
                return new Bounds(transform.TransformPoint(center), new Vector3(2 * r, h, 2 * r));
            }
        }

        internal override bool Round(out Vector3 a, out Vector3 b, out float r)
        {
            var box = bounds;
            r = box.extents.x;
            a = box.center - Vector3.up * (box.extents.y - r);
            b = box.center + Vector3.up * (box.extents.y - r);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public override Bounds bounds => sharedMesh != null ? World(sharedMesh.bounds.center, sharedMesh.bounds.size) : new Bounds(transform.position, Vector3.zero);
    }

    public struct LayerMask
    {
        /// <summary>The layer names the game uses, by number.</summary>
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["Water"] = 4, ["UI"] = 5, ["character"] = 9, ["piece"] = 10, ["terrain"] = 11,
            ["item"] = 12, ["piece_nonsolid"] = 13, ["static_solid"] = 15, ["Default_small"] = 16, ["vehicle"] = 28,
        };

        /// <summary>
        /// Layer names come from this fixed table, not from the project's settings as in Unity.
        /// </summary>
        public static int NameToLayer(string name) => Layers.TryGetValue(name, out var n) ? n : -1;

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(n => n >= 0).Aggregate(0, (mask, n) => mask | 1 << n);
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0
                            && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>Every collider the ray enters within the distance; one it starts inside isn't hit.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, triggers))
                if (c.Raycast(ray, out var hit, maxDistance))
                    hits.Add(hit);
            return hits.ToArray();
        }

        /// <summary>The ray against the boxes widened by the radius; one the sphere starts in is hit at 0 with no point.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, triggers))
            {
                var box = c.bounds;
                box.Expand(radius * 2);
                if (!box.IntersectRay(ray, out var d, out var n) || d > maxDistance)
                    continue;
                var inside = box.Contains(origin);
                hits.Add(new RaycastHit
                {
                    collider = c, distance = inside ? 0 : d, normal = inside ? -ray.direction : n,
                    point = inside ? Vector3.zero : c.bounds.ClosestPoint(ray.GetPoint(d)),
                });
            }
            return hits.ToArray();
        }

        /// <summary>The colliders within the radius of the segment from point0 to point1.</summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var count = 0;
            foreach (var c in Colliders(layerMask, triggers))
            {
                if (count == results.Length) break;
                if (Distance(point0, point1, c) <= radius)
                    results[count++] = c;
            }
            return count;
        }

        /// <summary>How far a segment passes from a collider: from its round part where it has one, else its box.</summary>
        internal static float Distance(Vector3 a, Vector3 b, Collider c)
        {
            if (c.Round(out var p, out var q, out var r))
                return Math.Max(0, Nearest(t => Nearest(s => Vector3.Distance(Lerp(a, b, t), Lerp(p, q, s)))) - r);
            var box = c.bounds;
            return Nearest(t => { var at = Lerp(a, b, t); return Vector3.Distance(at, box.ClosestPoint(at)); });
        }

        private static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        /// <summary>The least of a convex function over [0, 1].</summary>
        private static float Nearest(Func<float, float> f)
        {
            float lo = 0, hi = 1;
            for (var i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (f(m1) <= f(m2)) hi = m2; else lo = m1;
            }
            return f((lo + hi) / 2);
        }
    }
}
