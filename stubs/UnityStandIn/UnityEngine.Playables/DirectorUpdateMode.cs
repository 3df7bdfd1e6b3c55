// Stand-in for UnityEngine.Playables.DirectorUpdateMode: which clock advances a director or graph (Manual: only the game).
namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3,
    }
}
