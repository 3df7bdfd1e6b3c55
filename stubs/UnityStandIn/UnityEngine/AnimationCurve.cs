// Stand-in for UnityEngine.AnimationCurve: keyed curve evaluated by cubic Hermite interpolation of its tangents.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] List<Keyframe> m_Curve = new List<Keyframe>();
        [SerializeField] WrapMode m_PreInfinity = WrapMode.ClampForever;
        [SerializeField] WrapMode m_PostInfinity = WrapMode.ClampForever;

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) this.keys = keys;
        }

        /// <summary>A copy of the keys, sorted by time; setting replaces them all.</summary>
        public Keyframe[] keys
        {
            get => m_Curve.ToArray();
            set
            {
                m_Curve = new List<Keyframe>(value ?? new Keyframe[0]);
                m_Curve.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Curve.Count;

        public Keyframe this[int index] => m_Curve[index];

        public WrapMode preWrapMode { get => m_PreInfinity; set => m_PreInfinity = value; }
        public WrapMode postWrapMode { get => m_PostInfinity; set => m_PostInfinity = value; }

        /// <summary>Adds a key at the time (tangents 0); returns its index, or -1 when a key already sits there.</summary>
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < m_Curve.Count && m_Curve[index].time < key.time) index++;
            if (index < m_Curve.Count && m_Curve[index].time == key.time) return -1;
            m_Curve.Insert(index, key);
            return index;
        }

        public void RemoveKey(int index) => m_Curve.RemoveAt(index);

        public int MoveKey(int index, Keyframe key)
        {
            m_Curve.RemoveAt(index);
            int added = AddKey(key);
            return added;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, tangent, tangent), new Keyframe(timeEnd, valueEnd, tangent, tangent));
        }

        /// <summary>An S-curve from (timeStart, valueStart) to (timeEnd, valueEnd), flat at both ends.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public float Evaluate(float time)
        {
            int count = m_Curve.Count;
            if (count == 0) return 0f;
            Keyframe first = m_Curve[0], last = m_Curve[count - 1];
            if (count == 1) return first.value;

            float start = first.time, end = last.time, span = end - start;
            if (time < start) time = Wrap(time, start, span, m_PreInfinity);
            else if (time > end) time = Wrap(time, start, span, m_PostInfinity);
            if (time <= start) return first.value;
            if (time >= end) return last.value;

            int i = 1;
            while (i < count - 1 && m_Curve[i].time < time) i++;
            return Hermite(m_Curve[i - 1], m_Curve[i], time);
        }

        static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, span);
                case WrapMode.PingPong:
                {
                    float t = Mathf.Repeat(time - start, span * 2f);
                    return start + (span - Math.Abs(t - span));
                }
                default:
                    return time;
            }
        }

        static float Hermite(Keyframe a, Keyframe b, float time)
        {
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            // An infinite tangent makes a step: the curve holds the first key's value.
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * m1;
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_PreInfinity != other.m_PreInfinity || m_PostInfinity != other.m_PostInfinity || m_Curve.Count != other.m_Curve.Count) return false;
            for (int i = 0; i < m_Curve.Count; i++) if (!m_Curve[i].Equals(other.m_Curve[i])) return false;
            return true;
        }

        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);
        public override int GetHashCode() => m_Curve.Count;
    }
}
