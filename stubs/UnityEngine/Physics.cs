// Stand-in for the engine's physics queries (UnityEngine.dll): colliders and ray casts. There is
// no simulation: RaycastAll, Raycast and Linecast test the ray against every enabled collider on an
// active object, as an oriented box (BoxCollider, and a MeshCollider by its mesh's bounds), a sphere
// or a capsule. As in the engine, a ray that starts inside a collider does not hit it.
using System;
using System.Collections.Generic;
using System.Linq;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct Ray
    {
        Vector3 _direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public struct RaycastHit
    {
        internal Collider m_collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_collider;
        public Transform transform => m_collider != null ? m_collider.transform : null;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>Where a ray (unit direction) enters the collider; false if it misses or starts inside.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0f; n = Vector3.zero; return false; }

        internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Unit(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal static bool Box(Vector3 o, Vector3 d, Vector3 center, Quaternion rot, Vector3 half, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - center), ld = inv * d;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(lo, i), di = Axis(ld, i), h = Axis(half, i);
                if (Math.Abs(di) < 1e-9f)
                {
                    if (oi < -h || oi > h) return false;
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di, side = -1f;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; side = 1f; }
                if (t1 > near) { near = t1; n = rot * (Unit(i) * side); }
                if (t2 < far) far = t2;
            }
            if (near > far || near < 0f) return false;
            t = near;
            return true;
        }

        internal static bool Sphere(Vector3 o, Vector3 d, Vector3 center, float r, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 m = o - center;
            float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - r * r;
            if (c <= 0f || b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            n = (o + d * t - center).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n) =>
            Box(o, d, transform.TransformPoint(center), transform.rotation, Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f, out t, out n);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 s = Abs(transform.lossyScale);
            return Sphere(o, d, transform.TransformPoint(center), radius * Math.Max(s.x, Math.Max(s.y, s.z)), out t, out n);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the height: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 s = Abs(transform.lossyScale);
            int k = Mathf.Clamp(direction, 0, 2);
            float r = radius * Math.Max(Axis(s, (k + 1) % 3), Axis(s, (k + 2) % 3));
            float half = Math.Max(0f, height * Axis(s, k) * 0.5f - r);
            Vector3 a = transform.rotation * Unit(k), c = transform.TransformPoint(center);
            Vector3 p0 = c - a * half, m = o - p0;
            float along = Mathf.Clamp(Vector3.Dot(m, a), 0f, 2f * half);
            if ((m - a * along).sqrMagnitude <= r * r) return false;
            bool hit = false;
            t = float.PositiveInfinity;
            // The side: the ray against the infinite cylinder, kept where it lies between the ends.
            Vector3 dp = d - a * Vector3.Dot(d, a), mp = m - a * Vector3.Dot(m, a);
            float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - r * r, disc = B * B - A * C;
            if (A > 1e-12f && disc >= 0f)
            {
                float tc = (-B - (float)Math.Sqrt(disc)) / A, at = Vector3.Dot(m + d * tc, a);
                if (tc >= 0f && at >= 0f && at <= 2f * half) { t = tc; n = (mp + dp * tc).normalized; hit = true; }
            }
            foreach (var end in new[] { p0, p0 + a * 2f * half })
                if (Sphere(o, d, end, r, out float ts, out Vector3 ns) && ts < t) { t = ts; n = ns; hit = true; }
            return hit;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool Cast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            return Box(o, d, transform.TransformPoint(b.center), transform.rotation, Abs(Vector3.Scale(b.size, transform.lossyScale)) * 0.5f, out t, out n);
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;
        const float Inf = float.PositiveInfinity;

        /// <summary>Every collider the ray enters within maxDistance, in no set order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-6f) return hits.ToArray();
            Vector3 d = direction / length;
            bool triggers = queryTriggerInteraction == Q.Collide
                || (queryTriggerInteraction == Q.UseGlobal && queriesHitTriggers);
            foreach (var c in Object.Live.OfType<Collider>().ToArray())
            {
                if (c.m_destroyed || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (c.Cast(origin, d, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { m_collider = c, point = origin + d * t, normal = n, distance = t });
            }
            return hits.ToArray();
        }

        /// <summary>The nearest hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Inf,
            int layerMask = DefaultRaycastLayers, Q queryTriggerInteraction = Q.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Whether anything lies on the segment from start to end; hitInfo is the nearest.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            Q queryTriggerInteraction = Q.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            Q queryTriggerInteraction = Q.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    }
}
