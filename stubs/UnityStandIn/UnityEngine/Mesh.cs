// Stand-in for UnityEngine.Mesh: vertices, triangles, sub-meshes and blend shape names, kept; bounds and normals computed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verticesValue = new Vector3[0];
        private Vector3[] normalsValue = new Vector3[0];
        private Vector2[] uvValue = new Vector2[0];
        private Color[] colorsValue = new Color[0];
        private int[] indices = new int[0];
        private readonly List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor>();
        private readonly List<string> blendShapeNames = new List<string>();

        public Mesh() { }

        public Bounds bounds { get; set; }

        public int vertexCount { get { return verticesValue.Length; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])verticesValue.Clone(); }
            set { verticesValue = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalsValue.Clone(); }
            set { normalsValue = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvValue.Clone(); }
            set { uvValue = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])colorsValue.Clone(); }
            set { colorsValue = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        /// <summary>The indices of every sub-mesh in order; setting it makes one sub-mesh and recalculates bounds, as Unity does.</summary>
        public int[] triangles
        {
            get { return (int[])indices.Clone(); }
            set
            {
                int[] source = value ?? new int[0];
                foreach (int i in source)
                {
                    if (i < 0 || i >= verticesValue.Length) throw new ArgumentException("Mesh.triangles: an index is out of the vertex range.");
                }
                if (source.Length % 3 != 0) throw new ArgumentException("Mesh.triangles: the index count must be a multiple of 3.");
                indices = (int[])source.Clone();
                subMeshes.Clear();
                subMeshes.Add(Describe(0, indices.Length));
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                if (value < 0) throw new ArgumentException("Mesh.subMeshCount must not be negative.");
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new SubMeshDescriptor(indices.Length, 0));
            }
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subMeshes.Count) throw new IndexOutOfRangeException("Mesh.GetSubMesh: no sub-mesh " + index + ".");
            return subMeshes[index];
        }

        public int blendShapeCount { get { return blendShapeNames.Count; } }
        public string GetBlendShapeName(int shapeIndex) { return blendShapeNames[shapeIndex]; }
        public int GetBlendShapeIndex(string blendShapeName) { return blendShapeNames.IndexOf(blendShapeName); }

        public void MarkDynamic() { }

        public void Clear()
        {
            verticesValue = new Vector3[0];
            normalsValue = new Vector3[0];
            uvValue = new Vector2[0];
            colorsValue = new Color[0];
            indices = new int[0];
            subMeshes.Clear();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (verticesValue.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = verticesValue[0], max = verticesValue[0];
            foreach (Vector3 v in verticesValue)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
            for (int s = 0; s < subMeshes.Count; s++)
            {
                subMeshes[s] = Describe(subMeshes[s].indexStart, subMeshes[s].indexCount);
            }
        }

        /// <summary>Each vertex gets the normalised sum of the face normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[verticesValue.Length];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                Vector3 face = Vector3.Cross(verticesValue[b] - verticesValue[a], verticesValue[c] - verticesValue[a]);
                result[a] += face;
                result[b] += face;
                result[c] += face;
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            normalsValue = result;
        }

        internal Mesh CopyInto(Mesh target)
        {
            target.verticesValue = (Vector3[])verticesValue.Clone();
            target.normalsValue = (Vector3[])normalsValue.Clone();
            target.uvValue = (Vector2[])uvValue.Clone();
            target.colorsValue = (Color[])colorsValue.Clone();
            target.indices = (int[])indices.Clone();
            target.subMeshes.Clear();
            target.subMeshes.AddRange(subMeshes);
            target.bounds = bounds;
            return target;
        }

        private SubMeshDescriptor Describe(int start, int count)
        {
            var d = new SubMeshDescriptor(start, count);
            if (count == 0) return d;
            int first = int.MaxValue, last = -1;
            for (int i = start; i < start + count && i < indices.Length; i++)
            {
                first = Math.Min(first, indices[i]);
                last = Math.Max(last, indices[i]);
            }
            if (last < 0) return d;
            d.firstVertex = first;
            d.vertexCount = last - first + 1;
            Vector3 min = verticesValue[first], max = verticesValue[first];
            for (int v = first; v <= last; v++)
            {
                min = Vector3.Min(min, verticesValue[v]);
                max = Vector3.Max(max, verticesValue[v]);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            d.bounds = b;
            return d;
        }
    }
}
