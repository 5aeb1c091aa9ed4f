// Stand-in for the engine's physics queries (UnityEngine.dll): colliders and ray casts. There is
// no simulation: RaycastAll, Raycast and Linecast test the ray against every enabled collider on an
// active object, as an oriented box (BoxCollider, and a MeshCollider by its mesh's bounds) or a
// sphere. As in the engine, a ray that starts inside a collider does not hit it.
using System;
using System.Collections.Generic;
using System.Linq;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>
    /// Holds only the collider, point and distance; Unity's RaycastHit also gives the surface
    /// normal, transform, rigidbody and more, none of which exist here.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_collider;
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider => m_collider;
    }

    /// <summary>
    /// Has no members in this stub, unlike Unity's Rigidbody with its mass, velocity and forces,
    /// and no raycast here looks at it.
    /// </summary>
    public class Rigidbody : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>Where a ray (unit direction) enters the collider; false if it misses or starts inside.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, out float t) { t = 0f; return false; }

        internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal static bool Box(Vector3 o, Vector3 d, Vector3 center, Quaternion rot, Vector3 half, out float t)
        {
            t = 0f;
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
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > near) near = t1;
                if (t2 < far) far = t2;
            }
            if (near > far || near < 0f) return false;
            t = near;
            return true;
        }

        internal static bool Sphere(Vector3 o, Vector3 d, Vector3 center, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - center;
            float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - r * r;
            if (c <= 0f || b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Cast(Vector3 o, Vector3 d, out float t) =>
            Box(o, d, transform.TransformPoint(center), transform.rotation, Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f, out t);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool Cast(Vector3 o, Vector3 d, out float t)
        {
            Vector3 s = Abs(transform.lossyScale);
            return Sphere(o, d, transform.TransformPoint(center), radius * Math.Max(s.x, Math.Max(s.y, s.z)), out t);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool Cast(Vector3 o, Vector3 d, out float t)
        {
            t = 0f;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            return Box(o, d, transform.TransformPoint(b.center), transform.rotation, Abs(Vector3.Scale(b.size, transform.lossyScale)) * 0.5f, out t);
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
                if (c.Cast(origin, d, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { m_collider = c, point = origin + d * t, distance = t });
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

        /// <summary>Whether anything lies on the segment from start to end; hitInfo is the nearest.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            Q queryTriggerInteraction = Q.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
    }
}
