// Stand-in for UnityEngine.UI.Selectable (Unity UI package): interactable state, selection on press, target graphic, colours and navigation as data.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Interactable when its own flag is set and every CanvasGroup above allows interaction.
    /// A left press selects it through the EventSystem unless its navigation mode is None. The
    /// transition (tint, sprite swap) and colours are kept as data; nothing is drawn.
    /// </summary>
    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private bool m_Interactable = true;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                // A selected object that stops being interactable loses the selection.
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        /// <summary>True when the flag is set and no CanvasGroup above forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            return m_Interactable && CanvasGroup.AllowsInteraction(transform);
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }

        // A Selectable takes selection events (Unity shows the selected look on them; the
        // stand-in draws nothing).
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }
}
