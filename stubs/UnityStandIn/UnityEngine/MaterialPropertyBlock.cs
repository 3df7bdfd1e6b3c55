// Stand-in for UnityEngine.MaterialPropertyBlock: per-renderer property values, kept (inert: nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() { values.Clear(); }

        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public void SetFloat(int nameID, float value) { values[nameID] = value; }
        public void SetVector(int nameID, Vector4 value) { values[nameID] = value; }
        public void SetTexture(int nameID, Texture value) { values[nameID] = value; }
    }
}
