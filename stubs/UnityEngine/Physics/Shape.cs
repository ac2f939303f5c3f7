// Stand-in for the Unity engine: world-space collider shapes and the geometry the physics queries use.
using System;

namespace UnityEngine
{
    internal enum ShapeKind { Sphere, Capsule, Box }

    // Sphere: A = centre. Capsule: segment A-B with radius R. Box: centre A, orientation Rot, half extents Half.
    internal struct Shape
    {
        public ShapeKind Kind;
        public Vector3 A, B, Half;
        public float R;
        public Quaternion Rot;

        public static Shape Sphere(Vector3 c, float r) => new Shape { Kind = ShapeKind.Sphere, A = c, B = c, R = r, Rot = Quaternion.identity };
        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { Kind = ShapeKind.Capsule, A = a, B = b, R = r, Rot = Quaternion.identity };
        public static Shape Box(Vector3 c, Quaternion rot, Vector3 half) => new Shape { Kind = ShapeKind.Box, A = c, Rot = rot, Half = half };

        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        // Closest point of the solid to p (p itself when inside).
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (Kind == ShapeKind.Box)
            {
                Quaternion inv = Quaternion.Inverse(Rot);
                Vector3 l = inv * (p - A);
                l = new Vector3(Mathf.Clamp(l.x, -Half.x, Half.x), Mathf.Clamp(l.y, -Half.y, Half.y), Mathf.Clamp(l.z, -Half.z, Half.z));
                return A + Rot * l;
            }
            Vector3 s = Kind == ShapeKind.Sphere ? A : OnSegment(A, B, p);
            Vector3 d = p - s;
            float m = d.magnitude;
            return m <= R ? p : s + d * (R / m);
        }

        public float Distance(Vector3 p) => (p - ClosestPoint(p)).magnitude;

        // Smallest distance from the solid to segment a-b (distance to a convex set is convex along a line).
        public float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onSegment)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 48 && hi - lo > 1e-5f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.Lerp(a, b, m1)) <= Distance(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
            }
            onSegment = Vector3.Lerp(a, b, (lo + hi) * 0.5f);
            return Distance(onSegment);
        }

        public bool Overlaps(Shape o)
        {
            if (o.Kind == ShapeKind.Sphere) return Distance(o.A) <= o.R;
            if (o.Kind == ShapeKind.Capsule) return SegmentDistance(o.A, o.B, out _) <= o.R;
            if (Kind != ShapeKind.Box) return o.Overlaps(this);
            return BoxesOverlap(this, o);
        }

        static bool BoxesOverlap(Shape p, Shape q)
        {
            Vector3[] pa = { p.Rot * Vector3.right, p.Rot * Vector3.up, p.Rot * Vector3.forward };
            Vector3[] qa = { q.Rot * Vector3.right, q.Rot * Vector3.up, q.Rot * Vector3.forward };
            Vector3 t = q.A - p.A;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? pa[i] : i < 6 ? qa[i - 3] : Vector3.Cross(pa[(i - 6) / 3], qa[(i - 6) % 3]);
                if (axis.sqrMagnitude < 1e-10f) continue;
                float rp = p.Half.x * Mathf.Abs(Vector3.Dot(pa[0], axis)) + p.Half.y * Mathf.Abs(Vector3.Dot(pa[1], axis)) + p.Half.z * Mathf.Abs(Vector3.Dot(pa[2], axis));
                float rq = q.Half.x * Mathf.Abs(Vector3.Dot(qa[0], axis)) + q.Half.y * Mathf.Abs(Vector3.Dot(qa[1], axis)) + q.Half.z * Mathf.Abs(Vector3.Dot(qa[2], axis));
                if (Mathf.Abs(Vector3.Dot(t, axis)) > rp + rq) return false;
            }
            return true;
        }

        // Ray against the solid grown by radius. False when the ray starts inside or misses within max.
        public bool Cast(Vector3 o, Vector3 d, float radius, float max, out float dist, out Vector3 point, out Vector3 normal)
        {
            dist = 0f; point = Vector3.zero; normal = Vector3.zero;
            if (Distance(o) <= radius) return false;
            float t;
            if (Kind == ShapeKind.Box && radius <= 0f)
            {
                if (!RayBox(o, d, out t, out normal)) return false;
                point = o + d * t;
            }
            else if (Kind != ShapeKind.Box)
            {
                if (!RayCapsule(o, d, A, B, R + radius, out t)) return false;
                Vector3 c = o + d * t;
                Vector3 axisPoint = Kind == ShapeKind.Sphere ? A : OnSegment(A, B, c);
                normal = (c - axisPoint).normalized;
                point = axisPoint + normal * R;
            }
            else
            {
                // Sphere swept against a box: conservative advancement along the ray.
                t = 0f;
                bool hit = false;
                for (int i = 0; i < 256 && t <= max; i++)
                {
                    float gap = Distance(o + d * t) - radius;
                    if (gap <= 1e-4f) { hit = true; break; }
                    t += gap;
                }
                if (!hit) return false;
                Vector3 c = o + d * t;
                point = ClosestPoint(c);
                normal = (c - point).sqrMagnitude > 1e-12f ? (c - point).normalized : -d;
            }
            if (t < 0f || t > max) return false;
            dist = t;
            return true;
        }

        bool RayBox(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(Rot);
            Vector3 lo = inv * (o - A), ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0;
            float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(lo, i), di = Axis(ld, i), h = Axis(Half, i);
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (oi < -h || oi > h) { t = 0f; normal = Vector3.zero; return false; }
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
            }
            t = tmin;
            normal = Rot * (axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign));
            return tmin <= tmax && tmin >= 0f;
        }

        static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            float disc = b * b - cc;
            t = 0f;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            bool found = false;
            if (RaySphere(o, d, a, r, out float ta)) { t = ta; found = true; }
            if (RaySphere(o, d, b, r, out float tb) && tb < t) { t = tb; found = true; }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 axis = ab / len;
                Vector3 m = o - a;
                Vector3 dp = d - axis * Vector3.Dot(d, axis), mp = m - axis * Vector3.Dot(m, axis);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(mp, dp), qc = Vector3.Dot(mp, mp) - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / qa;
                    float along = Vector3.Dot(m + d * tc, axis);
                    if (tc >= 0f && along >= 0f && along <= len && tc < t) { t = tc; found = true; }
                }
            }
            return found;
        }
    }
}
