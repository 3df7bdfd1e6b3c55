// Stand-in for UnityEngine.Audio.AudioMixer (asset): exposed parameter values kept (nothing is mixed).
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private struct Parameter
        {
            public string name;
            public float value;
        }

        // Made by the host (Engine.CreateAudioMixer), as Unity loads mixers from assets. An array and a
        // list of structs, so a copy made by Instantiate keeps its own values.
        private string[] exposed = new string[0];
        private List<Parameter> values = new List<Parameter>();

        private AudioMixer() { }

        internal AudioMixer(string name, IEnumerable<string> exposedParameters)
        {
            this.name = name;
            exposed = exposedParameters != null ? new List<string>(exposedParameters).ToArray() : new string[0];
        }

        /// <summary>Sets an exposed parameter; false (nothing set) for a name that is not exposed.
        /// A mixer made with no exposed names takes any name.</summary>
        public bool SetFloat(string name, float value)
        {
            if (name == null || (exposed.Length > 0 && Array.IndexOf(exposed, name) < 0)) return false;
            int i = values.FindIndex(p => p.name == name);
            if (i >= 0) values[i] = new Parameter { name = name, value = value };
            else values.Add(new Parameter { name = name, value = value });
            return true;
        }

        /// <summary>The value last set; false when none has been set.</summary>
        public bool GetFloat(string name, out float value)
        {
            int i = name != null ? values.FindIndex(p => p.name == name) : -1;
            value = i >= 0 ? values[i].value : 0f;
            return i >= 0;
        }
    }
}
