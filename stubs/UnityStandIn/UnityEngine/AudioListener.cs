// Stand-in for UnityEngine.AudioListener: the ears of the scene (inert: nothing is heard).
namespace UnityEngine
{
    public sealed class AudioListener : AudioBehaviour
    {
    }
}
