// Stand-in for UnityEngine.EventSystems.UIBehaviour (Unity UI package): base of the UI components, with overridable engine callbacks.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The engine finds these callbacks by name; UI components and the game's subclasses override them.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        /// <summary>True while the component is enabled and its object active in the hierarchy.</summary>
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
