// Stand-in for UnityEngine.CameraClearFlags: what a camera clears its image to before drawing (kept as data).
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
    }
}
