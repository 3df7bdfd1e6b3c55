/*
 * While this component is enabled, including in edit mode through ExecuteAlways, it overrides the
 * scene's global ambient light, fog and sun. On enable it saves the current RenderSettings values,
 * switches to three-colour ambient with fog off, and makes its own light the sun. It also turns
 * off every other enabled directional light. On disable it writes the saved values back and
 * re-enables those lights. The applied flag keeps Apply and Restore paired, so a second Apply
 * cannot overwrite the saved values with ones it already overrode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// その場所の空気(太陽と環境光)を、出ている間だけ上書きする
///
/// 出た時に今の設定を覚えて、この場所の太陽と照り返しの色にする。
/// 消えた時に覚えた設定へ戻す。
/// </summary>
[ExecuteAlways]
public class EndingAtmosphere : MonoBehaviour
{
    [Tooltip("この場所の太陽(平行な光)。出ている間は、これを主な光にする")]
    [SerializeField] private Light sun;

    [Tooltip("空からの光の色(上から当たる環境光)。仮置き")]
    [SerializeField] private Color skyColor = new(0.62f, 0.74f, 0.9f);

    [Tooltip("横から当たる環境光の色(海と空の照り返し)。仮置き")]
    [SerializeField] private Color equatorColor = new(0.56f, 0.66f, 0.7f);

    [Tooltip("下から当たる環境光の色(白い砂と海の照り返し)。仮置き")]
    [SerializeField] private Color groundColor = new(0.5f, 0.48f, 0.42f);

    private bool applied;
    private AmbientMode savedMode;
    private Color savedSky;
    private Color savedEquator;
    private Color savedGround;
    private Color savedAmbient;
    private bool savedFog;
    private Light savedSun;
    private readonly List<Light> hiddenLights = new();

    /// <summary>太陽と色を受け取る</summary>
    public void Setup(Light newSun, Color sky, Color equator, Color ground)
    {
        // Values set here while the component is already applied only take effect the next time it
        // is enabled.
        sun = newSun;
        skyColor = sky;
        equatorColor = equator;
        groundColor = ground;
    }

    private void OnEnable()
    {
        Apply();
    }

    private void OnDisable()
    {
        Restore();
    }

    private void Apply()
    {
        if (applied)
        {
            return;
        }
        applied = true;

        savedMode = RenderSettings.ambientMode;
        savedSky = RenderSettings.ambientSkyColor;
        savedEquator = RenderSettings.ambientEquatorColor;
        savedGround = RenderSettings.ambientGroundColor;
        savedAmbient = RenderSettings.ambientLight;
        savedFog = RenderSettings.fog;
        savedSun = RenderSettings.sun;

        // この場所の環境光。空・横・下を別の色にして、
        // 白い建物の下回りに空と砂の照り返しが入るようにする
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = skyColor;
        RenderSettings.ambientEquatorColor = equatorColor;
        RenderSettings.ambientGroundColor = groundColor;
        RenderSettings.fog = false;

        // この場所の太陽を主な光にする
        RenderSettings.sun = sun;

        // 自分の太陽1つで照らす。ほかに点いている平行な光は消しておき、終わりに戻す
        hiddenLights.Clear();
        // This searches the loaded scenes' Light components; FindObjectsByType skips inactive
        // objects by default, and no order is needed.
        var all = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        foreach (var light in all)
        {
            // Lights that were already off are skipped, so Restore never turns on a light that was
            // off beforehand.
            if (light == sun || light.type != LightType.Directional || !light.enabled)
            {
                continue;
            }
            light.enabled = false;
            hiddenLights.Add(light);
        }
    }

    private void Restore()
    {
        if (!applied)
        {
            return;
        }
        applied = false;

        RenderSettings.ambientMode = savedMode;
        RenderSettings.ambientSkyColor = savedSky;
        RenderSettings.ambientEquatorColor = savedEquator;
        RenderSettings.ambientGroundColor = savedGround;
        RenderSettings.ambientLight = savedAmbient;
        RenderSettings.fog = savedFog;
        // The saved sun is written back even if it was null, which returns the scene to having no
        // sun.
        RenderSettings.sun = savedSun;

        foreach (var light in hiddenLights)
        {
            // A hidden light destroyed in the meantime compares equal to null under Unity's object
            // check and is skipped.
            if (light != null)
            {
                light.enabled = true;
            }
        }
        hiddenLights.Clear();
    }
}
