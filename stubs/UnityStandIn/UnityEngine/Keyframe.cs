// Stand-in for UnityEngine.Keyframe: one key of an AnimationCurve (time, value, tangents).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] float m_Time;
        [SerializeField] float m_Value;
        [SerializeField] float m_InTangent;
        [SerializeField] float m_OutTangent;

        public Keyframe(float time, float value) { m_Time = time; m_Value = value; m_InTangent = 0f; m_OutTangent = 0f; }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        /// <summary>
        /// Only time has a property here; Unity's Keyframe also exposes value, inTangent and
        /// outTangent.
        /// </summary>
        public float time { get => m_Time; set => m_Time = value; }
    }
}
