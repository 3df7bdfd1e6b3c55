// Stand-in for UnityEngine.GameObject.CreatePrimitive: a new object with a mesh filter, a mesh renderer and the shape's collider.
namespace UnityEngine
{
    public partial class GameObject
    {
        /// <summary>
        /// A new active object named after the shape, with MeshFilter, MeshRenderer and the collider Unity gives
        /// that shape (unit sizes: cube 1, sphere 0.5 radius, capsule and cylinder 0.5 radius and 2 high, quad 1x1).
        /// The stand-in has no built-in meshes: the filter gets an empty mesh named after the shape.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var gameObject = new GameObject(type.ToString());
            gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            gameObject.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    gameObject.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    gameObject.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    gameObject.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Quad:
                    MeshCollider quad = gameObject.AddComponent<MeshCollider>();
                    quad.boundsSize = new Vector3(1f, 1f, 0f);
                    break;
            }
            return gameObject;
        }
    }
}
