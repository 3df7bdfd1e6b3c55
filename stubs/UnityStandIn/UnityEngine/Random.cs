// Stand-in for UnityEngine.Random: the engine's global seeded random numbers (xorshift128 generator of its own).
using System;

namespace UnityEngine
{
    public static class Random
    {
        const int DefaultSeed = 0;

        static uint s0, s1, s2, s3;

        static Random() => InitState(DefaultSeed);

        /// <summary>Seeds the generator; the same seed gives the same sequence.</summary>
        public static void InitState(int seed)
        {
            // Spread the seed over the four state words with a splitmix step each.
            ulong z = (ulong)(uint)seed;
            s0 = NextSeedWord(ref z);
            s1 = NextSeedWord(ref z);
            s2 = NextSeedWord(ref z);
            s3 = NextSeedWord(ref z);
            if ((s0 | s1 | s2 | s3) == 0) s0 = 1;
        }

        static uint NextSeedWord(ref ulong z)
        {
            z += 0x9E3779B97F4A7C15UL;
            ulong x = z;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return (uint)(x ^ (x >> 31));
        }

        static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        /// <summary>A float in 0..1, both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFF) / (float)0x7FFFFF;

        /// <summary>A float between min and max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int from min (included) to max (excluded); min when they are equal. With max below min,
        /// the range runs downwards: min included, max excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)((long)maxExclusive - minInclusive);
                return (int)(minInclusive + (long)(NextUInt() % span));
            }
            if (minInclusive > maxExclusive)
            {
                uint span = (uint)((long)minInclusive - maxExclusive);
                return (int)(minInclusive - (long)(NextUInt() % span));
            }
            return minInclusive;
        }

        /// <summary>A point inside the circle of radius 1, evenly spread.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f;
                float radius = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }

        /// <summary>A point inside the sphere of radius 1, evenly spread.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 direction = onUnitSphere;
                float radius = (float)Math.Pow(value, 1.0 / 3.0);
                return direction * radius;
            }
        }

        /// <summary>A point on the surface of the sphere of radius 1, evenly spread.</summary>
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = value * 2f - 1f;
                float angle = value * Mathf.PI * 2f;
                float ring = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(ring * (float)Math.Cos(angle), ring * (float)Math.Sin(angle), z);
            }
        }
    }
}
