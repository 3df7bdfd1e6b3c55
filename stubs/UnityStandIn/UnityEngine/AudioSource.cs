// Stand-in for UnityEngine.AudioSource: settings kept; Play/Stop tracked against the clip's length; plays are logged (nothing is heard).
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public class AudioBehaviour : Behaviour
    {
    }

    public sealed class AudioSource : AudioBehaviour
    {
        private bool playing;
        // Unscaled time at which the clip position was startOffset (audio ignores Time.timeScale).
        private float startTime;
        private float startOffset;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;

        private static float Now { get { return Time.unscaledTime; } }

        // Play state is not part of the saved component: a copy made by Instantiate starts silent.
        private void Awake()
        {
            playing = false;
            startOffset = 0f;
        }

        // Unity starts a playOnAwake source with a clip whenever it becomes enabled.
        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        // A disabled source stops, as in Unity.
        private void OnDisable()
        {
            Stop();
        }

        /// <summary>True from Play until Stop, or until the clip has run out (never, when looping).</summary>
        public bool isPlaying
        {
            get
            {
                if (!playing || clip == null) return false;
                if (!loop && ClipPosition() >= clip.length)
                {
                    playing = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>The play position in the clip, in seconds.</summary>
        public float time
        {
            get
            {
                if (clip == null || !playing) return 0f;
                float position = ClipPosition();
                if (loop && clip.length > 0f) return position % clip.length;
                return position < clip.length ? position : 0f;
            }
            set
            {
                float t = value < 0f ? 0f : value;
                startOffset = t;
                startTime = Now;
            }
        }

        private float ClipPosition()
        {
            float elapsed = Now - startTime;
            if (elapsed < 0f) elapsed = 0f;
            return startOffset + elapsed * System.Math.Abs(pitch);
        }

        public void Play() { PlayDelayed(0f); }

        public void PlayDelayed(float delay)
        {
            if (clip == null) return;
            playing = true;
            startOffset = 0f;
            startTime = Now + (delay > 0f ? delay : 0f);
            UnityStandIn.Engine.LogPlay(this, clip);
        }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        /// <summary>Logged for the host (Engine.PlayedAudio); does not change isPlaying, as in Unity.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            UnityStandIn.Engine.LogPlay(this, clip);
        }

        public void Stop()
        {
            playing = false;
            startOffset = 0f;
        }
    }
}
