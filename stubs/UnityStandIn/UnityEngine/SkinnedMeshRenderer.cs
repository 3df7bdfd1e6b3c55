// Stand-in for UnityEngine.SkinnedMeshRenderer: mesh, bones and blend shape weights, kept (inert: nothing is skinned or drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps its settings as data and runs no skinning, so BakeMesh copies sharedMesh and the local
    /// bounds are sharedMesh.bounds whatever the bones or weights, where Unity poses the mesh.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] bonesValue = new Transform[0];
        private Dictionary<int, float> blendShapeWeights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])bonesValue.Clone(); }
            set { bonesValue = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        public float GetBlendShapeWeight(int index)
        {
            return blendShapeWeights.TryGetValue(index, out float w) ? w : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            var next = new Dictionary<int, float>(blendShapeWeights);
            next[index] = value;
            blendShapeWeights = next;
        }

        /// <summary>Copies the mesh into mesh (no pose is applied: nothing is skinned); with useScale the vertices take the transform's scale.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null)
            {
                mesh.Clear();
                return;
            }
            sharedMesh.CopyInto(mesh);
            if (useScale && transform != null)
            {
                Vector3 scale = transform.lossyScale;
                Vector3[] v = mesh.vertices;
                for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], scale);
                mesh.vertices = v;
                mesh.RecalculateBounds();
            }
        }

        internal override bool TryGetLocalBounds(out Bounds local)
        {
            local = sharedMesh != null ? sharedMesh.bounds : default;
            return sharedMesh != null;
        }
    }
}
