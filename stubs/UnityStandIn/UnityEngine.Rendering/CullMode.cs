// Stand-in for UnityEngine.Rendering.CullMode: which faces are culled, written into material floats by the game.
namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}
