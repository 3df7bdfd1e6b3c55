// Stand-in for UnityEngine.Material: a shader and the property values set on it, kept (inert: nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        // Unity keeps a texture's scale (xy) and offset (zw) in the vector property <name>_ST.
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        internal struct Property
        {
            public int id;
            public object value;
        }

        // Property values (Color, float, Vector4, Texture or GraphicsBuffer) in a list of structs,
        // so Instantiate gives the copy its own list.
        private List<Property> properties = new List<Property>();

        // For Instantiate, which makes the copy first and then copies the fields.
        private Material() { }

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
            properties.AddRange(source.properties);
        }

        public Shader shader { get; set; }

        public Color color { get { return GetColor(ColorId); } set { SetColor(ColorId, value); } }
        public Texture mainTexture { get { return GetTexture(MainTexId); } set { SetTexture(MainTexId, value); } }

        public Vector2 mainTextureScale
        {
            get { Vector4 st = MainTexSt(); return new Vector2(st.x, st.y); }
            set { Vector4 st = MainTexSt(); Set(MainTexStId, new Vector4(value.x, value.y, st.z, st.w)); }
        }

        public Vector2 mainTextureOffset
        {
            get { Vector4 st = MainTexSt(); return new Vector2(st.z, st.w); }
            set { Vector4 st = MainTexSt(); Set(MainTexStId, new Vector4(st.x, st.y, value.x, value.y)); }
        }

        private Vector4 MainTexSt()
        {
            return TryGet(MainTexStId, out object v) && v is Vector4 st ? st : new Vector4(1f, 1f, 0f, 0f);
        }

        /// <summary>True when the property has a value on this material (set on it or copied with it).</summary>
        public bool HasProperty(int nameID) { return TryGet(nameID, out _); }

        public void SetColor(int nameID, Color value) { Set(nameID, value); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public Color GetColor(int nameID) { return TryGet(nameID, out object v) && v is Color c ? c : default; }

        public void SetFloat(int nameID, float value) { Set(nameID, value); }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public float GetFloat(int nameID) { return TryGet(nameID, out object v) && v is float f ? f : 0f; }

        public Vector4 GetVector(int nameID) { return TryGet(nameID, out object v) && v is Vector4 f ? f : default; }

        public void SetTexture(int nameID, Texture value) { Set(nameID, value); }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public Texture GetTexture(int nameID) { return TryGet(nameID, out object v) ? v as Texture : null; }

        public void SetBuffer(int nameID, GraphicsBuffer value) { Set(nameID, value); }

        private void Set(int id, object value)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                if (properties[i].id == id)
                {
                    properties[i] = new Property { id = id, value = value };
                    return;
                }
            }
            properties.Add(new Property { id = id, value = value });
        }

        private bool TryGet(int id, out object value)
        {
            foreach (Property p in properties)
            {
                if (p.id == id)
                {
                    value = p.value;
                    return true;
                }
            }
            value = null;
            return false;
        }
    }
}
