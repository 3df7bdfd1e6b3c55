// Stand-in for UnityEngine.ReflectionProbe: the baked texture set on it, kept (inert: nothing is reflected).
namespace UnityEngine
{
    public sealed class ReflectionProbe : Behaviour
    {
        public Texture customBakedTexture { get; set; }
    }
}
