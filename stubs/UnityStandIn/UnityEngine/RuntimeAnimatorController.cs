// Stand-in for UnityEngine.RuntimeAnimatorController: an animator's controller asset (inert); made by the host with Engine.CreateAnimatorController.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController()
        {
        }
    }
}
