// Stand-in for UnityEngine.Renderer: materials, property blocks and draw settings, kept; bounds from the transform (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        // Stored arrays and dictionaries are replaced, never changed in place, so a clone made by
        // Instantiate does not share later changes with its original.
        private Material[] materialsValue = new Material[0];
        private bool[] ownInstance = new bool[0];
        private Dictionary<int, object> block;
        private Dictionary<int, object>[] materialBlocks = new Dictionary<int, object>[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get { return materialsValue.Length > 0 ? materialsValue[0] : null; }
            set
            {
                Material[] next = materialsValue.Length > 0 ? (Material[])materialsValue.Clone() : new Material[1];
                bool[] own = ownInstance.Length > 0 ? (bool[])ownInstance.Clone() : new bool[1];
                next[0] = value;
                own[0] = false;
                materialsValue = next;
                ownInstance = own;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materialsValue.Clone(); }
            set
            {
                materialsValue = value != null ? (Material[])value.Clone() : new Material[0];
                ownInstance = new bool[materialsValue.Length];
            }
        }

        /// <summary>The first material, copied for this renderer the first time it is read (as in Unity).</summary>
        public Material material
        {
            get
            {
                if (materialsValue.Length == 0 || materialsValue[0] == null) return null;
                MakeOwn(0);
                return materialsValue[0];
            }
            set { sharedMaterial = value; }
        }

        /// <summary>All materials, each copied for this renderer the first time it is read.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < materialsValue.Length; i++)
                {
                    if (materialsValue[i] != null) MakeOwn(i);
                }
                return (Material[])materialsValue.Clone();
            }
            set { sharedMaterials = value; }
        }

        private void MakeOwn(int index)
        {
            if (ownInstance[index]) return;
            Material source = materialsValue[index];
            var copy = new Material(source) { name = source.name + " (Instance)" };
            Material[] next = (Material[])materialsValue.Clone();
            bool[] own = (bool[])ownInstance.Clone();
            next[index] = copy;
            own[index] = true;
            materialsValue = next;
            ownInstance = own;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties != null && properties.values.Count > 0 ? new Dictionary<int, object>(properties.values) : null;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex < 0) throw new ArgumentOutOfRangeException(nameof(materialIndex));
            var next = new Dictionary<int, object>[Math.Max(materialBlocks.Length, materialIndex + 1)];
            Array.Copy(materialBlocks, next, materialBlocks.Length);
            next[materialIndex] = properties != null && properties.values.Count > 0 ? new Dictionary<int, object>(properties.values) : null;
            materialBlocks = next;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.values.Clear();
            if (block == null) return;
            foreach (var pair in block) dest.values[pair.Key] = pair.Value;
        }

        public bool HasPropertyBlock()
        {
            if (block != null) return true;
            foreach (var b in materialBlocks)
            {
                if (b != null) return true;
            }
            return false;
        }

        /// <summary>World-space box of the mesh this renderer shows, moved by its transform; a point at the transform's position when there is none.</summary>
        public Bounds bounds { get { return ComputeBounds(); } }

        internal virtual Bounds ComputeBounds()
        {
            Transform t = transform;
            if (t == null) return default;
            if (!TryGetLocalBounds(out Bounds local)) return new Bounds(t.position, Vector3.zero);
            return LocalToWorld(local, t.localToWorldMatrix);
        }

        internal virtual bool TryGetLocalBounds(out Bounds local)
        {
            local = default;
            return false;
        }

        internal static Bounds LocalToWorld(Bounds local, Matrix4x4 matrix)
        {
            Vector3 min = local.min, max = local.max;
            Vector3 first = matrix.MultiplyPoint3x4(min);
            var result = new Bounds(first, Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                result.Encapsulate(matrix.MultiplyPoint3x4(corner));
            }
            return result;
        }
    }
}
