// Stand-in for UnityEngine.Gradient (+ GradientColorKey, GradientAlphaKey, GradientMode): color keys and alpha keys over 0..1, kept as data.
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
        /// <summary>
        /// Any number of keys is kept here, while Unity's gradient holds at most eight colour keys
        /// and eight alpha keys.
        /// </summary>
        [SerializeField] GradientColorKey[] m_ColorKeys =
            { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys =
            { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        /// <summary>
        /// The mode is stored and compared but has no public property. This stub also has no
        /// Evaluate, unlike Unity's Gradient.
        /// </summary>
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

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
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
