// Stand-in for UnityEngine.UI.GraphicRaycaster (Unity UI package): marks a canvas whose raycast targets the pointer can hit.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// The stand-in's raycasts (EventSystem.IsPointerOverGameObject, the host's pointer events) hit
    /// graphics only on canvases that carry an enabled GraphicRaycaster, as in Unity.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        /// <summary>Null on an overlay canvas (and a camera canvas without a camera); else the canvas camera, or the main camera.</summary>
        public override Camera eventCamera
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                if (canvas == null) return null;
                RenderMode mode = canvas.renderMode;
                if (mode == RenderMode.ScreenSpaceOverlay || (mode == RenderMode.ScreenSpaceCamera && canvas.worldCamera == null))
                {
                    return null;
                }
                return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            }
        }
    }
}
