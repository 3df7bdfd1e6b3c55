// Stand-in for UnityEngine.Rendering.AmbientMode: the source of RenderSettings' ambient light.
namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
