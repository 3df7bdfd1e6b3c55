/*
 * Picks per-quality-level settings for drawing the backdrop from a ScriptableObject asset loaded
 * once from Resources, and falls back to a default level when the asset or an entry is missing.
 * Current reads the device's quality level and ForLevel maps it to an entry. Callers then use
 * ScaledSize for render target sizes and ApplyToCamera to push the antialiasing settings onto a
 * URP camera.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// 背景の画質の段階表(端末の画質レベルごとに、背景の描き方を決める)
/// </summary>
[CreateAssetMenu(menuName = "Defense/Story/Backdrop Render Quality", fileName = "BackdropRenderQuality")]
public class BackdropRenderQuality : ScriptableObject
{
    /// <summary>
    /// Indexed by the QualitySettings level. ForLevel clamps the index, so with three entries level
    /// 5 uses entry 2 and level -1 uses entry 0, and a null entry yields Fallback.
    /// </summary>
    [Tooltip("画質レベルの番号ごとの描き方(0=低、1=中、2=高)。足りない番号は最後の値を使う")]
    [SerializeField] private BackdropQualityLevel[] levels = new BackdropQualityLevel[]
    {
        new BackdropQualityLevel
        {
            // Fields not set in an entry keep the BackdropQualityLevel defaults.
            resolutionScale     = 0.67f,
            depthOfField        = false,
            bloomDownscale      = BloomDownscaleMode.Quarter,
        },
        new BackdropQualityLevel
        {
            resolutionScale     = 0.85f,
        },
        new BackdropQualityLevel
        {
            resolutionScale            = 1f,
            depthOfFieldHighQuality    = true,
            bloomHighQualityFiltering  = true,
            antialiasing               = AntialiasingMode.SubpixelMorphologicalAntiAliasing,
        },
    };

    private const string ResourcePath = "BackdropRenderQuality";
    private static BackdropRenderQuality loaded;
    /// <summary>設定ファイルや段階が無いときに使う既定の描き方</summary>
    private static readonly BackdropQualityLevel Fallback = new BackdropQualityLevel();

    /// <summary>設定ファイルを読み込む(なければ null)</summary>
    public static BackdropRenderQuality Load()
    {
        // Only a found asset is cached, so while the asset is missing every call tries
        // Resources.Load again.
        if (loaded == null) loaded = Resources.Load<BackdropRenderQuality>(ResourcePath);
        return loaded;
    }

    /// <summary>今の端末の画質に合わせた描き方。設定ファイルが無ければ既定の描き方</summary>
    public static BackdropQualityLevel Current()
    {
        BackdropRenderQuality asset = Load();
        if (asset == null) return Fallback;
        return asset.ForLevel(QualitySettings.GetQualityLevel());
    }

    /// <summary>指定した番号の段階。足りなければ最後(一番高い段階)</summary>
    public BackdropQualityLevel ForLevel(int level)
    {
        if (levels == null || levels.Length == 0) return Fallback;
        return levels[Mathf.Clamp(level, 0, levels.Length - 1)] ?? Fallback;
    }

    /// <summary>端末の画面の大きさに、段階の作り方の大きさを掛けた結果(描画台の大きさに使う)</summary>
    public static int ScaledSize(int screenSize, BackdropQualityLevel level)
        => Mathf.Max(64, Mathf.RoundToInt(screenSize * level.resolutionScale));

    /// <summary>描き方の段階を、1台のカメラの仕組み(アンチエイリアスの種類・品質)に反映する</summary>
    public static void ApplyToCamera(Camera camera, BackdropQualityLevel level)
    {
        if (camera == null) return;
        UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
        data.antialiasing = level.antialiasing;
        data.antialiasingQuality = level.smaaQuality;
    }
}
