// Stand-in for what the Unity editor and player do around the game: the host's controls of the stand-in engine.
namespace UnityStandIn
{
    public static class Engine
    {
    }
}
