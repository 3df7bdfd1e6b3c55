// Stand-in for UnityEngine.StateMachineBehaviour: a script on an animator state; its callbacks are virtual (no state machine calls them here).
namespace UnityEngine
{
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
