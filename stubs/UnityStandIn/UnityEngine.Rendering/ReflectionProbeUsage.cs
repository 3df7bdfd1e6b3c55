// Stand-in for UnityEngine.Rendering.ReflectionProbeUsage: how a renderer uses reflection probes (kept on the renderer).
namespace UnityEngine.Rendering
{
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
