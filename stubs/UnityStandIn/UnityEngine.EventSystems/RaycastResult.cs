// Stand-in for UnityEngine.EventSystems.RaycastResult (Unity UI package): what a UI raycast hit.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }

        public BaseRaycaster module;
        public Vector2 screenPosition;
    }
}
