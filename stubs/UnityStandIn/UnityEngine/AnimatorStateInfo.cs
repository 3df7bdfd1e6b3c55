// Stand-in for UnityEngine.AnimatorStateInfo: the state an animator is in, handed to StateMachineBehaviour callbacks (no state machine runs here).
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
    }
}
