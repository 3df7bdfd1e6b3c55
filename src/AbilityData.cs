/*
 * Holds the tunable numbers for one special attack as a Unity asset: cost, cooldown, reach,
 * damage, timed multipliers, mine limits, heavy missile settings and a per-level stage table. The
 * getters only expose the serialized fields. GetStage picks the stage that applies at a given
 * level. NeedsTargetPoint tells callers whether the ability must wait for a chosen point before it
 * acts.
 */
using UnityEngine;

/// <summary>
/// 【アビリティ】ボタンで使う特殊アタック「アビリティ」の定義データ。
/// 砲撃・地雷・足止め・味方への一時強化の、効果と、資産(演出の定義はない)を持つ。
/// 「効力・自動配置・資金が増える」系の効果はここには作らない(撤去済み。復活方針は docs「アビリティ」)。
/// このファイルは純粋なデータだけ。Unity の定義(アセット)を作る AbilitySetup が使う。
/// </summary>
[CreateAssetMenu(fileName = "Ability", menuName = "Defense/Ability Data")]
public class AbilityData : ScriptableObject
{
    [Header("基本")]
    [Tooltip("アビリティを見分ける名前(英数字。ログやボタンの区別に使う)")]
    [SerializeField] private string id = "ability";

    [Tooltip("画面に出す名前の、文字の表(UI)のキー(例:ability.bombard)")]
    [SerializeField] private string nameKey = "ability.name";

    [Tooltip("アビリティの種類。効果の出し方が変わる")]
    [SerializeField] private AbilityType type = AbilityType.Bombard;

    [Tooltip("使ってから、次に使えるようになるまでの秒数")]
    [SerializeField, Min(0f)] private float cooldown = 30f;

    [Tooltip("使うたびにかかる資金(ユニットの配置と同じ資金から払う。0 ならお金はかからない)。仮置き")]
    [SerializeField, Min(0)] private int useCost = 50;

    [Header("見た目(A-2・A-3)")]
    [Tooltip("ボタンに出すアイコン(白い絵。色はボタン側で付ける)。仮置き:UiTheme のアイコンを使い回している")]
    [SerializeField] private Sprite icon;

    [Tooltip("範囲の円・演出・ボタンのアイコンの色")]
    [SerializeField] private Color effectColor = new Color(1f, 0.55f, 0.2f, 1f);

    [Header("範囲(砲撃・足止め・地雷)")]
    [Tooltip("効果が届く半径(m)。水平距離で測る。地雷は爆発の半径")]
    [SerializeField, Min(0f)] private float radius = 6f;

    [Header("ダメージ(砲撃・地雷)")]
    [Tooltip("範囲の中の敵1体ごとに与えるダメージ")]
    [SerializeField, Min(0f)] private float damage = 150f;

    [Header("一時的な効果(味方の強化・足止め)")]
    [Tooltip("効果が続く秒数")]
    [SerializeField, Min(0f)] private float duration = 5f;

    /// <summary>
    /// The Range attribute keeps this between 0.05 and 1 in the inspector, so it can only shorten
    /// the attack interval or slow movement, never lengthen or speed up.
    /// </summary>
    [Tooltip("掛ける倍率。味方の強化=攻撃間隔に掛ける(0.7 なら3割速く撃つ)。足止め=移動速度に掛ける(0.4 なら4割の速さ)")]
    [SerializeField, Range(0.05f, 1f)] private float effectMultiplier = 0.5f;

    [Tooltip("味方の強化だけが使う。効果中の味方の攻撃力に掛ける倍率(1.3 なら3割強くなる。1 なら変えない)")]
    [SerializeField, Min(1f)] private float allyAttackMultiplier = 1f;

    [Tooltip("ボスへの効き目の割合(足止め)。0.5 なら、遅くなる分が半分になる(0.4倍 → 0.7倍)")]
    [SerializeField, Range(0f, 1f)] private float bossEffectRate = 0.5f;

    [Header("地雷")]
    [Tooltip("同時に置いておける地雷の数。超えたら古い物から消える")]
    [SerializeField, Min(1)] private int maxPlacedCount = 3;

    [Tooltip("敵がこの距離(m)まで近づいたら爆発する")]
    [SerializeField, Min(0.1f)] private float triggerRadius = 1.5f;

    [Header("強化(I-4)")]
    [Tooltip("1レベルごとの伸びと、強化に使うパーツの系統。空なら強化しても数値は変わらない")]
    [SerializeField] private AbilityUpgradeData upgrade;

    [Header("段階(LX-3。砲撃=ミサイルの本数/LX-4。地雷=1回で置く数)")]
    [Tooltip("レベルごとの段階(本数・大型の数・ゆれ・爆発の倍率)。レベルがその段階の Level 以上なら、その段階を使う。空なら1つ。下の初期値はミサイルの表(地雷の表は資産に書いてある)。仮置き")]
    [SerializeField] private AbilityStageEntry[] stages = new AbilityStageEntry[]
    {
        new AbilityStageEntry(1, 1, 0, 1f, 1f),
        new AbilityStageEntry(3, 2, 0, 1.3f, 1f),
        new AbilityStageEntry(5, 3, 0, 1.6f, 1f),
        new AbilityStageEntry(7, 5, 0, 2f, 1f),
        new AbilityStageEntry(10, 6, 1, 2.6f, 1f),
    };

    /// <summary>
    /// Min(1) keeps the share a whole number of at least one, so a heavy missile never counts for
    /// less damage than a normal one.
    /// </summary>
    [Tooltip("大型ミサイル1発が、ダメージの合計の何発分を受け持つか(2 なら、ふつうの2発分のダメージ)。仮置き")]
    [SerializeField, Min(1)] private int heavyShare = 2;

    [Tooltip("大型ミサイルの爆発の半径の倍率(ふつうの1発に対して)。仮置き")]
    [SerializeField, Min(1f)] private float heavyRadiusScale = 1.3f;

    public string Id => id;
    public string NameKey => nameKey;
    public AbilityType Type => type;
    public Sprite Icon => icon;
    public Color EffectColor => effectColor;
    public float Cooldown => cooldown;
    public int UseCost => useCost;
    public float Radius => radius;
    public float Damage => damage;
    public float Duration => duration;
    public float EffectMultiplier => effectMultiplier;
    public float AllyAttackMultiplier => allyAttackMultiplier;
    public float BossEffectRate => bossEffectRate;
    public int MaxPlacedCount => maxPlacedCount;
    public float TriggerRadius => triggerRadius;

    /// <summary>
    /// This can be left unassigned in the asset, and then the getter returns null.
    /// </summary>
    public AbilityUpgradeData Upgrade => upgrade;

    /// <summary>大型ミサイル1発が受け持つ分。「これ1発で、ふつうの何発ぶんか」の数。</summary>
    public int HeavyShare => heavyShare;

    /// <summary>大型ミサイルの爆発の半径の倍率。</summary>
    public float HeavyRadiusScale => heavyRadiusScale;

    /// <summary>
    /// いまのレベルで使う段階を返す(レベル以下の内、一番高いもの)。
    /// 当てはまる段階が無ければ null を返す。
    /// </summary>
    public AbilityStageEntry GetStage(int level)
    {
        // Starting from null means three cases return null: a null array, an array of only null
        // entries, or a level below every stage's Level. Callers must handle null.
        AbilityStageEntry best = null;
        if (stages != null)
        {
            for (int i = 0; i < stages.Length; i++)
            {
                AbilityStageEntry s = stages[i];
                if (s != null && s.Level <= level)
                {
                    // The comparison is strict, so when two stages share a Level the earlier one
                    // in the array is kept. The array does not need to be sorted. For Levels 1, 3,
                    // 5 and level 4, entry 1 is taken, then 3 replaces it, and 5 is skipped,
                    // giving 3.
                    if (best == null || s.Level > best.Level)
                    {
                        best = s;
                    }
                }
            }
        }
        return best;
    }

    /// <summary>
    /// ボタンを押した後に「場所を決める」流れがいるか。
    /// 味方を強くするアビリティだけ、狙う場所がいらない(押したら効く)。
    /// </summary>
    public bool NeedsTargetPoint => type != AbilityType.AllyBuff;
}
