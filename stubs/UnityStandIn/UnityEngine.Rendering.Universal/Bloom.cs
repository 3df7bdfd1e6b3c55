// Stand-in for UnityEngine.Rendering.Universal.Bloom (URP): the bloom effect's settings (inert: nothing is drawn).
namespace UnityEngine.Rendering.Universal
{
    public enum BloomDownscaleMode { Half = 0, Quarter = 1 }

    public sealed class DownscaleParameter : VolumeParameter<BloomDownscaleMode>
    {
        public DownscaleParameter(BloomDownscaleMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ColorParameter tint = new ColorParameter(Color.white);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public DownscaleParameter downscale = new DownscaleParameter(BloomDownscaleMode.Half);
    }
}
