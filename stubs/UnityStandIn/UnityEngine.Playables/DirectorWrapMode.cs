// Stand-in for UnityEngine.Playables.DirectorWrapMode: what a director does when its time passes the duration.
namespace UnityEngine.Playables
{
    public enum DirectorWrapMode
    {
        Hold = 0,
        Loop = 1,
        None = 2,
    }
}
