/*
 * Holds the game's tuning values as one ScriptableObject asset: waves and economy, defection and
 * occupied-base spawns, base repair, commander CPU suppression, scoring, and per-type placement
 * limits. Designers edit the private serialized fields in the Inspector, where the Min and Range
 * attributes clamp them. The rest of the game reads the values through read-only properties. While
 * the game is playing, OnValidate broadcasts the asset through GameEvents so listeners receive
 * edited values at once. CurrentScoreDisplayMultiplier reads whichever config GameEvents currently
 * holds, not a specific asset.
 */
using UnityEngine;

/// <summary>
/// ゲーム全体のバランス値をまとめた ScriptableObject
/// Data フォルダで右クリック → Create → TowerDefense → Game Balance Config で作れます
/// </summary>
[CreateAssetMenu(fileName = "GameBalanceConfig", menuName = "TowerDefense/Game Balance Config")]
public class GameBalanceConfig : ScriptableObject
{
    [Header("ウェーブ・経済")]
    [Tooltip("準備フェーズの長さ(秒)")]
    [SerializeField, Min(0f)] private float prepareDuration = 20f;

    [Tooltip("開始時の資金")]
    [SerializeField, Min(0)] private int startingFunds = 500;

    /// <summary>
    /// The Range attribute caps Inspector edits at 0.99, which keeps the refund below the full
    /// price as the tooltip requires; values assigned from code are not clamped.
    /// </summary>
    [Tooltip("撤去時の返還率。100%未満にする(0.7 = 70%)")]
    [SerializeField, Range(0f, 0.99f)] private float refundRate = 0.7f;

    [Tooltip("【11-0l】倒れた味方を撤去する時の費用(仮置き:20)")]
    [SerializeField, Min(0)] private int fallenRemovalCost = 20;

    [Header("敵化・占領スポーン")]
    [Tooltip("【未使用(11-0l から)】戦死した味方の敵化確率。今は、撤去されずに残った倒れた味方が、占領時に必ず敵化する")]
    [SerializeField, Range(0f, 1f)] private float defectChance = 0.7f;

    [Tooltip("占領基地からのスポーン確率")]
    [SerializeField, Range(0f, 1f)] private float occupiedSpawnChance = 0.7f;

    [Tooltip("占領された基地1つにつき、1ウェーブで抽選する敵の数(全基地共通。仮置き:2)")]
    [SerializeField, Min(0)] private int occupiedSpawnCount = 2;

    [Tooltip("敵化ユニットのHP・攻撃力の倍率(0.5 = 50%)")]
    [SerializeField, Range(0f, 1f)] private float defectedStatMultiplier = 0.5f;

    [Tooltip("敵化ユニット撃破時の追加報酬(0.5 = +50%)")]
    [SerializeField, Min(0f)] private float defectedBountyBonus = 0.5f;

    [Tooltip("1ウェーブあたりの占領スポーンの上限(体)。【11-0l】占領時の敵化には使わない")]
    [SerializeField, Min(0)] private int maxConvertedPerWave = 10;

    [Header("基地・ライン")]
    [Tooltip("ウェーブ間の基地耐久回復(最大耐久に対する割合)")]
    [SerializeField, Range(0f, 1f)] private float baseRepairPerWave = 0.1f;

    /// <summary>
    /// This is an integer range, so the Inspector only offers 1, 2 or 3 occupied bases as the
    /// breach count.
    /// </summary>
    [Tooltip("ラインを突破とみなす占領基地数")]
    [SerializeField, Range(1, 3)] private int breachThreshold = 1;

    [Header("指揮官CPU")]
    [Tooltip("牽制対象1基地あたりの牽制部隊の割合")]
    [SerializeField, Range(0f, 1f)] private float suppressRatioPerBase = 0.15f;

    [Tooltip("牽制部隊の割合の上限")]
    [SerializeField, Range(0f, 1f)] private float maxSuppressRatio = 0.5f;

    [Header("味方ユニット")]
    [Tooltip("【未使用】味方が基地から離れて追撃できる距離(m)。味方は追撃しない仕様になったため、使っていない")]
    [SerializeField, Min(0f)] private float allyLeashRadius = 8f;

    [Header("スコア・メタ強化")]
    [Tooltip("残存ライン1本あたりのクリアボーナス")]
    [SerializeField, Min(0)] private int lineBonusScore = 100;

    /// <summary>
    /// Min(1) keeps the display factor positive, so a shown score is never zeroed or flipped in
    /// sign by it.
    /// </summary>
    [Tooltip("【KF-2】スコアを画面に出す時の倍率(見た目だけ)。中の計算やメタポイントは変わらない。ふつうの敵は Score Value が 1 なので、そのままだと「+1」になり増える感じが出ないため、100 倍で見せる")]
    [SerializeField, Min(1)] private int scoreDisplayMultiplier = 100;

    /// <summary>いまのスコアの表示倍率(config が無ければ 1)</summary>
    public static int CurrentScoreDisplayMultiplier()
    {
        // CurrentConfig is null until some config has been raised, for example when GameBootstrap
        // had none assigned. In that case scores are shown unscaled with a factor of 1.
        GameBalanceConfig cfg = GameEvents.CurrentConfig;
        return cfg != null ? cfg.ScoreDisplayMultiplier : 1;
    }

    [Tooltip("敗北時のスコア持ち帰り率")]
    [SerializeField, Range(0f, 1f)] private float defeatCarryRate = 0.4f;

    [Tooltip("【S-2】クリア済みのステージを遊び直した時に、持ち帰るメタポイントにかける割合(勝ち負けどちらにもかける。仮置き 0.5)。同じステージをくり返して、強化のポイントを稼ぎすぎないようにするため")]
    [SerializeField, Range(0f, 1f)] private float replayMetaPointRate = 0.5f;

    [Tooltip("永続強化の上限段階")]
    [SerializeField, Min(1)] private int metaMaxLevel = 10;

    [Header("1種類あたりの上限(味方)")]
    [Tooltip("【BL-1】普通のユニット(AR・SMG など)を、1種類につき同時に何体までマップに出せるか。倒れた姿と、敵化した元味方も数える。1種類だけを並べる作戦を弱くするため。【PC-1】9 → 12 に変更")]
    [SerializeField, Min(1)] private int maxUnitsPerType = 12;

    [Tooltip("【BL-2】同じユニットがマップに1体いるごとに、配置コストを何割増やすか(0.2 = 1体ごとに +20%。仮置き)。数え方は上限と同じ(倒れた姿と、敵化した元味方も数える)。ボスにも同じ割合をかける")]
    [SerializeField, Range(0f, 2f)] private float placementCostStepRate = 0.2f;

    [Header("ボス(味方)")]
    [Tooltip("【S-5】仲間にしたボスを、1種類につき同時に何体まで置けるか。【BL-1】1 → 9 に変更。【PC-1】9 → 12 に変更。数え方は普通のユニットと同じ(倒れた姿と、敵化した元味方も数える)")]
    [SerializeField, Min(1)] private int maxBossPerType = 12;

    /// <summary>
    /// The properties have getters only, so other code can read these values but cannot change the
    /// asset through them.
    /// </summary>
    public float PrepareDuration   => prepareDuration;
    public int StartingFunds       => startingFunds;
    public float RefundRate        => refundRate;
    public int FallenRemovalCost      => fallenRemovalCost;
    public float DefectChance         => defectChance;
    public float OccupiedSpawnChance  => occupiedSpawnChance;
    public int OccupiedSpawnCount     => occupiedSpawnCount;
    public float DefectedStatMultiplier => defectedStatMultiplier;
    public float DefectedBountyBonus  => defectedBountyBonus;
    public int MaxConvertedPerWave    => maxConvertedPerWave;
    public float BaseRepairPerWave    => baseRepairPerWave;
    public int BreachThreshold        => breachThreshold;
    public float SuppressRatioPerBase => suppressRatioPerBase;
    public float MaxSuppressRatio     => maxSuppressRatio;
    public float AllyLeashRadius      => allyLeashRadius;
    public int LineBonusScore         => lineBonusScore;
    public int ScoreDisplayMultiplier => scoreDisplayMultiplier;
    public float DefeatCarryRate      => defeatCarryRate;
    public float ReplayMetaPointRate  => replayMetaPointRate;
    public int MetaMaxLevel           => metaMaxLevel;
    public int MaxBossPerType         => maxBossPerType;
    public int MaxUnitsPerType        => maxUnitsPerType;
    public float PlacementCostStepRate => placementCostStepRate;

    [Header("部隊編成")]
    [Tooltip("【SQ-3】管理可能戦力の設定(Assets/Data/ForceConfig)。レイド中は、1種類の上限の代わりに、部隊の配備数まで置ける。空なら前と同じ")]
    [SerializeField] private ForceConfig forceConfig;
    public ForceConfig ForceConfig => forceConfig;

    /// <summary>種類別の上限(ボスと普通のユニットで違う値にできる)</summary>
    public int GetMaxPerType(UnitData data)
    {
        // The `is` test also matches subclasses of BossData, and a null argument fails it. A boss
        // therefore uses maxBossPerType, while every other unit, including null data, uses
        // maxUnitsPerType.
        return data is BossData ? maxBossPerType : maxUnitsPerType;
    }

    private void OnValidate()
    {
        // OnValidate also runs in the editor outside Play mode, for Inspector edits and asset
        // loads. This guard limits the broadcast to play sessions, so listeners only receive live
        // tweaks.
        if (Application.isPlaying)
        {
            GameEvents.RaiseBalanceConfigChanged(this);
        }
    }
}
