// Stand-in for UnityEngine.Timeline.AnimationTrack: a track bound to an Animator (inert: its clips pose nothing).
namespace UnityEngine.Timeline
{
    [TrackBindingType(typeof(Animator))]
    public class AnimationTrack : TrackAsset
    {
    }
}
