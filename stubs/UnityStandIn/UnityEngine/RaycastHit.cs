// Stand-in for UnityEngine.RaycastHit: where a physics ray met a collider.
namespace UnityEngine
{
    public struct RaycastHit
    {
        private Collider hitCollider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            hitCollider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        /// <summary>The world point where the ray met the collider's surface.</summary>
        public Vector3 point { get; set; }
        /// <summary>The surface's world normal at the point.</summary>
        public Vector3 normal { get; set; }
        /// <summary>From the ray's origin to the point.</summary>
        public float distance { get; set; }
        public Collider collider => hitCollider;
    }
}
