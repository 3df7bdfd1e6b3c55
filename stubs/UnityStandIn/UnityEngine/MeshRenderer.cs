// Stand-in for UnityEngine.MeshRenderer: shows the MeshFilter's mesh (inert: nothing is drawn); bounds from that mesh.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
        internal override bool TryGetLocalBounds(out Bounds local)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            local = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }
}
