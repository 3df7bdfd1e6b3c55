// Stand-in for UnityEngine.CanvasRenderer (Unity UI module): per-graphic render state; keeps its values and draws nothing.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        private Color color = Color.white;

        public bool cull { get; set; }

        public void SetColor(Color value) => color = value;
        public Color GetColor() => color;
        public void SetAlpha(float alpha) => color.a = alpha;
        public float GetAlpha() => color.a;

        /// <summary>Vertices and triangle indices from the graphic's last mesh rebuild.</summary>
        internal int vertexCount;
        internal int indexCount;
    }
}
