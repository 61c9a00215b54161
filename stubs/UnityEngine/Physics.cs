// Stand-in for the Unity engine's physics queries: Raycast and CheckSphere test the solid
// axis-aligned boxes that the example host adds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        private static readonly List<(Vector3 Min, Vector3 Max)> Boxes = new List<(Vector3, Vector3)>();

        /// <summary>Adds a solid box by centre and size.</summary>
        public static void AddBox(Vector3 center, Vector3 size)
        {
            Vector3 half = size * 0.5f;
            Boxes.Add((center - half, center + half));
        }

        /// <summary>
        /// The layerMask and queryTriggerInteraction arguments are ignored here and in CheckSphere,
        /// so every box counts, unlike Unity, which filters by layer.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.PositiveInfinity;
            foreach (var box in Boxes)
            {
                if (RayBox(origin, dir, box.Min, box.Max, out float t) && t <= maxDistance && t < best)
                {
                    best = t;
                }
            }
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            // The normal here is always the reversed ray direction, unlike Unity, which reports
            // the normal of the face that was hit; a ray that starts inside a box hits it at
            // distance zero, whereas Unity skips that collider.
            hitInfo = new RaycastHit { point = origin + dir * best, distance = best, normal = -dir };
            return true;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var box in Boxes)
            {
                float dx = Math.Max(box.Min.x - position.x, Math.Max(0f, position.x - box.Max.x));
                float dy = Math.Max(box.Min.y - position.y, Math.Max(0f, position.y - box.Max.y));
                float dz = Math.Max(box.Min.z - position.z, Math.Max(0f, position.z - box.Max.z));
                if (dx * dx + dy * dy + dz * dz <= radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Slab test: the distance along the ray where it enters the box.</summary>
        private static bool RayBox(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max, out float t)
        {
            float near = 0f;
            float far = float.PositiveInfinity;
            t = 0f;
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { dir.x, dir.y, dir.z };
            float[] lo = { min.x, min.y, min.z };
            float[] hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i];
                float t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far)
                {
                    return false;
                }
            }
            t = near;
            return true;
        }
    }
}
