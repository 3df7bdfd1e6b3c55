// Stand-in for UnityEngine.TrailRenderer: the trail's settings, kept (inert: no trail is recorded or drawn).
namespace UnityEngine
{
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
    }
}
