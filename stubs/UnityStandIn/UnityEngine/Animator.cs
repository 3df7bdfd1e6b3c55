// Stand-in for UnityEngine.Animator: inert; keeps its avatar, controller, settings and parameter values (read back with GetFloat) and finds humanoid bones by name.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        /// <summary>Parameter values (not saved with the component: a copy made by Instantiate starts with none).</summary>
        private sealed class Parameters
        {
            public Animator owner;
            public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
            public readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        }

        [SerializeField] private Avatar m_Avatar;
        [SerializeField] private RuntimeAnimatorController m_Controller;
        [SerializeField] private bool m_ApplyRootMotion;
        [SerializeField] private AnimatorCullingMode m_CullingMode;
        private Parameters parameters;

        private Parameters Values
        {
            get
            {
                if (parameters == null || parameters.owner != this) parameters = new Parameters { owner = this };
                return parameters;
            }
        }

        public Avatar avatar
        {
            get { return m_Avatar; }
            set { m_Avatar = value; }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_Controller; }
            set { m_Controller = value; }
        }

        public bool applyRootMotion
        {
            get { return m_ApplyRootMotion; }
            set { m_ApplyRootMotion = value; }
        }

        public AnimatorCullingMode cullingMode
        {
            get { return m_CullingMode; }
            set { m_CullingMode = value; }
        }

        public bool isHuman { get { return m_Avatar != null && m_Avatar.isHuman; } }

        public float humanScale { get { return isHuman ? m_Avatar.humanScale : 1f; } }

        /// <summary>
        /// A humanoid's bone: the first transform under this one (inactive included) named as the bone
        /// ("Head", "LeftHand", ...), or ending with ":" and that name; null when not humanoid or not found.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string bone = humanBoneId.ToString();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                if (string.Equals(n, bone, StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith(":" + bone, StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>The CRC-32 of the name's UTF-8 bytes, as a signed int (the same name always gives the same id).</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public void SetFloat(int id, float value) { Values.floats[id] = value; }

        /// <summary>Moves the value towards <paramref name="value"/>, about two thirds of the way per <paramref name="dampTime"/>.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            if (dampTime <= 0f)
            {
                SetFloat(id, value);
                return;
            }
            float current = GetFloat(id);
            float k = 1f - (float)Math.Exp(-Math.Max(0f, deltaTime) / dampTime);
            Values.floats[id] = current + (value - current) * k;
        }

        public float GetFloat(int id) { return Values.floats.TryGetValue(id, out float v) ? v : 0f; }

        /// <summary>A trigger stays set until ResetTrigger (no state machine consumes it here).</summary>
        public void SetTrigger(int id) { Values.bools[id] = true; }

        public void ResetTrigger(int id) { Values.bools[id] = false; }

        /// <summary>Rebinds to the model's current hierarchy (nothing is bound here).</summary>
        public void Rebind()
        {
        }
    }
}
