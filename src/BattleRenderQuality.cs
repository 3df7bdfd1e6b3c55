/*
 * Serves one ScriptableObject asset from Resources that holds per-quality-level rows plus the
 * shadow step and cascade padding values. Load caches the asset in a static field after the first
 * successful load. ForLevel maps any level number onto an existing row. The field initializer
 * supplies three rows for levels 0 to 2, which a newly created asset starts with.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>戦闘の見た目の設定(データで持つ)
/// まだ作られていなければ、画質の選択所に作る：Project の右クリック→ Create → Defense → Battle Render Quality</summary>
[CreateAssetMenu(menuName = "Defense/Battle Render Quality", fileName = "BattleRenderQuality")]
public class BattleRenderQuality : ScriptableObject
{
    private const string ResourcePath = "BattleRenderQuality";
    /// <summary>
    /// Shared by all callers; while the asset is missing it stays null, so each Load tries
    /// Resources.Load again.
    /// </summary>
    private static BattleRenderQuality loaded;

    [Tooltip("画質レベルの番号ごとの描き方(0=低、1=中、2=高)。足りない番号は最後の値を使う")]
    [SerializeField] private BattleQualityLevel[] levels = new BattleQualityLevel[]
    {
        new BattleQualityLevel
        {
            // Level 0 row: the shortest shadow range, and Bloom at quarter resolution without
            // high-quality filtering; each later row raises both.
            shadowDistanceScale = 1.2f,
            shadowDistanceMargin = 10f,
            shadowDistanceMin = 30f,
            shadowDistanceMax = 130f,
            bloomDownscale = BloomDownscaleMode.Quarter,
            bloomHighQualityFiltering = false,
        },
        new BattleQualityLevel
        {
            shadowDistanceScale = 1.5f,
            shadowDistanceMargin = 15f,
            shadowDistanceMin = 35f,
            shadowDistanceMax = 170f,
            bloomDownscale = BloomDownscaleMode.Half,
            bloomHighQualityFiltering = false,
        },
        new BattleQualityLevel
        {
            shadowDistanceScale = 1.9f,
            shadowDistanceMargin = 25f,
            shadowDistanceMin = 40f,
            shadowDistanceMax = 220f,
            bloomDownscale = BloomDownscaleMode.Half,
            bloomHighQualityFiltering = true,
        },
    };

    [Tooltip("影の距離を、この m ごとに区切って変える。少しズームするたびに影の絵が作り直されて、影のふちがチラつくのを防ぐ")]
    [Min(1f)]
    [SerializeField] private float shadowDistanceStep = 5f;

    [Tooltip("影の細かい区切り(カスケード)を、見ている所よりこの m だけ奥まで届かせる。見ている所のキャラが、いつも細かい影に入るように")]
    [Min(0f)]
    [SerializeField] private float cascadePadding = 5f;

    /// <summary>
    /// Read-only accessors; the values are only edited in the Inspector.
    /// </summary>
    public float ShadowDistanceStep
    {
        get { return shadowDistanceStep; }
    }

    public float CascadePadding
    {
        get { return cascadePadding; }
    }

    /// <summary>最初に1回だけ読み込み、戦闘中ずっと使う。設定のファイルがなければ null</summary>
    public static BattleRenderQuality Load()
    {
        if (loaded == null)
        {
            loaded = Resources.Load<BattleRenderQuality>(ResourcePath);
        }

        return loaded;
    }

    /// <summary>画質レベルの番号から、その画質の描き方を返す</summary>
    public BattleQualityLevel ForLevel(int level)
    {
        // A missing or empty array yields null, which Apply treats as adding no volume.
        if (levels == null || levels.Length == 0)
        {
            return null;
        }

        // Out-of-range levels are clamped: -1 uses row 0, and with three rows level 5 uses row 2.
        return levels[Mathf.Clamp(level, 0, levels.Length - 1)];
    }
}
