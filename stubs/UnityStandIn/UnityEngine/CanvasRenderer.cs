// Stand-in for UnityEngine.CanvasRenderer (Unity UI module): the renderer a Graphic hands its mesh to; it keeps the mesh's counts and draws nothing.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        /// <summary>Vertices and triangle indices from the graphic's last mesh rebuild.</summary>
        internal int vertexCount;
        internal int indexCount;
    }
}
