// Stand-in for UnityEngine.EventSystems.BaseEventData (Unity UI package): the data every UI event carries.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        private readonly EventSystem eventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        /// <summary>True once a handler has marked the event as used.</summary>
        public bool used { get; private set; }

        public void Use() => used = true;

        public void Reset() => used = false;

        public GameObject selectedObject
        {
            get => eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            set { if (eventSystem != null) eventSystem.SetSelectedGameObject(value, this); }
        }
    }
}
