/*
 * Holds the tuning for unit upgrades: per-level percentage bonuses for attack, attack speed and
 * range, the cost of each next level, and references to the limit-break and part-requirement
 * settings. Bonuses grow linearly with the level, which is clamped to the cap read from
 * GameBalanceConfig. The cost comes from the per-level table when it has entries, and otherwise
 * from the level-number formula.
 */
using UnityEngine;

/// <summary>
/// ユニットの強化の調整値(ScriptableObject)。
/// 攻撃・攻撃速度・射程は 1 段階ごとに決まった割合ずつ上がる(設定できる特性は 3 つだけ)。
/// 費用は段階ごとの表で決まり、表が空なら「次の段階の番号 × Cost Per Level」で決まる。
/// </summary>
[CreateAssetMenu(
    fileName = "MetaUpgradeData",
    menuName = "Defense/Meta Upgrade Data")]
public class MetaUpgradeData : ScriptableObject
{
    [Header("1段階あたりの強化量(0.05 = +5%)")]
    [Tooltip("攻撃力の増え方")]
    [SerializeField]
    [Min(0f)]
    private float attackBonusPerLevel = 0.05f;

    [Tooltip("攻撃速度の増え方(速くなった分だけ、攻撃間隔が短くなる)")]
    [SerializeField]
    [Min(0f)]
    private float attackSpeedBonusPerLevel = 0.04f;

    [Tooltip("射程の増え方")]
    [SerializeField]
    [Min(0f)]
    private float rangeBonusPerLevel = 0.03f;

    [Header("費用")]
    [Tooltip("次の段階へ上げる費用 = 次の段階の番号 × この値(1段階目は1×、2段階目は2×…)")]
    [SerializeField]
    [Min(0f)]
    private int costPerLevel = 100;

    [Header("上限の参照元")]
    [Tooltip("強化の上限段階(Meta Max Level)を読むための GameBalanceConfig")]
    [SerializeField]
    private GameBalanceConfig balanceConfig;

    [Header("【R-6c】限界突破")]
    [Tooltip("限界突破の設定(【LS-1】ボスの固有スキルを強くする)。空なら限界突破は無い")]
    [SerializeField]
    private LimitBreakConfig limitBreak;

    [Header("【I-2】強化パーツ")]
    [Tooltip("成績 C 以上に上げる時に必要なパーツの表。空ならパーツ不要(ポイントだけで上がる)")]
    [SerializeField]
    private PartRequirementTable partRequirements;

    [Tooltip("【BL-3】段階ごとの費用の表。0番目 = Lv0→1、1番目 = Lv1→2 … の費用。低い段階はとても安く、高い段階ほど急に高くする。1体をSにする費用で何体かをCまで育てられるようにして、いろいろなユニットを育てる理由を作るため。空なら上の Cost Per Level の式を使う。表より上の段階は、表の最後の値を使う(限界突破の上限まで書いておくこと)")]
    [SerializeField]
    private int[] costTable;

    /// <summary>限界突破の設定(ボスの固有スキルを強くする)。空なら限界突破は無い</summary>
    public LimitBreakConfig LimitBreak
    {
        get { return limitBreak; }
    }

    /// <summary>上げるのに必要なパーツの表。パーツを使わない上げ方なら空</summary>
    public PartRequirementTable PartRequirements
    {
        get { return partRequirements; }
    }

    /// <summary>段階ごとの費用の表。空なら上の Cost Per Level の式を使う</summary>
    public int[] CostTable
    {
        get { return costTable; }
    }

    /// <summary>GameBalanceConfig の Meta Max Level(強化の上限段階。0 以下なら強化できない)</summary>
    public int MaxLevel
    {
        get
        {
            // With no config the cap is 0, which blocks every upgrade and makes ClampLevel turn
            // every level into 0, so all multipliers become 1.
            if (balanceConfig == null)
            {
                Debug.LogError("[MetaUpgradeData] Balance Config が未設定です。", this);
                return 0;
            }
            return Mathf.Max(0, balanceConfig.MetaMaxLevel);
        }
    }

    /// <summary>ユニット別の上限段階。個別上限を持たないので共通の MaxLevel を返す</summary>
    public int GetMaxLevel(string unitId)
    {
        // unitId is not used; every unit shares the same cap.
        return MaxLevel;
    }

    /// <summary>currentLevel の段階から 1 つ上げるための費用</summary>
    public int GetCost(int currentLevel)
    {
        // Negative levels are treated as 0, so they use the table's first entry.
        int level = Mathf.Max(0, currentLevel);
        // 段階ごとの表が書いてあれば、それを使う。
        // 表より上の段階は、表の最後の値で代わる。
        if (costTable != null && costTable.Length > 0)
        {
            // Example: the table {10, 20, 50} at level 5 gives index Min(5, 2) = 2, so the cost is
            // 50; a negative entry is returned as 0.
            return Mathf.Max(0, costTable[Mathf.Min(level, costTable.Length - 1)]);
        }
        // 1段階目(Lv0→1)は 1×costPerLevel、2段階目は 2×costPerLevel…
        return (level + 1) * costPerLevel;
    }

    /// <summary>
    /// Example: level 4 with 0.05 per level gives 1 + 4 × 0.05 = 1.2; levels above the cap count as
    /// the cap.
    /// </summary>
    public float GetAttackMultiplier(int level)
    {
        return 1f + (ClampLevel(level) * attackBonusPerLevel);
    }

    /// <summary>
    /// 攻撃間隔(秒)への倍率。速くなるほど間隔が短くなる
    /// </summary>
    public float GetAttackIntervalMultiplier(int level)
    {
        // Example: level 5 with 0.04 per level gives 1 / 1.2 ≈ 0.83, so the interval shrinks as
        // speed rises but never reaches zero.
        return 1f / (1f + (ClampLevel(level) * attackSpeedBonusPerLevel));
    }

    public float GetRangeMultiplier(int level)
    {
        return 1f + (ClampLevel(level) * rangeBonusPerLevel);
    }

    private int ClampLevel(int level)
    {
        return Mathf.Clamp(level, 0, MaxLevel);
    }
}
