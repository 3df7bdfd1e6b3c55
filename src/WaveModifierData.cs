/*
 * Holds one wave's tuning as an editor-created asset: multipliers for enemy count, HP, attack,
 * loot and funds, and one enemy type whose pick weight is raised. Callers only read these values
 * through getters.
 */
using UnityEngine;

/// <summary>
/// ウェーブ変異。同じステージで遊ぶ回を新鮮に保つ、ウェーブ単位の変化。
///
/// 倍率だけではなく「どの敵が多くなるか」の種を、データとして持つのがここ。
/// </summary>
[CreateAssetMenu(fileName = "WaveModifier", menuName = "Defense/Wave Modifier")]
public class WaveModifierData : ScriptableObject
{
    [Tooltip("名前(Name Key が空の時だけ、画面にそのまま出す)")]
    [SerializeField] private string displayName = "通常";

    /// <summary>
    /// LocalizedName calls Loc.Get only when this key is non-empty; otherwise displayName is shown
    /// unchanged in every language.
    /// </summary>
    [Tooltip("【LZ-6】画面に出す名前の、文字の表(UI)のキー。空なら Display Name をそのまま出す" +
        "(どの言語でも日本語になる)")]
    [SerializeField] private string nameKey;

    [Tooltip("敵の総数にかける倍率")]
    [SerializeField, Min(0.1f)] private float countMultiplier = 1f;

    [Header("多くなる敵(CM-4)")]
    [Tooltip("このウェーブで多く出る敵(空なら、いつもの割合)。決まった種類の敵が多いと予告で" +
        "分かるので、備えて置き直す楽しみになる")]
    [SerializeField] private UnitData favoredEnemy;

    /// <summary>
    /// GetWeightMultiplier returns this only for the favored enemy, and 1 for others or when none
    /// is set; with 4, a weight of 2 becomes 8.
    /// </summary>
    [Tooltip("多くなる敵の、選ばれやすさ(敵の表の Weight)にかける倍率。【仮置き】4")]
    [SerializeField, Min(1f)] private float favoredWeightMultiplier = 1f;

    [Tooltip("敵のHPにかける倍率")]
    [SerializeField, Min(0.1f)] private float hpMultiplier = 1f;

    [Tooltip("敵の攻撃力にかける倍率")]
    [SerializeField, Min(0.1f)] private float attackMultiplier = 1f;

    /// <summary>
    /// Loot and funds allow zero, while the enemy stat multipliers stop at 0.1.
    /// </summary>
    [Tooltip("このウェーブをクリアした時の物資にかける倍率(リスクの代わりに報酬が増える)")]
    [SerializeField, Min(0f)] private float lootMultiplier = 1f;

    [Tooltip("このウェーブをクリアした時の資金にかける倍率")]
    [SerializeField, Min(0f)] private float fundsMultiplier = 1f;

    public string DisplayName => displayName;

    /// <summary>言語の表の作り替えをまたいで残るのがキー。</summary>
    public string NameKey => nameKey;

    /// <summary>このウェーブで出てくる名前。言語に合わせる。</summary>
    public string LocalizedName =>
        !string.IsNullOrEmpty(nameKey) ? Loc.Get(nameKey) : displayName;

    public UnitData FavoredEnemy => favoredEnemy;

    /// <summary>敵の種ごとの選ばれやすさにかける倍率(多くなる敵→通常)。</summary>
    public float GetWeightMultiplier(UnitData enemy) =>
        favoredEnemy != null && enemy == favoredEnemy ? favoredWeightMultiplier : 1f;
    public float CountMultiplier => countMultiplier;
    public float HpMultiplier => hpMultiplier;
    public float AttackMultiplier => attackMultiplier;
    public float LootMultiplier => lootMultiplier;
    public float FundsMultiplier => fundsMultiplier;
}
