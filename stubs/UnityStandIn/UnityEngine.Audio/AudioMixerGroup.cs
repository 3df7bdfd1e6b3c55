// Stand-in for UnityEngine.Audio.AudioMixerGroup: a named group of a mixer that sources send their output to.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        // Unity loads groups with their mixer asset; there is no public constructor.
        private AudioMixerGroup() { }
    }
}
