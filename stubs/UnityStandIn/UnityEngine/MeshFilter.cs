// Stand-in for UnityEngine.MeshFilter: the mesh a MeshRenderer shows.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
