// Stand-in for UnityEngine.Canvas (Unity UI module): render mode, sorting and scale of a UI tree; a root screen space canvas covers the screen.
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Draws nothing. A root canvas in a screen space mode drives its RectTransform as Unity does
    /// for an overlay canvas: sized Screen.width x Screen.height divided by the scale factor (from
    /// its CanvasScaler when it has one), scaled by that factor and placed so that world units are
    /// screen pixels. It does so when enabled, when its settings change, after each frame's
    /// LateUpdate and before the stand-in's UI queries. A screen space camera canvas is placed the
    /// same way (not in front of its camera). ForceUpdateCanvases rebuilds the meshes of graphics
    /// marked dirty.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_Camera;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private float m_ScaleFactor = 1f;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; DriveRect(); } }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }

        /// <summary>
        /// The scale of the UI on screen. A root canvas with an enabled CanvasScaler takes the
        /// scaler's factor; a nested canvas takes its root's.
        /// </summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                if (root != this) return root.scaleFactor;
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ComputeScaleFactor() : m_ScaleFactor;
            }
            set
            {
                m_ScaleFactor = value;
                DriveRect();
            }
        }

        /// <summary>True when no enabled canvas sits above this one.</summary>
        public bool isRootCanvas => ParentCanvas() == null;

        /// <summary>The top-most enabled canvas above this one (itself when it is the root).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas parent = ParentCanvas(); parent != null; parent = parent.ParentCanvas())
                {
                    root = parent;
                }
                return root;
            }
        }

        /// <summary>The order the canvas draws in: its own when it is a root or overrides sorting, else its parent's.</summary>
        internal int EffectiveSortingOrder
        {
            get
            {
                if (m_OverrideSorting || isRootCanvas) return m_SortingOrder;
                return ParentCanvas().EffectiveSortingOrder;
            }
        }

        /// <summary>Places the root canvases and rebuilds the mesh of every graphic marked dirty.</summary>
        public static void ForceUpdateCanvases()
        {
            DriveAll();
            Graphic.RebuildDirty();
        }

        private void OnEnable() => DriveRect();

        private void LateUpdate() => DriveRect();

        /// <summary>
        /// A root screen space canvas covers the screen: its rect is the screen divided by the scale
        /// factor, its pivot sits at the matching screen point and its scale is the factor.
        /// </summary>
        internal void DriveRect()
        {
            if (!isActiveAndEnabled || m_RenderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            if (!(transform is RectTransform rect)) return;

            float factor = scaleFactor;
            if (factor <= 0f) factor = 1f;
            float width = Screen.width, height = Screen.height;

            if (rect.anchorMin != Vector2.zero) rect.anchorMin = Vector2.zero;
            if (rect.anchorMax != Vector2.zero) rect.anchorMax = Vector2.zero;
            Vector2 size = new Vector2(width / factor, height / factor);
            if (rect.sizeDelta != size) rect.sizeDelta = size;

            Transform parent = rect.parent;
            Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
            Vector3 scale = new Vector3(Divide(factor, parentScale.x), Divide(factor, parentScale.y), Divide(factor, parentScale.z));
            if (rect.localScale != scale) rect.localScale = scale;
            if (rect.rotation != Quaternion.identity) rect.rotation = Quaternion.identity;
            Vector3 position = new Vector3(width * rect.pivot.x, height * rect.pivot.y, 0f);
            if (rect.position != position) rect.position = position;
        }

        private static float Divide(float value, float by) => Mathf.Approximately(by, 0f) ? value : value / by;

        /// <summary>Places every enabled root canvas over the screen.</summary>
        internal static void DriveAll()
        {
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                canvas.DriveRect();
            }
        }

        /// <summary>Places the root canvas above the transform, if any.</summary>
        internal static void DriveRootOf(Transform start)
        {
            Canvas canvas = Find(start);
            if (canvas != null) canvas.rootCanvas.DriveRect();
        }

        /// <summary>True when the transform is under a canvas whose root is in a screen space mode.</summary>
        internal static bool IsOnScreenSpaceCanvas(Transform start)
        {
            Canvas canvas = Find(start);
            return canvas != null && canvas.rootCanvas.renderMode != RenderMode.WorldSpace;
        }

        /// <summary>The nearest enabled canvas on the objects above this one.</summary>
        internal Canvas ParentCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.enabled) return canvas;
            }
            return null;
        }

        /// <summary>The nearest enabled canvas on the object or above it.</summary>
        internal static Canvas Find(Transform start)
        {
            for (Transform t = start; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.enabled) return canvas;
            }
            return null;
        }
    }
}
