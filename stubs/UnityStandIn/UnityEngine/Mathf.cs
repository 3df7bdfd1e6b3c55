// Stand-in for UnityEngine.Mathf: float math helpers with Unity's semantics.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = PI * 2f / 360f;
        public const float Rad2Deg = 1f / Deg2Rad;
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static float Log10(float f) => (float)Math.Log10(f);

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values)
        {
            if (values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }

        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        // Unity rounds half to even.
        public static float Round(float f) => (float)Math.Round(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float Clamp(float value, float min, float max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
            return value;
        }

        public static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

        public static float LerpAngle(float a, float b, float t)
        {
            float delta = Repeat(b - a, 360f);
            if (delta > 180f) delta -= 360f;
            return a + delta * Clamp01(t);
        }

        public static float InverseLerp(float a, float b, float value)
        {
            if (a != b) return Clamp01((value - a) / (b - a));
            return 0f;
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Abs(target - current) <= maxDelta) return target;
            return current + Sign(target - current) * maxDelta;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);

        public static bool Approximately(float a, float b)
        {
            return Abs(b - a) < Max(0.000001f * Max(Abs(a), Abs(b)), Epsilon * 8f);
        }

        /// <summary>
        /// Unity's PerlinNoise may return values slightly below 0 or above 1, while this version is
        /// always clamped to 0..1.
        /// </summary>
        public static float PerlinNoise(float x, float y) => Noise.Perlin(x, y);

        /// <summary>2D gradient noise: smooth, deterministic, in 0..1 (0.5 at integer lattice points).</summary>
        static class Noise
        {
            static readonly int[] perm = BuildPermutation();

            static int[] BuildPermutation()
            {
                var p = new int[512];
                for (int i = 0; i < 256; i++) p[i] = i;
                // Fixed shuffle from a small linear congruential generator.
                uint s = 0x2545F491u;
                for (int i = 255; i > 0; i--)
                {
                    s = s * 1664525u + 1013904223u;
                    int j = (int)((s >> 8) % (uint)(i + 1));
                    (p[i], p[j]) = (p[j], p[i]);
                }
                for (int i = 0; i < 256; i++) p[256 + i] = p[i];
                return p;
            }

            static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

            static float Grad(int hash, float x, float y)
            {
                switch (hash & 7)
                {
                    case 0: return x + y;
                    case 1: return -x + y;
                    case 2: return x - y;
                    case 3: return -x - y;
                    case 4: return x;
                    case 5: return -x;
                    case 6: return y;
                    default: return -y;
                }
            }

            public static float Perlin(float x, float y)
            {
                if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) return 0.5f;
                double fx = Math.Floor(x), fy = Math.Floor(y);
                int xi = (int)((long)fx & 255), yi = (int)((long)fy & 255);
                float xf = (float)(x - fx), yf = (float)(y - fy);
                float u = Fade(xf), v = Fade(yf);
                int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1];
                int ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
                float x1 = LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
                float x2 = LerpUnclamped(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
                float n = LerpUnclamped(x1, x2, v);
                return Clamp01(0.5f + n * 0.5f);
            }
        }
    }
}
