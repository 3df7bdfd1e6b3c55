/*
 * Holds blink timing settings and turns the time since a blink began into an eyelid weight; the
 * interval and double-blink values are only exposed here.
 */
using System;
using UnityEngine;

/// <summary>
/// フィニッシャーの表情のまばたきの決め事(演出ごとに設定する。敵と味方で共通)。
/// </summary>
[Serializable]
public class FinisherBlinkSettings
{
    [Tooltip("まばたきの間隔の最小(秒)。毎回この範囲でランダムにして、機械っぽく見えないようにする")]
    [SerializeField, Min(0.5f)] float intervalMin = 2.5f;

    [Tooltip("まばたきの間隔の最大(秒)")]
    [SerializeField, Min(0.5f)] float intervalMax = 6f;

    [Tooltip("目を閉じるのにかかる時間(秒)")]
    [SerializeField, Min(0.01f)] float closeTime = 0.06f;

    [Tooltip("目を閉じたままの時間(秒)")]
    [SerializeField, Min(0f)] float holdTime = 0.04f;

    [Tooltip("目を開けるのにかかる時間(秒)。閉じるより少し遅い方が自然に見える")]
    [SerializeField, Min(0.01f)] float openTime = 0.1f;

    [Tooltip("続けて2回まばたきする確率(0〜1)")]
    [SerializeField, Range(0f, 1f)] float doubleBlinkChance = 0.2f;

    [Tooltip("2回続けてまばたきする時の、1回目と2回目の間のすき間(秒)")]
    [SerializeField, Min(0f)] float doubleBlinkGap = 0.08f;

    public float IntervalMin { get { return intervalMin; } }

    /// <summary>
    /// Never below IntervalMin, so a max set lower than the min still gives a usable range.
    /// </summary>
    public float IntervalMax { get { return Mathf.Max(intervalMin, intervalMax); } }

    public float CloseTime { get { return closeTime; } }
    public float HoldTime { get { return holdTime; } }
    public float OpenTime { get { return openTime; } }

    public float DoubleBlinkChance { get { return doubleBlinkChance; } }
    public float DoubleBlinkGap { get { return doubleBlinkGap; } }

    /// <summary>まばたき1回の長さ。</summary>
    public float TotalTime { get { return closeTime + holdTime + openTime; } }

    /// <summary>
    /// まばたきが始まってから elapsed 秒後の、まばたきの重み(0〜1)。
    /// 閉じる間は 0→1、閉じたままは 1、開ける間は 1→0。終わりは 0。
    /// </summary>
    public float GetWeight(float elapsed)
    {
        if (elapsed < 0f) return 0f;
        // Example with defaults (close 0.06, hold 0.04, open 0.1, total 0.2 s): elapsed 0.03 gives
        // 0.5, 0.08 falls in the hold and gives 1, 0.15 is 0.05 into opening and gives 0.5.
        if (elapsed < closeTime) return elapsed / closeTime;
        elapsed -= closeTime;
        if (elapsed < holdTime) return 1f;
        elapsed -= holdTime;
        if (elapsed < openTime) return 1f - elapsed / openTime;
        return 0f;
    }
}
