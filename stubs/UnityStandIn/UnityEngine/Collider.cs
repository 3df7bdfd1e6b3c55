// Stand-in for UnityEngine.Collider: the base of the shapes that physics raycasts hit.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A shape on a GameObject. Raycasts hit it while it is enabled and its object is active; a ray that
    /// starts inside the shape does not hit it (as in Unity).
    /// </summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>Where the ray (unit direction) first enters the shape within maxDistance; false if it does not.</summary>
        internal virtual bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        /// <summary>A box given in the collider's local space (center, size), scaled and turned with the transform.</summary>
        internal bool IntersectLocalBox(Ray ray, Vector3 center, Vector3 size, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Transform t = transform;
            // The ray in local space; t stays in world units because the world direction has length 1.
            Vector3 origin = t.InverseTransformPoint(ray.origin);
            Vector3 direction = t.InverseTransformPoint(ray.origin + ray.direction) - origin;
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] c = { center.x, center.y, center.z };
            float[] h = { Math.Abs(size.x) * 0.5f, Math.Abs(size.y) * 0.5f, Math.Abs(size.z) * 0.5f };
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float min = c[axis] - h[axis];
                float max = c[axis] + h[axis];
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < min || o[axis] > max) return false;
                    continue;
                }
                float t1 = (min - o[axis]) / d[axis];
                float t2 = (max - o[axis]) / d[axis];
                float near = Math.Min(t1, t2);
                float far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    enterAxis = axis;
                    enterSign = d[axis] > 0f ? -1f : 1f;
                }
                exit = Math.Min(exit, far);
            }
            if (enterAxis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            Vector3 scale = t.lossyScale;
            float[] s = { scale.x, scale.y, scale.z };
            Vector3 localNormal = Axis(enterAxis, enterSign * Math.Sign(s[enterAxis]));
            distance = enter;
            normal = (t.rotation * localNormal).normalized;
            return true;
        }

        /// <summary>The vector with the value on axis 0 (X), 1 (Y) or 2 (Z) and zero elsewhere.</summary>
        internal static Vector3 Axis(int axis, float value)
        {
            return axis == 0 ? new Vector3(value, 0f, 0f) : axis == 1 ? new Vector3(0f, value, 0f) : new Vector3(0f, 0f, value);
        }

        /// <summary>Where a ray (unit direction) starting outside the sphere enters it; false if it misses or starts inside.</summary>
        internal static bool IntersectSphere(Ray ray, Vector3 center, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 m = ray.origin - center;
            float c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f) return false;
            float b = Vector3.Dot(m, ray.direction);
            float disc = b * b - c;
            if (b > 0f || disc < 0f) return false;
            distance = -b - (float)Math.Sqrt(disc);
            normal = (ray.GetPoint(distance) - center).normalized;
            return true;
        }
    }
}
