// Stand-in for UnityEngine.ParticleSystemRenderer: how particles would be drawn, kept (inert: nothing is drawn).
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
