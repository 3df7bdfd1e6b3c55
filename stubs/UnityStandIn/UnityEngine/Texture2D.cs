// Stand-in for UnityEngine.Texture2D: an image whose pixels are kept in memory (inert: nothing is drawn).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds pixels as a Color array whatever the format, without mipmaps; the Apply overloads are
    /// empty, where Unity uploads the pixels to the GPU.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;

        // For Instantiate, which makes the copy first and then copies the fields.
        private Texture2D() { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size must not be negative.");
            widthValue = width;
            heightValue = height;
            pixels = new Color[width * height];
        }

        public override int width { get { return widthValue; } set { throw new NotSupportedException("Texture2D width is read only."); } }
        public override int height { get { return heightValue; } set { throw new NotSupportedException("Texture2D height is read only."); } }

        public void SetPixel(int x, int y, Color color)
        {
            // Out-of-range pixels are dropped here; Unity clamps or repeats them by wrap mode.
            if (x < 0 || y < 0 || x >= widthValue || y >= heightValue) return;
            pixels[y * widthValue + x] = color;
        }

        /// <summary>Pixels row by row from the bottom-left, width * height of them.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs width * height colors.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs width * height colors.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
