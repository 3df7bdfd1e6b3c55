// Stand-in for what the Unity editor and player do around rendering, audio and localization: the host's controls of those parts.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering;

namespace UnityStandIn
{
    public static partial class Engine
    {
        /// <summary>One Play or PlayOneShot call, in call order (nothing is heard, so this is what a test can check).</summary>
        public readonly struct PlayedAudio
        {
            public PlayedAudio(AudioSource source, AudioClip clip)
            {
                Source = source;
                Clip = clip;
            }

            public AudioSource Source { get; }
            public AudioClip Clip { get; }
        }

        private static readonly List<PlayedAudio> playedAudio = new List<PlayedAudio>();

        /// <summary>Every AudioSource.Play/PlayDelayed/PlayOneShot since Boot (or ClearPlayedAudio).</summary>
        public static IReadOnlyList<PlayedAudio> PlayedAudioLog { get { return playedAudio; } }

        public static void ClearPlayedAudio() { playedAudio.Clear(); }

        internal static void LogPlay(AudioSource source, AudioClip clip)
        {
            playedAudio.Add(new PlayedAudio(source, clip));
        }

        /// <summary>An AudioMixer asset; with exposed parameter names, SetFloat refuses other names (as Unity does for unexposed ones).</summary>
        public static AudioMixer CreateAudioMixer(string name, params string[] exposedParameters)
        {
            return new AudioMixer(name, exposedParameters);
        }

        /// <summary>Fills entries of a string table (e.g. "UI", "Story") for a locale code (ja, en, zh-Hans, zh-Hant, ko).</summary>
        public static void AddStrings(string table, string localeCode, IDictionary<string, string> strings)
        {
            LocalizationSettings.StringDatabase.AddStrings(table, localeCode, strings);
        }

        static partial void ResetRendering()
        {
            RenderSettings.Reset();
            GraphicsSettings.defaultRenderPipeline = null;
            VolumeManager.Reset();
            Shader.ResetFound();
        }

        static partial void ResetAudio()
        {
            playedAudio.Clear();
            AudioSettings.outputSampleRate = 48000;
        }

        static partial void ResetLocalization()
        {
            LocalizationSettings.Reset();
        }
    }
}
