// Stand-in for UnityEngine.AudioSettings: the output sample rate.
namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate { get; internal set; } = 48000;
    }
}
