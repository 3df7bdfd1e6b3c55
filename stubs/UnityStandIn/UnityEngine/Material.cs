// Stand-in for UnityEngine.Material: a shader and the property values set on it, kept (inert: nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        // Property id -> Color, float, Vector4, Texture or GraphicsBuffer.
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly Dictionary<int, Vector2> textureScales = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> textureOffsets = new Dictionary<int, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            foreach (var pair in source.textureScales) textureScales[pair.Key] = pair.Value;
            foreach (var pair in source.textureOffsets) textureOffsets[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }

        public Color color { get { return GetColor(ColorId); } set { SetColor(ColorId, value); } }
        public Texture mainTexture { get { return GetTexture(MainTexId); } set { SetTexture(MainTexId, value); } }
        public Vector2 mainTextureScale
        {
            get { return textureScales.TryGetValue(MainTexId, out Vector2 v) ? v : Vector2.one; }
            set { textureScales[MainTexId] = value; }
        }
        public Vector2 mainTextureOffset
        {
            get { return textureOffsets.TryGetValue(MainTexId, out Vector2 v) ? v : Vector2.zero; }
            set { textureOffsets[MainTexId] = value; }
        }

        /// <summary>True when the property has a value on this material (set on it or copied with it).</summary>
        public bool HasProperty(int nameID) { return values.ContainsKey(nameID); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }

        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public Color GetColor(int nameID) { return values.TryGetValue(nameID, out object v) && v is Color c ? c : default; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        public void SetFloat(int nameID, float value) { values[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public float GetFloat(int nameID) { return values.TryGetValue(nameID, out object v) && v is float f ? f : 0f; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }


        public void SetVector(int nameID, Vector4 value) { values[nameID] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public Vector4 GetVector(int nameID) { return values.TryGetValue(nameID, out object v) && v is Vector4 f ? f : default; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }

        public void SetTexture(int nameID, Texture value) { values[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public Texture GetTexture(int nameID) { return values.TryGetValue(nameID, out object v) ? v as Texture : null; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }

        public void SetBuffer(int nameID, GraphicsBuffer value) { values[nameID] = value; }
        public void SetBuffer(string name, GraphicsBuffer value) { SetBuffer(Shader.PropertyToID(name), value); }
    }
}
