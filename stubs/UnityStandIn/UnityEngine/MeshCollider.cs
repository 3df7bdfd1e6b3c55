// Stand-in for UnityEngine.MeshCollider: a mesh collider, hit by raycasts as the box of its mesh's bounds.
namespace UnityEngine
{
    /// <summary>
    /// The stand-in has no mesh geometry: raycasts treat the collider as the local box of the mesh's bounds,
    /// which GameObject.CreatePrimitive sets for its quad. A MeshCollider added otherwise has an empty box.
    /// </summary>
    public class MeshCollider : Collider
    {
        internal Vector3 boundsCenter = Vector3.zero;
        internal Vector3 boundsSize = Vector3.zero;

        internal override bool IntersectRay(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            if (boundsSize == Vector3.zero)
            {
                distance = 0f;
                normal = Vector3.zero;
                return false;
            }
            return IntersectLocalBox(ray, boundsCenter, boundsSize, maxDistance, out distance, out normal);
        }
    }
}
