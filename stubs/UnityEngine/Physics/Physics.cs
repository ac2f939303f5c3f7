// Stand-in for the Unity engine: physics queries answered geometrically against the live colliders in the scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        private Collider _collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            _collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
        /// <summary>
        /// This stub always gives the collider's transform; Unity gives the attached rigidbody's
        /// transform when there is one.
        /// </summary>
        public Transform transform => _collider != null ? _collider.transform : null;
        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);
        internal const int AllLayers = -1;
        /// <summary>
        /// Gravity here is a fixed constant with no public setter, unlike Unity's Physics.gravity,
        /// which scripts can change at run time.
        /// </summary>
        internal static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();
        private static readonly List<RaycastHit> HitScratch = new List<RaycastHit>();

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            // UseGlobal always counts triggers here, whereas Unity follows
            // Physics.queriesHitTriggers, which only defaults to true.
            bool triggers = query == QueryTriggerInteraction.Collide || query == QueryTriggerInteraction.UseGlobal;
            foreach (Collider c in Collider.Scene())
            {
                if (!c.Live || (c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        // Every hit of a ray (radius 0) or a swept sphere; initial overlaps come back at distance 0 when asked for.
        private static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query, bool initialOverlaps)
        {
            HitScratch.Clear();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 0.5f || maxDistance < 0f) return HitScratch;
            foreach (Collider c in Candidates(layerMask, query))
            {
                Shape s = c.WorldShape();
                if (s.Cast(origin, d, radius, maxDistance, out float dist, out Vector3 p, out Vector3 n))
                {
                    HitScratch.Add(new RaycastHit(c, p, n, dist));
                }
                else if (initialOverlaps && radius > 0f && s.Distance(origin) <= radius)
                {
                    HitScratch.Add(new RaycastHit(c, Vector3.zero, -d, 0f));
                }
            }
            // Hits are sorted nearest first, so a NonAlloc array too small for them all keeps the
            // closest; Unity returns such hits in no guaranteed order.
            HitScratch.Sort((a, b) => a.distance.CompareTo(b.distance));
            return HitScratch;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            return Raycast(start, delta, out hitInfo, delta.magnitude, layerMask, queryTriggerInteraction);
        }

        private static int Overlap(Shape probe, Collider[] results, int layerMask, QueryTriggerInteraction query)
        {
            int n = 0;
            foreach (Collider c in Candidates(layerMask, query))
            {
                if (n >= results.Length) break;
                if (c.WorldShape().Overlaps(probe)) results[n++] = c;
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(Shape.Sphere(position, radius), results, layerMask, queryTriggerInteraction);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(Shape.Capsule(point0, point1, radius), results, layerMask, queryTriggerInteraction);
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Shape probe = Shape.Box(center, orientation, Collider.Abs(halfExtents));
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.WorldShape().Overlaps(probe)) return true;
            }
            return false;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                Ignored.Add((collider1, collider2));
                Ignored.Add((collider2, collider1));
            }
            else
            {
                Ignored.Remove((collider1, collider2));
                Ignored.Remove((collider2, collider1));
            }
        }

        internal static bool IsIgnored(Collider a, Collider b) => Ignored.Contains((a, b));
    }
}
