// Stand-in for UnityEngine.Timeline.IPropertyCollector: where a track lists the properties an editor preview drives (no preview here).
namespace UnityEngine.Timeline
{
    public interface IPropertyCollector
    {
        void AddFromName<T>(GameObject obj, string name) where T : Component;
    }
}
