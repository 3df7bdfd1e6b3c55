// Stand-in for UnityEngine.AnimationClip: a clip's length and average speed (the host sets them with Engine.CreateAnimationClip); sampling poses nothing.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public AnimationClip()
        {
        }

        /// <summary>Seconds.</summary>
        public float length { get; internal set; }

        /// <summary>The root's average velocity over the clip.</summary>
        public Vector3 averageSpeed { get; internal set; }

        /// <summary>Poses <paramref name="go"/> at <paramref name="time"/> (inert: the clip has no curves here).</summary>
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }
}
