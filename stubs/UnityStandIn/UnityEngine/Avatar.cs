// Stand-in for UnityEngine.Avatar: an imported model's rig (valid, humanoid or not, its human scale); made by the host with Engine.CreateAvatar.
namespace UnityEngine
{
    public class Avatar : Object
    {
        internal bool valid = true;
        internal bool human;
        internal float scale = 1f;

        internal Avatar()
        {
        }

        public bool isValid { get { return valid; } }

        public bool isHuman { get { return human; } }

        internal float humanScale { get { return scale; } }
    }
}
