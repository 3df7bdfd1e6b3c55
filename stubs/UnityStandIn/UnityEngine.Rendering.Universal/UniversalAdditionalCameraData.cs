// Stand-in for UnityEngine.Rendering.Universal.UniversalAdditionalCameraData (URP): a camera's URP settings, kept (inert).
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool stopNaN { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderShadows { get; set; } = true;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's UniversalAdditionalCameraData, added when it has none (as URP does).</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            if (camera.gameObject.TryGetComponent(out UniversalAdditionalCameraData data)) return data;
            return camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
