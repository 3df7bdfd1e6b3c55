// Stand-in for UnityEngine.SphereCollider: a sphere collider, its radius scaled by the object's largest scale axis.
using System;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 scale = transform.lossyScale;
            float worldRadius = Math.Abs(radius) * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            return IntersectSphere(ray, transform.TransformPoint(center), worldRadius, out distance, out normal)
                && distance <= maxDistance;
        }
    }
}
