// Stand-in for UnityEngine.Canvas (Unity UI module): render mode, sorting and scale of a UI tree; a root overlay canvas covers the screen.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Draws nothing. A root canvas in a screen space mode covers Screen.width x Screen.height at
    /// its scale factor (from its CanvasScaler when it has one), which is what RectTransformUtility,
    /// the stand-in's raycasts and Engine.Screen use. ForceUpdateCanvases rebuilds the meshes of
    /// graphics marked dirty.
    /// </summary>
    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_Camera;
        [SerializeField] private float m_PlaneDistance = 100f;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private float m_ReferencePixelsPerUnit = 100f;

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public float planeDistance { get => m_PlaneDistance; set => m_PlaneDistance = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }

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
            set => m_ScaleFactor = value;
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

        /// <summary>Rebuilds the mesh of every graphic marked dirty.</summary>
        public static void ForceUpdateCanvases()
        {
            Graphic.RebuildDirty();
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
