/*
 * Holds inspector settings that randomize how enemies appear, and provides Roll methods that each
 * draw one value from UnityEngine.Random. Each min/max pair is put in order with Mathf.Min and
 * Mathf.Max before the draw, so a pair entered backwards in the inspector still gives a value
 * between the two numbers. None of the methods writes to a field, and nothing is kept between
 * calls, so callers can read the properties and call the Roll methods in any order and as often as
 * they need.
 */
using System;
using UnityEngine;

/// <summary>
/// 敵の出方に、プレイのたびのバリエーションを加える設定。
/// 値(HP・速度・攻撃力・間隔の長さ)は動かさず、出方(どの順で・どう散らして・
/// どれくらい刻んで出すか)だけを乱す。出す数の合計は変えない。
/// </summary>
[Serializable]
public class SpawnRandomness
{
    /// <summary>
    /// Only the Enabled property reads this field; none of the Roll methods checks it, so they
    /// still return random values when it is off.
    /// </summary>
    [Tooltip("オンなら、下の設定で出方をランダムにする。オフなら、前と同じ出方(グループ順・レーン順・決まった間隔)")]
    [SerializeField] private bool enabled = true;

    [Header("種類の混ぜ方")]
    [Tooltip("グループ(敵の種類)をどれくらい混ぜるか。0=グループの順番どおり、1=ほぼバラバラ。少し混ぜると、標準型の中にたまに硬い型が混ざる")]
    [Range(0f, 1f)]
    [SerializeField] private float mixStrength = 0.5f;

    [Header("群れ")]
    [Tooltip("1つの群れの最小の数")]
    [Min(1)]
    [SerializeField] private int packSizeMin = 2;

    [Tooltip("1つの群れの最大の数")]
    [Min(1)]
    [SerializeField] private int packSizeMax = 6;

    [Tooltip("群れと群れの間の休み(秒)の最小")]
    [Min(0f)]
    [SerializeField] private float packPauseMin = 1f;

    [Tooltip("群れと群れの間の休み(秒)の最大")]
    [Min(0f)]
    [SerializeField] private float packPauseMax = 4f;

    [Tooltip("群れの中の出現間隔に掛ける倍率の最小(グループの Spawn Interval に掛ける)")]
    [Min(0f)]
    [SerializeField] private float intervalScaleMin = 0.7f;

    [Tooltip("群れの中の出現間隔に掛ける倍率の最大")]
    [Min(0f)]
    [SerializeField] private float intervalScaleMax = 1.3f;

    [Header("同時攻撃")]
    [Tooltip("群れを出す時に、「別々のレーンから同時に、複数の群れを出す」になる確率。1か所ずつ順番に来ると各個撃破されやすいので、複数の場所を同時に守らせて圧力を上げるため")]
    [Range(0f, 1f)]
    [SerializeField] private float simultaneousChance = 0.40f;

    [Tooltip("同時攻撃の時に、同時に出す群れの数の最小(レーンの数より多くはならない)")]
    [Min(2)]
    [SerializeField] private int simultaneousPacksMin = 2;

    [Tooltip("同時攻撃の時に、同時に出す群れの数の最大(レーンの数より多くはならない)")]
    [Min(2)]
    [SerializeField] private int simultaneousPacksMax = 3;

    [Header("場所")]
    [Tooltip("群れが「主攻レーン」(ウェーブの始めに1本選ぶ)から出る確率。残りは、どのレーンからも同じ確率で出る")]
    [Range(0f, 1f)]
    [SerializeField] private float primaryLaneChance = 0.50f;

    [Tooltip("群れが「密集型」になる確率。密集型は狭い範囲にかたまり、それ以外は広く散らばる")]
    [Range(0f, 1f)]
    [SerializeField] private float denseChance = 0.50f;

    [Tooltip("密集型の群れが、レーンから左右に散らばる幅(m)")]
    [Min(0f)]
    [SerializeField] private float denseSpreadX = 1.0f;

    [Tooltip("散開型の群れが、レーンから左右に散らばる幅(m)")]
    [Min(0f)]
    [SerializeField] private float scatterSpreadX = 4.0f;

    [Tooltip("出現位置を前後(Z)にずらす幅(m)。横一列に並ばないようにするため。正門前の道路は幅8mなので、3m以下にして道路からはみ出さないようにする")]
    [Min(0f)]
    [SerializeField] private float depthJitterZ = 3.0f;

    [Header("ボス")]
    [Tooltip("オンなら、ボスもランダムなレーンから出す。オフなら、出現位置の中央に出す")]
    [SerializeField] private bool randomizeBossLane = true;

    /// <summary>
    /// These are read-only getters; the matching values can only be set from serialized data.
    /// </summary>
    public bool Enabled  { get { return enabled; } }
    public float MixStrength { get { return mixStrength; } }
    public float PrimaryLaneChance { get { return primaryLaneChance; } }
    public float DenseSpreadX { get { return denseSpreadX; } }
    public float ScatterSpreadX { get { return scatterSpreadX; } }
    public float DepthJitterZ { get { return depthJitterZ; } }
    public bool RandomizeBossLane { get { return randomizeBossLane; } }

    /// <summary>群れの数を決める。</summary>
    public int RollPackSize()
    {
        int min = Mathf.Min(packSizeMin, packSizeMax);
        int max = Mathf.Max(packSizeMin, packSizeMax);
        // The int overload of Random.Range leaves out its upper bound, so max + 1 makes
        // packSizeMax reachable; with 2 and 6, the result is 2, 3, 4, 5 or 6.
        return UnityEngine.Random.Range(min, max + 1);
    }

    /// <summary>
    /// 同時に何レーン使うか。複数になるのは運しだいで、レーンの数までに必ず丸める。
    /// </summary>
    public int RollSimultaneousPackCount(int laneCount)
    {
        // Fewer than two lanes gives one pack, and so does a draw at or above simultaneousChance;
        // with a chance of 0, every draw is at least 0, so the result is 1 every time.
        if (laneCount < 2 || UnityEngine.Random.value >= simultaneousChance)
        {
            return 1;
        }

        int min = Mathf.Min(simultaneousPacksMin, simultaneousPacksMax);
        int max = Mathf.Max(simultaneousPacksMin, simultaneousPacksMax);
        // The draw is capped at the lane count: with bounds 2 and 3 and only 2 lanes, a draw of 3
        // becomes 2.
        return Mathf.Min(UnityEngine.Random.Range(min, max + 1), laneCount);
    }

    /// <summary>群れと群れの間の休み(秒)を決める。</summary>
    public float RollPackPause()
    {
        // The float overload of Random.Range includes both ends, so with 1 and 4 the pause can be
        // any value from 1 to 4 seconds.
        return UnityEngine.Random.Range(
            Mathf.Min(packPauseMin, packPauseMax), Mathf.Max(packPauseMin, packPauseMax));
    }

    /// <summary>群れの中の出現間隔に掛ける倍率を決める。</summary>
    public float RollIntervalScale()
    {
        // A scale of 0.7 to 1.3 applied to a 2-second interval gives a gap of 1.4 to 2.6 seconds.
        return UnityEngine.Random.Range(
            Mathf.Min(intervalScaleMin, intervalScaleMax),
            Mathf.Max(intervalScaleMin, intervalScaleMax));
    }

    /// <summary>密集型かを決める(true なら密集型、false なら散開型)。</summary>
    public bool RollDense()
    {
        // The test is strictly less-than, so a denseChance of 0 never gives a dense pack.
        return UnityEngine.Random.value < denseChance;
    }
}
