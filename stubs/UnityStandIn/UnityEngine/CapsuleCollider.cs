// Stand-in for UnityEngine.CapsuleCollider: a capsule collider (radius, height, axis) in the object's local space.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The capsule runs along local X, Y or Z (direction 0, 1, 2). Its height scales with that axis and its
    /// radius with the larger of the other two, as in Unity.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 scale = transform.lossyScale;
            float[] s = { Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z) };
            int axisIndex = Math.Clamp(direction, 0, 2);
            Vector3 localAxis = Axis(axisIndex, 1f);
            float radial = Math.Max(s[(axisIndex + 1) % 3], s[(axisIndex + 2) % 3]);
            float r = Math.Abs(radius) * radial;
            float half = Math.Max(0f, Math.Abs(height) * s[axisIndex] * 0.5f - r);
            Vector3 axis = (transform.rotation * localAxis).normalized;
            Vector3 mid = transform.TransformPoint(center);
            Vector3 p0 = mid - axis * half;

            // A ray starting inside does not hit.
            Vector3 m = ray.origin - p0;
            float along = Math.Clamp(Vector3.Dot(m, axis), 0f, half * 2f);
            if ((ray.origin - (p0 + axis * along)).sqrMagnitude <= r * r) return false;

            // The capsule is the union of the two end spheres and the side of the cylinder between them;
            // the ray enters it where it first enters one of those.
            bool found = false;
            if (IntersectSphere(ray, p0, r, out float t, out Vector3 n)) { distance = t; normal = n; found = true; }
            if (IntersectSphere(ray, mid + axis * half, r, out t, out n) && (!found || t < distance)) { distance = t; normal = n; found = true; }
            Vector3 dp = ray.direction - axis * Vector3.Dot(ray.direction, axis);
            Vector3 mp = m - axis * Vector3.Dot(m, axis);
            float a = Vector3.Dot(dp, dp);
            if (a > 1e-12f)
            {
                float b = Vector3.Dot(dp, mp);
                float c = Vector3.Dot(mp, mp) - r * r;
                float disc = b * b - a * c;
                if (disc >= 0f)
                {
                    t = (-b - (float)Math.Sqrt(disc)) / a;
                    float h = Vector3.Dot(m + ray.direction * t, axis);
                    if (t >= 0f && h >= 0f && h <= half * 2f && (!found || t < distance))
                    {
                        distance = t;
                        normal = (ray.GetPoint(t) - (p0 + axis * h)).normalized;
                        found = true;
                    }
                }
            }
            return found && distance <= maxDistance;
        }
    }
}
