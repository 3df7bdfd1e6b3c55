// Stand-in for UnityEngine.Audio.AudioMixer (asset): exposed parameter values kept in a dictionary (nothing is mixed).
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        // Made by the host (Engine.CreateAudioMixer), as Unity loads mixers from assets.
        private readonly HashSet<string> exposed;
        private readonly Dictionary<string, float> values = new Dictionary<string, float>();

        internal AudioMixer(string name, IEnumerable<string> exposedParameters)
        {
            this.name = name;
            exposed = exposedParameters != null ? new HashSet<string>(exposedParameters) : new HashSet<string>();
        }

        /// <summary>Sets an exposed parameter; false (nothing set) for a name that is not exposed.
        /// A mixer made with no exposed names takes any name.</summary>
        public bool SetFloat(string name, float value)
        {
            if (name == null || (exposed.Count > 0 && !exposed.Contains(name))) return false;
            values[name] = value;
            return true;
        }

        /// <summary>The value last set; false when none has been set.</summary>
        public bool GetFloat(string name, out float value)
        {
            if (name != null && values.TryGetValue(name, out value)) return true;
            value = 0f;
            return false;
        }
    }
}
