// Stand-in for UnityEngine.EventSystems.BaseRaycaster (Unity UI package): a component that finds what the pointer is over.
namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        /// <summary>The camera the raycaster casts from (null for a screen space overlay canvas).</summary>
        public abstract Camera eventCamera { get; }
    }
}
