/// <summary>
/// 1 ウェーブの「何が出る」の要綱。WaveGenerator.Plan が決め、Build が顔ぶれを引く。
/// ボス・モディファイア・予算・倍率を持つ。作ったあとは変えない(変える時は作り直す)。
/// 次の戦いの予告(WaveForecastHud・撤退ポイント)も同じ値を読む。
/// </summary>
public class WavePlan
{
    /// <summary>何ウェーブ目か(1 から)。</summary>
    public int WaveNumber { get; }

    /// <summary>引き返し戦か(ボスもモディファイアも引かない)。</summary>
    public bool IsRetreatBattle { get; }

    /// <summary>このウェーブのモディファイア。無ければ null。</summary>
    public WaveModifierData Modifier { get; }

    /// <summary>このウェーブに出るボス。無ければ null。</summary>
    public BossData Boss { get; }

    /// <summary>普通の敵の顔ぶれに使う予算。</summary>
    public float Budget { get; }

    /// <summary>
    /// Enemy health and attack multipliers, stored exactly as passed to the constructor and
    /// read-only afterwards; nothing here checks their range.
    /// </summary>
    public float HpMultiplier { get; }
    public float AttackMultiplier { get; }

    /// <summary>クリアした時の物資にかける倍率。</summary>
    public float LootMultiplier { get; }

    /// <summary>クリアした時の資金にかける倍率。</summary>
    public float FundsMultiplier { get; }

    /// <summary>1 ウェーブに出せる敵の数の上限にかける倍率。</summary>
    public float MaxEnemiesMultiplier { get; }

    /// <summary>
    /// Computed from Boss on every read instead of being stored, so it always agrees with Boss; a
    /// plan built with a null boss reports false.
    /// </summary>
    public bool HasBoss => Boss != null;

    /// <summary>
    /// 画面に出すモディファイアの名前(言語に合わせる)。モディファイアが無ければ空。
    /// </summary>
    public string ModifierName => Modifier != null ? Modifier.LocalizedName : string.Empty;

    /// <summary>
    /// Copies every argument into get-only properties without checks, so a null modifier or boss is
    /// accepted and means there is none, and any budget or multiplier, including zero or negative,
    /// is kept as given.
    /// </summary>
    public WavePlan(int waveNumber, bool isRetreatBattle, WaveModifierData modifier, BossData boss,
                    float budget, float hpMultiplier, float attackMultiplier,
                    float lootMultiplier, float fundsMultiplier, float maxEnemiesMultiplier)
    {
        WaveNumber = waveNumber;
        IsRetreatBattle = isRetreatBattle;
        Modifier = modifier;
        Boss = boss;
        Budget = budget;
        HpMultiplier = hpMultiplier;
        AttackMultiplier = attackMultiplier;
        LootMultiplier = lootMultiplier;
        FundsMultiplier = fundsMultiplier;
        MaxEnemiesMultiplier = maxEnemiesMultiplier;
    }
}
