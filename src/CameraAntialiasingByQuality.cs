/*
 * Keeps the URP camera's antialiasing mode and SMAA quality in step with the active quality level.
 * It applies the current level when enabled, then again each time the level-changed event fires,
 * looking both settings up by level index in two inspector arrays.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// 画質レベルに合わせてアンチエイリアスを切り替える(Universal のカメラに付ける)。
/// 画質オプションが画像の品質を押し上げても、アンチエイリアスはカメラ側の設定なので
/// 低画質では切ったままにできない。それを画質レベルに結びつけるだけ。
///
/// モードは2つ(どちらも画面の「ガタガタ」を抑える後処理):
/// - FXAA は軽くてぼやけやすい。
/// - SMAA は細かくきれいだが少し重い。ぼやけない。
///
/// 画質が変わった時(オプションで切り替えた時を含む)に HandleQualityChanged が呼ばれる。
/// </summary>
[RequireComponent(typeof(Camera))]
public class CameraAntialiasingByQuality : MonoBehaviour
{
    [Tooltip("画質レベルの番号ごとのアンチエイリアス(0=低、1=中、2=高)。足りない番号は最後の値を使う")]
    [SerializeField]
    private AntialiasingMode[] modeByLevel = new AntialiasingMode[]
    {
        AntialiasingMode.FastApproximateAntialiasing,           // 低: FXAA = 軽い
        AntialiasingMode.SubpixelMorphologicalAntiAliasing,     // 中: SMAA
        AntialiasingMode.SubpixelMorphologicalAntiAliasing,     // 高: SMAA
    };

    [Tooltip("SMAA の細かさ(画質レベルの番号ごと)。高いほどきれいだが少し重い")]
    [SerializeField]
    private AntialiasingQuality[] smaaQualityByLevel = new AntialiasingQuality[]
    {
        AntialiasingQuality.Low,
        AntialiasingQuality.Medium,
        AntialiasingQuality.High,
    };

    private UniversalAdditionalCameraData cameraData;

    private void Awake()
    {
        cameraData = GetComponent<Camera>().GetUniversalAdditionalCameraData();
    }

    private void OnEnable()
    {
        // Subscribing and then applying the current level means a change made while disabled is
        // still picked up on re-enable.
        QualitySettings.activeQualityLevelChanged += HandleQualityChanged;
        Apply(QualitySettings.GetQualityLevel());
    }

    private void OnDisable()
    {
        // The event is static, so it must be removed here or it would keep calling into a disabled
        // or destroyed component.
        QualitySettings.activeQualityLevelChanged -= HandleQualityChanged;
    }

    /// <summary>
    /// 画質が変わった時。新しい画質レベルのアンチエイリアスをカメラに乗せる。
    /// </summary>
    private void HandleQualityChanged(int previousLevel, int currentLevel)
    {
        Apply(currentLevel);
    }

    public void Apply(int level)
    {
        // Fetched again if missing, so a call to Apply that arrives before Awake still reaches the
        // camera.
        if (cameraData == null)
        {
            cameraData = GetComponent<Camera>().GetUniversalAdditionalCameraData();
        }
        if (cameraData == null || modeByLevel == null || modeByLevel.Length == 0)
        {
            return;
        }
        // Levels outside the array are clamped to its ends: with three entries, level 5 uses index
        // 2 and -1 uses index 0. The quality array is clamped on its own, so the two arrays may
        // differ in length.
        cameraData.antialiasing = modeByLevel[Mathf.Clamp(level, 0, modeByLevel.Length - 1)];
        if (smaaQualityByLevel != null && smaaQualityByLevel.Length > 0)
        {
            cameraData.antialiasingQuality =
                smaaQualityByLevel[Mathf.Clamp(level, 0, smaaQualityByLevel.Length - 1)];
        }
    }
}
