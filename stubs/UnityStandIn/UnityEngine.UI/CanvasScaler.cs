// Stand-in for UnityEngine.UI.CanvasScaler (Unity UI package): works out the scale factor of its root canvas from the screen size.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ScaleFactor = 1f;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] protected float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Drive(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Drive(); } }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Drive(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Drive(); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            Drive();
        }

        protected override void OnDisable()
        {
            Drive();
            base.OnDisable();
        }

        /// <summary>Lets the canvas take the new scale factor at once.</summary>
        private void Drive()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null) canvas.DriveRect();
        }

        /// <summary>
        /// The canvas scale for the current screen: the set factor at constant pixel size; with
        /// ScaleWithScreenSize the log-space blend of the width and height ratios (or the smaller /
        /// larger ratio for Expand / Shrink). Constant physical size counts as one pixel a unit.
        /// </summary>
        internal float ComputeScaleFactor()
        {
            switch (m_UiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    if (m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f) return 1f;
                    float widthRatio = Screen.width / m_ReferenceResolution.x;
                    float heightRatio = Screen.height / m_ReferenceResolution.y;
                    switch (m_ScreenMatchMode)
                    {
                        case ScreenMatchMode.Expand:
                            return Mathf.Min(widthRatio, heightRatio);
                        case ScreenMatchMode.Shrink:
                            return Mathf.Max(widthRatio, heightRatio);
                        default:
                        {
                            float logWidth = Mathf.Log(widthRatio, 2f);
                            float logHeight = Mathf.Log(heightRatio, 2f);
                            return Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight));
                        }
                    }
                }
                case ScaleMode.ConstantPhysicalSize:
                    return 1f;
                default:
                    return m_ScaleFactor;
            }
        }
    }
}
