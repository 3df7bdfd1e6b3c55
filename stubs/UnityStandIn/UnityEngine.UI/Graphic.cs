// Stand-in for UnityEngine.UI.Graphic (Unity UI package): colour, raycast target and mesh of a UI element; the mesh is built on canvas update and drawn nowhere.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Keeps colour, material and raycastTarget. SetVerticesDirty/SetAllDirty mark the graphic;
    /// Canvas.ForceUpdateCanvases (and Engine.ScreenText) rebuild marked graphics through
    /// OnPopulateMesh into a VertexHelper, whose counts the CanvasRenderer keeps.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static readonly HashSet<Graphic> dirtyGraphics = new HashSet<Graphic>();

        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        private CanvasRenderer m_CanvasRenderer;

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest enabled canvas on this object or above it.</summary>
        public Canvas canvas => Canvas.Find(transform);

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
        }

        public virtual void SetVerticesDirty()
        {
            if (IsActive()) dirtyGraphics.Add(this);
        }

        /// <summary>The rect of the graphic in its local space.</summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        /// <summary>Builds the mesh: by default one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 color32 = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector4(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector4(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector4(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector4(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Rebuilds the mesh now through OnPopulateMesh.</summary>
        internal void RebuildMesh()
        {
            dirtyGraphics.Remove(this);
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
                canvasRenderer.vertexCount = vh.currentVertCount;
                canvasRenderer.indexCount = vh.currentIndexCount;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            dirtyGraphics.Remove(this);
            base.OnDisable();
        }

        /// <summary>Rebuilds every live, active graphic marked dirty.</summary>
        internal static void RebuildDirty()
        {
            var pending = new List<Graphic>(dirtyGraphics);
            dirtyGraphics.Clear();
            foreach (Graphic graphic in pending)
            {
                if (graphic != null && graphic.IsActive()) graphic.RebuildMesh();
            }
        }

        internal static void ResetAll()
        {
            dirtyGraphics.Clear();
        }
    }
}
