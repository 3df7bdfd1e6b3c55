// Stand-in for UnityEngine.Rendering.Universal.DepthOfField (URP): the depth-of-field effect's settings (inert: nothing is drawn).
namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off = 0, Gaussian = 1, Bokeh = 2 }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>
    /// Only mode and highQualitySampling exist here; URP's DepthOfField also has focus, radius and
    /// bokeh settings.
    /// </summary>
    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public BoolParameter highQualitySampling = new BoolParameter(false);
    }
}
