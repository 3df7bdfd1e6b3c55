// Stand-in for UnityEngine.Rendering.SphericalHarmonicsL2: 3 x 9 lighting coefficients, kept as values.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        [InlineArray(27)]
        private struct Coefficients
        {
            private float element;
        }

        private Coefficients c;

        /// <summary>Coefficient of a colour channel (0 red, 1 green, 2 blue); coefficient 0 is the constant term.</summary>
        public float this[int rgb, int coefficient]
        {
            get { return c[Index(rgb, coefficient)]; }
            set { c[Index(rgb, coefficient)] = value; }
        }

        private static int Index(int rgb, int coefficient)
        {
            if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("SphericalHarmonicsL2 index out of range.");
            return rgb * 9 + coefficient;
        }

        /// <summary>Adds light that is the same from every direction: it goes to the constant term.</summary>
        public void AddAmbientLight(Color color)
        {
            this[0, 0] += color.r;
            this[1, 0] += color.g;
            this[2, 0] += color.b;
        }

        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++)
            {
                if (c[i] != other.c[i]) return false;
            }
            return true;
        }

        public override bool Equals(object obj) { return obj is SphericalHarmonicsL2 o && Equals(o); }
        public override int GetHashCode() { return HashCode.Combine(c[0], c[9], c[18]); }
    }
}
