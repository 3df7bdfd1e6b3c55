// Stand-in for UnityEngine.Rendering.LightProbeUsage: how a renderer uses light probes (kept on the renderer).
namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
}
