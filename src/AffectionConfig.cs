/*
 * A settings asset gathering the tunable numbers for affection: the value range, the four stage
 * thresholds, raid gains and losses with their per-raid caps, the multiplier applied to gains, and
 * the conditions for the defection ending. Clamp and GetStage turn a raw value into a stored value
 * and a stage. IsThresholdOrderValid reports whether the thresholds are consistent. GetStage does
 * not check that order itself, so a misordered asset still returns a stage, decided by the order
 * of its checks.
 */
using UnityEngine;

/// <summary>
/// 好感度まわりの決まり(値の幅・段階の境目・増減の量・離反の条件)の置き場(設定資産)。
/// 量や境目の数は、すべて【仮置き】。
/// 「Create → Defense → Story → Affection Config」で作る
/// </summary>
[CreateAssetMenu(menuName = "Defense/Story/Affection Config", fileName = "AffectionConfig")]
public class AffectionConfig : ScriptableObject
{
    [Header("値の幅")]
    [Tooltip("好感度のいちばん低い値。【仮置き】−100")]
    [SerializeField] private int minValue = -100;
    [Tooltip("好感度のいちばん高い値。【仮置き】100")]
    [SerializeField] private int maxValue = 100;

    [Header("段階の境目(はじめは 0 = 普通)")]
    [Tooltip("この値以下で「不信」。【仮置き】−30")]
    [SerializeField] private int distrustAtMost = -30;
    [Tooltip("この値以上で「信頼」。【仮置き】20")]
    [SerializeField] private int trustAtLeast = 20;
    [Tooltip("この値以上で「親しみ」。【仮置き】50")]
    [SerializeField] private int closeAtLeast = 50;
    [Tooltip("この値以上で「絆」。【仮置き】80")]
    [SerializeField] private int bondAtLeast = 80;

    [Header("上がる(部隊にいたキャラだけ)")]
    [Tooltip("脱出に成功した時。【仮置き】+5")]
    [SerializeField] private int extractionGain = 5;
    [Tooltip("ボスを倒した時。【仮置き】+2")]
    [SerializeField] private int bossKillGain = 2;
    [Tooltip("【FB-1】好感度が増える時に、量にかける倍率(おねだり・交友・選択肢・レイドなど、ゲームの中のすべて)。減る時はかけない。【仮置き】1.5")]
    [SerializeField, Min(1f)] private float gainMultiplier = 1.5f;

    /// <summary>
    /// Losses and loss caps in this section are expressed as negative numbers, as their defaults
    /// show.
    /// </summary>
    [Header("下がる(部隊にいたキャラだけ)")]
    [Tooltip("全滅した時。【仮置き】−5")]
    [SerializeField] private int wipeLoss = -5;
    [Tooltip("1回のレイドで、同じキャラがこの数以上戦死したら下がる。【仮置き】5体")]
    [SerializeField, Min(1)] private int massDeathCount = 5;
    [Tooltip("たくさん戦死した時に下がる量。【仮置き】−3")]
    [SerializeField] private int massDeathLoss = -3;
    [Tooltip("敵になった本人の同調個体を、こちらが倒した時(1体ごと)。【仮置き】−1")]
    [SerializeField] private int defectedKillLoss = -1;
    [Tooltip("敵になった本人を倒して下がる量の、1回のレイドの合計の上限。【仮置き】−3")]
    [SerializeField] private int defectedKillLossCap = -3;
    [Tooltip("1回のレイドで、1人の好感度が下がる合計の上限(選択肢は別)。下がりすぎて取り返せなくならないため。【仮置き】−8")]
    [SerializeField] private int raidLossCap = -8;

    [Header("離反エンドの条件(45ウェーブ目の選択の前に判定)")]
    [Tooltip("「不信」のキャラがこの人数以上で離反。【仮置き】3人")]
    [SerializeField, Min(1)] private int defectionDistrustCount = 3;
    [Tooltip("このキャラが「不信」なら、人数に関係なく離反(副官のエレナ)")]
    [SerializeField] private UnitData defectionKeyUnit;

    public int MinValue => minValue;
    public int MaxValue => maxValue;
    public int DistrustAtMost => distrustAtMost;
    public int TrustAtLeast => trustAtLeast;
    public int CloseAtLeast => closeAtLeast;
    public int BondAtLeast => bondAtLeast;
    public int ExtractionGain => extractionGain;
    public int BossKillGain => bossKillGain;
    public float GainMultiplier => gainMultiplier;
    public int WipeLoss => wipeLoss;
    public int MassDeathCount => massDeathCount;
    public int MassDeathLoss => massDeathLoss;
    public int DefectedKillLoss => defectedKillLoss;
    public int DefectedKillLossCap => defectedKillLossCap;
    public int RaidLossCap => raidLossCap;
    public int DefectionDistrustCount => defectionDistrustCount;
    public UnitData DefectionKeyUnit => defectionKeyUnit;

    public int Clamp(int value)
    {
        return Mathf.Clamp(value, minValue, maxValue);
    }

    public AffectionStage GetStage(int value)
    {
        // Distrust is tested first, then the higher stages from the top down, so a value meeting
        // several thresholds takes the first match. With the defaults, −30 is Distrust, 0 is
        // Normal, 20 is Trust, 79 is Close and 80 is Bond.
        if (value <= distrustAtMost) return AffectionStage.Distrust;
        if (value >= bondAtLeast) return AffectionStage.Bond;
        if (value >= closeAtLeast) return AffectionStage.Close;
        if (value >= trustAtLeast) return AffectionStage.Trust;
        return AffectionStage.Normal;
    }

    /// <summary>
    /// 境目の数の並び(最小値 ≤ 不信 < 0 < 信頼 < 親しみ < 絆 ≤ 最大値)が 正しいか
    /// </summary>
    public bool IsThresholdOrderValid()
    {
        // The strict inequalities give each stage at least one value and put 0, the starting
        // value, inside Normal.
        return minValue <= distrustAtMost
            && distrustAtMost < 0
            && 0 < trustAtLeast
            && trustAtLeast < closeAtLeast
            && closeAtLeast < bondAtLeast
            && bondAtLeast <= maxValue;
    }
}
