// Stand-in for UnityEngine.RuntimeAnimatorController: an animator's controller asset (inert).
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController()
        {
        }
    }
}
