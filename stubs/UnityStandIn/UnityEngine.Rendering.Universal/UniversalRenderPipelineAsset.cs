// Stand-in for UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset (URP): shadow settings of the pipeline, kept (inert).
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        private float shadowDistanceValue = 50f;
        private float cascade2SplitValue = 0.25f;

        public float shadowDistance { get { return shadowDistanceValue; } set { shadowDistanceValue = System.Math.Max(0f, value); } }
        public float cascade2Split { get { return cascade2SplitValue; } set { cascade2SplitValue = value; } }
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        /// <summary>
        /// Kept as given here, including negative or large values; URP clamps it to its per-object
        /// light limit.
        /// </summary>
        public int maxAdditionalLightsCount { get; set; } = 4;
    }
}
