/*
 * Adds up the bonuses of the cards picked during a run in static totals and exposes them as
 * multipliers, some with floors. Add folds in each card's effect, its cost as a negative effect,
 * and its loot and enemy bonuses, then records the card. Reset clears everything and also runs at
 * subsystem registration. RunCardData is the card asset, holding effect and cost targets and
 * sizes, risk bonuses, text keys, weight and the earliest wave.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 周回の強化。周回で選んだカードの効果・代償・リスクを足し合わせて、倍率として渡す。
/// </summary>
public static class RunBuffs
{
    private static float attackBonus;        // ATK の割合
    private static float attackSpeedBonus;   // 攻撃の速さ(攻撃間隔を 1/(1+x))の割合(速くなる)
    private static float rangeBonus;         // 攻撃範囲の割合
    private static float bountyBonus;        // 撃破報酬の割合
    private static float lootBonus;          // 回収する物資の割合
    private static float enemyStatBonus;     // これ以降に出てくる敵の HP・攻撃力ぶんの割合(代価)
    private static readonly List<RunCardData> picked = new List<RunCardData>();

    private const float MinMultiplier = 0.1f; // 倍率の下限
    private const float MinSpeedBonus = -0.5f; // 攻撃の速さの割合の下限

    public static System.Collections.Generic.IReadOnlyList<RunCardData> Picked => picked;

    /// <summary>
    /// Floored at 0.1 so large costs never zero out or invert attack.
    /// </summary>
    public static float AttackMultiplier => Mathf.Max(MinMultiplier, 1f + attackBonus);

    /// <summary>
    /// The speed bonus is floored at -0.5, which caps the interval at twice the base; a bonus of
    /// 0.25 gives 1/1.25 = 0.8.
    /// </summary>
    public static float AttackIntervalMultiplier => 1f / (1f + Mathf.Max(MinSpeedBonus, attackSpeedBonus));

    public static float RangeMultiplier => Mathf.Max(MinMultiplier, 1f + rangeBonus);

    public static float BountyMultiplier => Mathf.Max(MinMultiplier, 1f + bountyBonus);

    /// <summary>
    /// The loot and enemy multipliers have no floor applied here.
    /// </summary>
    public static float LootMultiplier => 1f + lootBonus;

    public static float EnemyStatMultiplier => 1f + enemyStatBonus;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        Reset();
    }

    public static void Reset()
    {
        attackBonus = 0f;
        attackSpeedBonus = 0f;
        rangeBonus = 0f;
        bountyBonus = 0f;
        lootBonus = 0f;
        enemyStatBonus = 0f;
        picked.Clear();
    }

    public static void Add(RunCardData card)
    {
        if (card == null) return;
        AddEffect(card.Effect, card.EffectValue);
        // Costs subtract from the same totals as effects; +0.2 attack with a 0.05 range cost
        // leaves rangeBonus at -0.05 and RangeMultiplier at 0.95.
        if (card.HasCost) AddEffect(card.CostEffect, -card.CostValue);
        lootBonus += card.LootBonus;
        enemyStatBonus += card.EnemyStatBonus;
        picked.Add(card);
    }

    private static void AddEffect(RunCardEffect effect, float value)
    {
        switch (effect)
        {
            case RunCardEffect.Attack: attackBonus += value; break;
            case RunCardEffect.AttackSpeed: attackSpeedBonus += value; break;
            case RunCardEffect.Range: rangeBonus += value; break;
            case RunCardEffect.Bounty: bountyBonus += value; break;
            // HqDurability changes none of the totals kept here.
            case RunCardEffect.HqDurability:
                break;
        }
    }

    /// <summary>今の強化の一覧(画面に出す)。カードを選んでいなければ空。</summary>
    public static string BuildSummary()
    {
        if (picked.Count == 0) return "";
        var parts = new List<string>();
        // Only nonzero totals are listed, in a fixed order, joined with slashes.
        if (attackBonus != 0f) parts.Add(Signed("run.buff.attack", attackBonus));
        if (attackSpeedBonus != 0f) parts.Add(Signed("run.buff.attack_speed", attackSpeedBonus));
        if (rangeBonus != 0f) parts.Add(Signed("run.buff.range", rangeBonus));
        if (bountyBonus != 0f) parts.Add(Signed("run.buff.bounty", bountyBonus));
        if (lootBonus != 0f) parts.Add(Signed("run.buff.loot", lootBonus));
        if (enemyStatBonus != 0f) parts.Add(Signed("run.buff.enemy", enemyStatBonus));
        return string.Join(" / ", parts);
    }

    private static string Signed(string key, float bonus)
    {
        // Shown as a whole signed percent: 0.25 becomes +25 and -0.05 becomes -5.
        string text = Loc.Get(key, (bonus * 100f).ToString("+0;-0"));
        // Negative bonuses are wrapped in a rich-text color tag.
        return bonus < 0f ? "<color=#FF4D40>" + text + "</color>" : text;
    }
}

/// <summary>
/// 周回で選ぶカード。
/// </summary>
[CreateAssetMenu(fileName = "RunCard", menuName = "Defense/Run Card")]
public class RunCardData : ScriptableObject
{
    [Tooltip("【DC-3】カードの名前の、文字の表(UI)のキー。空なら Display Name をそのまま出す")]
    [SerializeField] private string nameKey;

    [Tooltip("【DC-3】カードの説明の、文字の表(UI)のキー。空なら Description をそのまま出す")]
    [SerializeField] private string descriptionKey;

    [Header("効果")]
    [Tooltip("強くなる対象。None なら、効果なし(物資だけを増やすリスクカードに使う)")]
    [SerializeField] private RunCardEffect effect = RunCardEffect.None;

    [Header("代償(強くなる代わりに、別の力が下がる。None なら代償なし)")]
    [Tooltip("下がる対象。None なら、代償なし")]
    [SerializeField] private RunCardEffect costEffect = RunCardEffect.None;
    [Tooltip("下がる大きさ(割合)。0.05 なら -5%。攻撃の速さは、速さが 5% ぶん下がる")]
    [SerializeField, Min(0f)] private float costValue;

    [Header("リスク(どちらも 0 なら、リスクのない普通のカード)")]
    [Tooltip("これ以降に出てくる敵のHP・攻撃力に足す割合。0.15 なら +15%")]
    [SerializeField, Min(0f)] private float enemyStatBonus;
    [Tooltip("これ以降の物資に足す割合。0.25 なら +25%")]
    [SerializeField, Min(0f)] private float lootBonus;
    public float LootBonus => lootBonus;

    public string DisplayName => displayName;
    public string Description => description;
    public string NameKey => nameKey;
    public string DescriptionKey => descriptionKey;
    /// <summary>
    /// Uses the raw display name when no key is set; the description follows the same rule.
    /// </summary>
    public string LocalizedName => !string.IsNullOrEmpty(nameKey) ? Loc.Get(nameKey) : displayName;
    public string LocalizedDescription => !string.IsNullOrEmpty(descriptionKey) ? Loc.Get(descriptionKey) : description;

    public RunCardEffect Effect => effect;
    public float EffectValue => effectValue;
    public RunCardEffect CostEffect => costEffect;
    public float CostValue => costValue;
    public float EnemyStatBonus => enemyStatBonus;
    public float Weight => weight;
    public int MinWave => minWave;
    /// <summary>
    /// A cost counts only when it has a target and a positive size.
    /// </summary>
    public bool HasCost => costEffect != RunCardEffect.None && costValue > 0f;
    /// <summary>
    /// Risky when either risk bonus is positive, regardless of the effect.
    /// </summary>
    public bool IsRisky => enemyStatBonus > 0f || lootBonus > 0f;

    [Tooltip("カードの名前(画面に出す)。【DC-3】Name Key があれば、そちらが優先")]
    [SerializeField] private string displayName = "カード";
    [Tooltip("カードの説明(画面に出す)")]
    [SerializeField, TextArea] private string description = "";
    /// <summary>
    /// For AttackSpeed, this value goes into the divisor in AttackIntervalMultiplier, so 0.2
    /// shortens the interval to 1/1.2 of the base.
    /// </summary>
    [Tooltip("効果の大きさ(割合)。0.2 なら +20%。攻撃間隔は +20% 速くなる")]
    [SerializeField, Min(0f)] private float effectValue = 0.2f;

    [Header("出方")]
    [Tooltip("出やすさ。大きいほど出やすい")]
    [SerializeField, Min(0.01f)] private float weight = 1f;
    [Tooltip("このウェーブ以降のカード選択から出す")]
    [SerializeField, Min(1f)] private int minWave = 1;
}
