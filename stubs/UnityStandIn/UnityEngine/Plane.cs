// Stand-in for UnityEngine.Plane: an infinite plane (normal, distance) with ray casts.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Plane
    {
        [SerializeField] Vector3 m_Normal;
        [SerializeField] float m_Distance;

        /// <summary>The plane through inPoint facing inNormal.</summary>
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        /// <summary>Where the ray meets the plane. False when parallel or when the plane is behind the ray's origin
        /// (then enter is negative or 0).</summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, m_Normal);
            float toPlane = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Mathf.Approximately(along, 0f))
            {
                enter = 0f;
                return false;
            }
            enter = toPlane / along;
            return enter > 0f;
        }

        public override string ToString() => "(normal:" + m_Normal.ToString() + ", distance:" + m_Distance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
