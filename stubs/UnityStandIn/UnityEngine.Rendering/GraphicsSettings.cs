// Stand-in for UnityEngine.Rendering.GraphicsSettings: the project's render pipeline asset (set by the host, kept).
namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        /// <summary>The quality level's pipeline when it has one, else the default one, as in Unity.</summary>
        public static RenderPipelineAsset currentRenderPipeline
        {
            get { return QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline; }
        }
    }
}
