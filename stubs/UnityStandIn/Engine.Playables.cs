// Stand-in for what the Unity editor imports for animation (avatars, clips), as host controls, and the reset of the playables part.
using UnityEngine;
using UnityEngine.Playables;

namespace UnityStandIn
{
    public static partial class Engine
    {
        /// <summary>Drops every PlayableGraph left from before (no callbacks): their handles become invalid.</summary>
        static partial void ResetPlayables()
        {
            GraphData.ResetAll();
        }

        /// <summary>A model's rig, as the importer makes it; humanoid ones answer GetBoneTransform.</summary>
        public static Avatar CreateAvatar(string name, bool isHuman = true, float humanScale = 1f)
        {
            return new Avatar { name = name, human = isHuman, scale = humanScale };
        }

        /// <summary>An animation clip of <paramref name="length"/> seconds whose root moves at <paramref name="averageSpeed"/>.</summary>
        public static AnimationClip CreateAnimationClip(string name, float length, Vector3 averageSpeed = default)
        {
            return new AnimationClip { name = name, length = length, averageSpeed = averageSpeed };
        }
    }
}
