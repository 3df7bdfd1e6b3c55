/*
 * Describes one raid event as an asset: its type, when it may appear, its UI text keys and the
 * tuning values for each type. RunEventPicker reads the type and timing fields. ApplyTo uses the
 * Horde values to change a wave plan, and the Bounty values and market boxes are exposed as
 * properties. BuildDescription fills the description key with the arguments that match the type.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// レイドの途中で起こるイベント1つぶん(RunConfig の Events に並べる)。
/// ・大群接近(Horde):ウェーブのあいだに出る。受けると次のウェーブの敵が増え、物資とレア度の深さが増す
/// ・賞金首(Bounty):撤退ポイントで「進む」を選んだ時に出る。受けると次のウェーブに強い敵が1体出る
/// ・闇市(BlackMarket):撤退ポイントで出る。未確保の物資で箱を買う
/// いつ出るかは RunEventPicker が決める(間隔・確率・最初のウェーブ)。
/// </summary>
[CreateAssetMenu(fileName = "RunEvent", menuName = "Defense/Run Event")]
public class RunEventData : ScriptableObject
{
    [Tooltip("イベントを見分けるための文字(ログに出す。あとから変えない)")]
    [SerializeField] private string id = "event_horde";

    [Tooltip("イベントの種類")]
    [SerializeField] private RunEventType type = RunEventType.Horde;

    [Header("出る時")]
    [Tooltip("このウェーブから出る(それより前のウェーブでは出ない)")]
    [SerializeField, Min(1)] private int firstWave = 1;
    /// <summary>
    /// RunEventPicker tests whether the occasion modulo Interval is zero, so with 3 only occasions
    /// 3, 6, 9 and so on qualify. FirstWave is checked separately, against the wave number.
    /// </summary>
    [Tooltip("出る機会の間隔。ウェーブのあいだ・賞金首はウェーブの番号、闇市は撤退ポイントの番号で数える。1 なら毎回、3 なら3回ごと")]
    [SerializeField, Min(1)] private int interval = 1;
    /// <summary>
    /// Forced events skip this roll and win over every chance-based event of the same type.
    /// </summary>
    [Tooltip("出る機会が来た時に、出る確率(0〜1)。断れないイベントは確率を見ず、機会が来たら必ず出る")]
    [SerializeField, Range(0f, 1f)] private float chance = 0.25f;
    [Tooltip("オンなら断れない(選ぶ画面を出さず、定期でそのまま次のウェーブに反映する)")]
    [SerializeField] private bool forced;

    [Header("文字(文字の表 UI のキー)")]
    [SerializeField] private string titleKey = "event.horde.title";
    [Tooltip("説明の文。{0} は対象のウェーブ。大群は {1} 敵の増え方(%)・{2} レア度の深さ、賞金首は {1} 報酬の数・{2} レア度・{3} 失う物資(%)、闇市は {0} 未確保の物資")]
    [SerializeField] private string descriptionKey = "event.horde.desc";
    [Tooltip("受けるボタン(闇市は箱の値段の欄。{0} は値段)")]
    [SerializeField] private string acceptKey = "event.accept";
    [Tooltip("断るボタン(闇市は立ち去るボタン)")]
    [SerializeField] private string declineKey = "event.decline";

    [Header("大群接近(Horde)。数値は仮置き")]
    [Tooltip("次のウェーブの敵の数(予算と上限)にかける倍率")]
    [SerializeField, Min(1f)] private float hordeCountMultiplier = 1.5f;
    [Tooltip("次のウェーブの物資にかける倍率")]
    [SerializeField, Min(0f)] private float hordeLootMultiplier = 1.5f;
    /// <summary>
    /// This value is only exposed through RarityDepthBonus and shown in the description. ApplyTo
    /// does not use it.
    /// </summary>
    [Tooltip("次のウェーブのドロップのレア度の深さに足す値")]
    [SerializeField, Min(0)] private int rarityDepthBonus = 1;

    [Header("賞金首(Bounty)。数値は仮置き")]
    [SerializeField, Min(0.1f)] private float bountyHpMultiplier = 5f;
    [SerializeField, Min(0.1f)] private float bountyAttackMultiplier = 1.5f;
    [Tooltip("見た目の大きさにかける倍率")]
    [SerializeField, Min(0.1f)] private float bountyScaleMultiplier = 1.3f;
    [Tooltip("HQ を撃った時のダメージにかける倍率")]
    [SerializeField, Min(0f)] private float bountyHqDamageMultiplier = 3f;
    [Tooltip("倒した時に落とす物(パーツか武器)の数")]
    [SerializeField, Min(0)] private int bountyRewardDrops = 2;
    [Tooltip("倒した時に落とす物の、いちばん低いレアリティ")]
    [SerializeField] private ItemRarity bountyMinRarity = ItemRarity.Rare;
    [Tooltip("HQ を撃たれた時に失う、未確保の物資の割合(0〜1)")]
    [SerializeField, Range(0f, 1f)] private float bountyLootLossRate = 0.3f;

    [Header("闇市(BlackMarket)")]
    [Tooltip("並べる箱(画面に収まるのは3つまで)")]
    [SerializeField] private BlackMarketBox[] marketBoxes = new BlackMarketBox[0];

    public string Id => id;
    public RunEventType Type => type;
    public int FirstWave => firstWave;
    public int Interval => interval;
    public float Chance => chance;
    public bool Forced => forced;
    public string TitleKey => titleKey;
    public string DescriptionKey => descriptionKey;
    public string AcceptKey => acceptKey;
    public string DeclineKey => declineKey;
    public int RarityDepthBonus => rarityDepthBonus;
    public float BountyHpMultiplier => bountyHpMultiplier;
    public float BountyAttackMultiplier => bountyAttackMultiplier;
    public float BountyScaleMultiplier => bountyScaleMultiplier;
    public float BountyHqDamageMultiplier => bountyHqDamageMultiplier;
    public int BountyRewardDrops => bountyRewardDrops;
    public ItemRarity BountyMinRarity => bountyMinRarity;
    public float BountyLootLossRate => bountyLootLossRate;
    /// <summary>
    /// A null array reads as an empty list, so callers can loop over it without a null check.
    /// </summary>
    public IReadOnlyList<BlackMarketBox> MarketBoxes => marketBoxes ?? new BlackMarketBox[0];

    /// <summary>
    /// 予約したウェーブの計画に、このイベントの変化(敵の数・物資)をかけた計画を返す。元の計画は変えない。
    /// </summary>
    public WavePlan ApplyTo(WavePlan plan)
    {
        // A null plan gives null. Otherwise a new plan copies every value except the budget, the
        // loot multiplier and the enemy cap multiplier. With the defaults, a budget of 100 becomes
        // 150, a loot multiplier of 1.2 becomes 1.8 and an enemy cap multiplier of 1 becomes 1.5.
        if (plan == null)
        {
            return null;
        }

        // Both the budget and the enemy cap grow, so a wave already at its cap still gets bigger.
        return new WavePlan(plan.WaveNumber, plan.IsRetreatBattle, plan.Modifier, plan.Boss,
                            plan.Budget * hordeCountMultiplier, plan.HpMultiplier, plan.AttackMultiplier,
                            plan.LootMultiplier * hordeLootMultiplier, plan.FundsMultiplier,
                            plan.MaxEnemiesMultiplier * hordeCountMultiplier);
    }

    /// <summary>
    /// 選ぶ画面に出す説明の文。targetWave は対象のウェーブ(闇市は 0)。
    /// </summary>
    public string BuildDescription(int targetWave)
    {
        // The argument order must match the placeholders in each type's text. For example, a Horde
        // with 1.5 and a depth bonus of 1, aimed at wave 4, fills 4, 50 and 1.
        switch (type)
        {
            case RunEventType.Horde:
                // Multipliers are shown as the percent added: 1.5 gives 50.
                return Loc.Get(descriptionKey, targetWave, Percent(hordeCountMultiplier - 1f), rarityDepthBonus);
            case RunEventType.Bounty:
                // With the defaults, this fills the target wave, 2 drops, the Rare name from the
                // catalog and 30 for the loss rate.
                return Loc.Get(descriptionKey, targetWave, bountyRewardDrops, RarityName(bountyMinRarity), Percent(bountyLootLossRate));
            case RunEventType.BlackMarket:
                // The market text takes only the unsecured loot, so targetWave is not used here.
                return Loc.Get(descriptionKey, RunLoot.Unsecured);
            default:
                return Loc.Get(descriptionKey, targetWave);
        }
    }

    /// <summary>
    /// F0 gives a whole number with no percent sign, so 0.25 becomes 25; the sign has to be in the
    /// text.
    /// </summary>
    private static string Percent(float ratio)
    {
        return (ratio * 100f).ToString("F0");
    }

    /// <summary>
    /// Without a catalog the enum name is shown, so the placeholder is still filled, but not with a
    /// translated name.
    /// </summary>
    private static string RarityName(ItemRarity rarity)
    {
        ItemCatalog catalog = RunState.ItemCatalog;
        return catalog != null ? catalog.GetRarityName(rarity) : rarity.ToString();
    }
}
