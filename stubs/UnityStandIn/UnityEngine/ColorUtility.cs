// Stand-in for UnityEngine.ColorUtility: HTML color strings ("#RRGGBB", names) to and from Color.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, without '#'.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }

        /// <summary>"RRGGBBAA" in upper-case hex, without '#'.</summary>
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
        }

        /// <summary>Parses #RGB, #RRGGBB, #RGBA, #RRGGBBAA or a basic color name (red, white, ...).</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1f, 1f, 1f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#') return TryParseName(htmlString, ref color);
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = new char[hex.Length * 2];
                for (int i = 0; i < hex.Length; i++) { expanded[i * 2] = hex[i]; expanded[i * 2 + 1] = hex[i]; }
                hex = new string(expanded);
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return false;
            if (hex.Length == 6) value = (value << 8) | 0xFF;
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }

        static bool TryParseName(string name, ref Color color)
        {
            switch (name.ToLowerInvariant())
            {
                case "red": color = Color.red; return true;
                case "cyan": color = Color.cyan; return true;
                case "blue": color = Color.blue; return true;
                case "darkblue": color = new Color32(0, 0, 160, 255); return true;
                case "lightblue": color = new Color32(173, 216, 230, 255); return true;
                case "purple": color = new Color32(128, 0, 128, 255); return true;
                case "yellow": color = new Color32(255, 255, 0, 255); return true;
                case "lime": color = new Color32(0, 255, 0, 255); return true;
                case "fuchsia":
                case "magenta": color = Color.magenta; return true;
                case "white": color = Color.white; return true;
                case "silver": color = new Color32(192, 192, 192, 255); return true;
                case "grey":
                case "gray": color = new Color32(128, 128, 128, 255); return true;
                case "black": color = Color.black; return true;
                case "orange": color = new Color32(255, 165, 0, 255); return true;
                case "brown": color = new Color32(165, 42, 42, 255); return true;
                case "maroon": color = new Color32(128, 0, 0, 255); return true;
                case "green": color = new Color32(0, 128, 0, 255); return true;
                case "olive": color = new Color32(128, 128, 0, 255); return true;
                case "navy": color = new Color32(0, 0, 128, 255); return true;
                case "teal": color = new Color32(0, 128, 128, 255); return true;
                case "aqua": color = Color.cyan; return true;
                default: return false;
            }
        }
    }
}
