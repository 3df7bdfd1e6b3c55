/*
 * Holds one quality level's numbers: a shadow distance derived from how far the camera looks, and
 * the Bloom settings that BattlePostQualityVolume writes into its override volume.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>画質レベルごとの描き方の数字。BattleRenderQuality(効果の設定)の中に、レベルの数だけ入る</summary>
[Serializable]
public class BattleQualityLevel
{
    [Header("影の届く距離(QO-2)")]
    [Tooltip("カメラから見ている所までの距離に掛ける倍率。画面の奥まで影を出すため、1 より大きくする")]
    [Min(1f)]
    public float shadowDistanceScale = 2f;

    [Tooltip("倍率を掛けた後に足す距離(m)")]
    [Min(0f)]
    public float shadowDistanceMargin = 15f;

    [Tooltip("影の距離の下限(m)。寄った時に、近くの影まで切れないように")]
    [Min(5f)]
    public float shadowDistanceMin = 35f;

    [Tooltip("影の距離の上限(m)。遠いほど影の絵が粗くなり、影を落とす物も増えて重くなる")]
    [Min(5f)]
    public float shadowDistanceMax = 200f;

    [Header("光のにじみ(QO-3)")]
    [Tooltip("光のにじみを計算する大きさ。Quarter は Half より軽いが、にじみが少し粗くなる")]
    public BloomDownscaleMode bloomDownscale;

    [Tooltip("光のにじみを、なめらかに広げるか(少し重い)")]
    public bool bloomHighQualityFiltering = true;

    /// <summary>いまのズーム中で見ている所までの距離(焦点のずれで出るカメラ距離)から、影の届く距離を求める</summary>
    public float ShadowDistanceFor(float cameraDistance)
    {
        // Taking the larger bound keeps Clamp valid even if the maximum is set below the minimum;
        // then the minimum wins.
        float maxAllowed = Mathf.Max(shadowDistanceMin, shadowDistanceMax);
        // With the defaults 2, 15, 35 and 200: a camera distance of 30 gives 30*2+15 = 75; 5 gives
        // 25, raised to 35; 100 gives 215, cut to 200.
        return Mathf.Clamp(cameraDistance * shadowDistanceScale + shadowDistanceMargin, shadowDistanceMin, maxAllowed);
    }
}
