// Stand-in for UnityEngine.Audio.AudioMixerGroup: a named group of a mixer that sources send their output to.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        // Made by the host (Engine.CreateAudioMixerGroup), as Unity loads groups with their mixer asset.
        private AudioMixerGroup() { }

        internal AudioMixerGroup(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
        }

        public AudioMixer audioMixer { get; }
    }
}
