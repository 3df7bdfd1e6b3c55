// Stand-in for UnityEngine.BoxCollider: a box collider given by center and size in the object's local space.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            return IntersectLocalBox(ray, center, size, maxDistance, out distance, out normal);
        }
    }
}
