// Stand-in for UnityEngine.EventSystems.EventSystem (Unity UI package): the current event system, selection and pointer-over-UI.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The first enabled EventSystem is current. Selection sends OnDeselect to the old object's
    /// ISelectHandler/IDeselectHandler components and OnSelect to the new one's. The host's pointer
    /// (Engine.PointerEnter/Move, or the mouse position over a raycast target) decides
    /// IsPointerOverGameObject.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        internal static readonly List<EventSystem> systems = new List<EventSystem>();

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected)
                {
                    return;
                }

                UiEvents.Execute<IDeselectHandler>(m_CurrentSelected, h => h.OnDeselect(pointer));
                m_CurrentSelected = selected;
                UiEvents.Execute<ISelectHandler>(m_CurrentSelected, h => h.OnSelect(pointer));
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        /// <summary>
        /// True while the pointer is over a UI object: the object the host moved the pointer onto,
        /// or a raycast target under the mouse position.
        /// </summary>
        public bool IsPointerOverGameObject()
        {
            GameObject hovered = UiEvents.HoveredObject;
            if (hovered != null && hovered.activeInHierarchy)
            {
                return true;
            }

            return UiEvents.TryGetMousePosition(out Vector2 mouse) && UiEvents.RaycastTop(mouse, out _);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            systems.Add(this);
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }
    }
}
