// Stand-in for UnityEngine.Timeline.ITimelineClipAsset: a clip asset that states its ClipCaps.
namespace UnityEngine.Timeline
{
    public interface ITimelineClipAsset
    {
        ClipCaps clipCaps { get; }
    }
}
