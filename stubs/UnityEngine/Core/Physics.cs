// Stand-in for Unity's physics queries: colliders (box, sphere, mesh) that rays really intersect, with
// layer masks and trigger handling. No simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's enum also has a Collide value, which this stub lacks. Here, UseGlobal always lets
    /// triggers be hit, which matches Unity with its default queriesHitTriggers setting.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    /// <summary>
    /// Unity's RaycastHit also reports normal, triangleIndex, barycentric coordinates and more.
    /// This stub fills only collider, point and distance.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IntersectRay(ray.origin, ray.direction, out float d) || d > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = d, point = ray.origin + ray.direction * d };
            return true;
        }

        // Distance along the (unit) world ray to the surface entered.
        internal virtual bool IntersectRay(Vector3 origin, Vector3 direction, out float distance)
        {
            // The base collider is never hit, so any collider type that does not override this
            // method is invisible to Raycast and RaycastNonAlloc in this stub.
            distance = 0;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool IntersectRay(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(direction);
            Vector3 half = Vector3.Scale(size, new Vector3(Math.Sign(size.x), Math.Sign(size.y), Math.Sign(size.z))) * 0.5f;
            return Physics.RayBox(o, d, center - half, center + half, out distance);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool IntersectRay(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 s = transform.lossyScale;
            float r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return Physics.RaySphere(origin, direction, transform.TransformPoint(center), r, out distance);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // Front faces only (clockwise seen from the front), as Physics.queriesHitBackfaces is off.
        internal override bool IntersectRay(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = float.MaxValue;
            if (sharedMesh == null) return false;
            Vector3[] v = sharedMesh.vertices;
            int[] tri = sharedMesh.triangles;
            bool hit = false;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 p0 = transform.TransformPoint(v[tri[i]]), p1 = transform.TransformPoint(v[tri[i + 1]]), p2 = transform.TransformPoint(v[tri[i + 2]]);
                Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
                if (Vector3.Dot(n, direction) >= 0) continue;
                if (Physics.RayTriangle(origin, direction, p0, p1, p2, out float t) && t < distance)
                {
                    distance = t;
                    hit = true;
                }
            }
            return hit;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        // Fills the buffer with up to its length of hits, in no particular order, and returns how many.
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);

        private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude == 0) return hits;
            foreach (Collider c in Object.Live<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && qti == QueryTriggerInteraction.Ignore) continue;
                if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            }
            return hits;
        }

        // ---- Shapes ----

        // Slab test. The ray must start outside the box (a ray from inside hits nothing, as in Unity).
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float distance)
        {
            distance = 0;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tNear = Math.Max(tNear, t1);
                tFar = Math.Min(tFar, t2);
                if (tNear > tFar) return false;
            }
            if (tNear < 0) return false;
            distance = tNear;
            return true;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float distance)
        {
            distance = 0;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc < 0) return false;
            float disc = b * b - cc;
            if (b > 0 || disc < 0) return false;
            distance = -b - MathF.Sqrt(disc);
            return true;
        }

        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 p0, Vector3 p1, Vector3 p2, out float t)
        {
            t = 0;
            Vector3 e1 = p1 - p0, e2 = p2 - p0, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - p0;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0 || u > 1) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0;
        }
    }
}
