// Stand-in for UnityEngine.Physics: raycasts against the enabled colliders of active objects (no simulation).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Queries test the box, sphere, capsule and mesh-bounds colliders there are now, filtered by the layer
    /// mask (1 &lt;&lt; gameObject.layer) and, for triggers, by QueryTriggerInteraction (UseGlobal hits triggers).
    /// </summary>
    public static class Physics
    {
        /// <summary>Every layer but Ignore Raycast (2).</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);

        private const bool QueriesHitTriggers = true;

        /// <summary>The nearest hit along the ray within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>Fills results with the hits, nearest first, up to its length; returns how many it stored.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            int count = System.Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        // All hits, nearest first.
        private static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            bool hitTriggers = query == QueryTriggerInteraction.UseGlobal ? QueriesHitTriggers : query != QueryTriggerInteraction.Ignore;
            var unitRay = new Ray(ray.origin, ray.direction.normalized);
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if (collider.isTrigger && !hitTriggers) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.IntersectRay(unitRay, maxDistance, out float distance, out Vector3 normal))
                {
                    hits.Add(new RaycastHit(collider, unitRay.GetPoint(distance), normal, distance));
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
