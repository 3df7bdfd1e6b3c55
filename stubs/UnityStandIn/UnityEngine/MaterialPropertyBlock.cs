// Stand-in for UnityEngine.MaterialPropertyBlock: per-renderer property values, kept (inert: nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() { values.Clear(); }

        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { values[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { values[nameID] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { values[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }

        public Color GetColor(int nameID) { return values.TryGetValue(nameID, out object v) && v is Color c ? c : default; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return values.TryGetValue(nameID, out object v) && v is float f ? f : 0f; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return values.TryGetValue(nameID, out object v) && v is Vector4 f ? f : default; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return values.TryGetValue(nameID, out object v) ? v as Texture : null; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other == null) return;
            foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }
    }
}
