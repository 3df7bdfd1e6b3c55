// Stand-in for UnityEngine.ColorUtility: a Color as an HTML color string ("RRGGBB").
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
    }
}
