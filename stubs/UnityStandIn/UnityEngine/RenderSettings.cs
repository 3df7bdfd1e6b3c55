// Stand-in for UnityEngine.RenderSettings: the scene's ambient light, fog, skybox and sun, kept (inert: nothing is lit).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        /// <summary>Flat ambient colour: the same value as ambientSkyColor, as in Unity.</summary>
        public static Color ambientLight { get { return ambientSkyColor; } set { ambientSkyColor = value; } }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; }

        /// <summary>Unity's defaults for a new scene (Engine.Boot).</summary>
        internal static void Reset()
        {
            ambientMode = AmbientMode.Skybox;
            ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            ambientProbe = default;
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            skybox = null;
            sun = null;
            reflectionIntensity = 1f;
        }
    }
}
