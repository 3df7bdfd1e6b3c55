// Stand-in for UnityEngine.Gradient (+ GradientColorKey, GradientAlphaKey, GradientMode): color keys and alpha keys blended over 0..1.
using System;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2,
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        [SerializeField] GradientColorKey[] m_ColorKeys =
            { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys =
            { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        [SerializeField] GradientMode m_Mode = GradientMode.Blend;

        public Gradient() { }

        /// <summary>Copies of the color keys, sorted by time; setting replaces them.</summary>
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                var keys = (GradientColorKey[])(value ?? new GradientColorKey[0]).Clone();
                Array.Sort(keys, (a, b) => a.time.CompareTo(b.time));
                m_ColorKeys = keys;
            }
        }

        /// <summary>Copies of the alpha keys, sorted by time; setting replaces them.</summary>
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                var keys = (GradientAlphaKey[])(value ?? new GradientAlphaKey[0]).Clone();
                Array.Sort(keys, (a, b) => a.time.CompareTo(b.time));
                m_AlphaKeys = keys;
            }
        }

        public GradientMode mode { get => m_Mode; set => m_Mode = value; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>The color at time (0..1): keys blended linearly, or in Fixed mode the next key's value.</summary>
        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        Color EvaluateColor(float time)
        {
            GradientColorKey[] keys = m_ColorKeys;
            if (keys.Length == 0) return Color.white;
            if (time <= keys[0].time) return keys[0].color;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > keys[i].time) continue;
                if (m_Mode == GradientMode.Fixed) return keys[i].color;
                float span = keys[i].time - keys[i - 1].time;
                float t = span > 0f ? (time - keys[i - 1].time) / span : 1f;
                return Color.LerpUnclamped(keys[i - 1].color, keys[i].color, t);
            }
            return keys[keys.Length - 1].color;
        }

        float EvaluateAlpha(float time)
        {
            GradientAlphaKey[] keys = m_AlphaKeys;
            if (keys.Length == 0) return 1f;
            if (time <= keys[0].time) return keys[0].alpha;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > keys[i].time) continue;
                if (m_Mode == GradientMode.Fixed) return keys[i].alpha;
                float span = keys[i].time - keys[i - 1].time;
                float t = span > 0f ? (time - keys[i - 1].time) / span : 1f;
                return Mathf.LerpUnclamped(keys[i - 1].alpha, keys[i].alpha, t);
            }
            return keys[keys.Length - 1].alpha;
        }

        public bool Equals(Gradient other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_Mode != other.m_Mode || m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length) return false;
            for (int i = 0; i < m_ColorKeys.Length; i++) if (!m_ColorKeys[i].Equals(other.m_ColorKeys[i])) return false;
            for (int i = 0; i < m_AlphaKeys.Length; i++) if (!m_AlphaKeys[i].Equals(other.m_AlphaKeys[i])) return false;
            return true;
        }

        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => m_ColorKeys.Length ^ (m_AlphaKeys.Length << 4);
    }
}
