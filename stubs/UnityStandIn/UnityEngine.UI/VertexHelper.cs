// Stand-in for UnityEngine.UI.VertexHelper (Unity UI package): collects the vertices and triangles a Graphic builds.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;

        public int currentIndexCount => indices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        /// <summary>
        /// Leaves the normal and tangent at UIVertex's defaults, unlike Unity, whose three-argument
        /// AddVert fills in a default normal and tangent.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }

        public void Dispose() => Clear();
    }
}
