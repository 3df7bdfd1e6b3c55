// Stand-in for UnityEngine.AudioClip: a named sound of a length; samples set on it are kept (inert: nothing is heard).
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data = new float[0];

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds: samples / frequency.</summary>
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: lengthSamples must be positive.");
            if (channels <= 0) throw new ArgumentException("AudioClip.Create: channels must be positive.");
            if (frequency <= 0) throw new ArgumentException("AudioClip.Create: frequency must be positive.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples from offsetSamples (in sample frames); what runs past the end wraps round, as in Unity.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (this.data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

        public bool LoadAudioData() { return true; }
    }
}
