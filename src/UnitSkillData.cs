/*
 * Holds one unit skill's tunable data as a ScriptableObject asset: shared timing and effect
 * numbers, plus one settings object per newer skill type that the matching action reads through a
 * property such as Clone or Drone. Three helpers turn raw numbers into per-unit values by applying
 * the owner's multipliers or extra count. Each helper falls back to the raw asset value when the
 * owner is null. The clone and drone actions call GetPower when they execute and AddExtraCount to
 * decide how many clones or drones to spawn.
 */
using UnityEngine;

/// <summary>
/// 個体スキル1種ぶんの定義データ。種類(<see cref="UnitSkillType"/>)、発動のタイミング、効果の数値、見た目の色と、
/// 新しい種類ごとの数値(砲撃要請・断頭台・骨の防壁・鋼鉄の砲台・随伴ドローン・影分身・スタングレネード・狂犬の狩り・
/// 業火の花嫁行列・聖域結界)を持つ。
///
/// アセットの作り方:Project ウィンドウの右クリック → Create → Defense → Unit Skill Data。
/// </summary>
[CreateAssetMenu(fileName = "UnitSkill", menuName = "Defense/Unit Skill Data")]
public class UnitSkillData : ScriptableObject
{
    [Header("基本")]
    [Tooltip("スキルを見分ける名前(英数字。ログの区別に使う)")]
    [SerializeField]
    private string id = "skill";

    [Tooltip("画面に出す名前の、文字の表(UI)のキー(例:skill.ar_focus)")]
    [SerializeField]
    private string nameKey = "skill.name";

    [Tooltip("強化画面に出す説明文の、文字の表(UI)のキー(例:skill.ar_focus.desc)。空なら説明を出さない")]
    [SerializeField]
    private string descriptionKey = "";

    [Tooltip("スキルの種類。効果の出し方と、発動する条件が変わる")]
    [SerializeField]
    private UnitSkillType type;

    [Header("発動のタイミング")]
    [Tooltip("使ってから、次に使えるようになるまでの秒数(戦闘中だけ進む)")]
    [SerializeField, Min(0f)]
    private float cooldown = 25f;

    [Tooltip("戦闘が始まって(出てきて)から、最初に使えるようになるまでの秒数。出た瞬間に撃たれると面白くないため")]
    [SerializeField, Min(0f)]
    private float initialDelay = 5f;

    /// <summary>
    /// Min(1) stops the inspector from setting 0; the clone action also refuses an empty search
    /// result on its own.
    /// </summary>
    [Tooltip("発動に必要な、相手の数。範囲系は、この数以上が固まっている時だけ使う(1なら1体でも使う)")]
    [SerializeField, Min(1)]
    private int minTargets = 1;

    [Header("効果")]
    [Tooltip("効果の半径(m)。範囲ダメージ・周りを遅くする、で使う。水平距離で測る")]
    [SerializeField, Min(0f)]
    private float radius = 5f;

    [Tooltip("範囲内の相手1体ごとに与えるダメージ(範囲ダメージで使う)")]
    [SerializeField, Min(0f)]
    private float damage = 100f;

    [Tooltip("効果が続く秒数")]
    [SerializeField, Min(0f)]
    private float duration = 6f;

    [Tooltip("掛ける倍率。攻撃間隔UP=攻撃間隔に掛ける(0.5なら2倍速く撃つ)/ダメージ軽減=受けるダメージに掛ける(0.5なら半分)/周りを遅くする=相手の移動速度に掛ける(0.5なら半分の速さ)")]
    [SerializeField, Range(0.05f, 1f)]
    private float effectMultiplier = 0.5f;

    [Tooltip("周りを遅くする時に、相手の攻撃間隔に掛ける倍率(1より大きいほど遅く撃つ。1なら攻撃は遅くならない)")]
    [SerializeField, Min(1f)]
    private float attackIntervalPenalty = 1.5f;

    [Header("見た目")]
    [Tooltip("範囲の輪・演出の色")]
    [SerializeField]
    private Color effectColor = new Color(1f, 0.8f, 0.2f, 1f);

    public string Id => id;

    /// <summary>スキルの名前の、文字の表(UI)のキー</summary>
    public string NameKey => nameKey;

    /// <summary>スキルの説明文の、文字の表(UI)のキー。空なら説明を出さない</summary>
    public string DescriptionKey => descriptionKey;

    public UnitSkillType Type => type;
    public float Cooldown => cooldown;
    public float InitialDelay => initialDelay;
    public int MinTargets => minTargets;
    public float Radius => radius;
    public float Damage => damage;
    public float Duration => duration;
    public float EffectMultiplier => effectMultiplier;
    public float AttackIntervalPenalty => attackIntervalPenalty;
    public Color EffectColor => effectColor;

    [Header("予兆と威力(新しい種類だけ)")]
    [Tooltip("予兆(チャージ)の秒数。この間は通常攻撃を止め、地面に狙う場所を出す。0 ならすぐ発動")]
    [SerializeField, Min(0f)]
    private float castTime = 1f;

    [Tooltip("威力 = 使ったユニットの今の攻撃力 × この倍率(メタ強化・武器・カードも乗る)。0 なら上の Damage の固定値を使う")]
    [SerializeField, Min(0f)]
    private float damageAttackRatio = 4f;

    [Tooltip("狙える距離 = 射程 × この倍率。1 より大きいと、射程の外の敵の群れも狙える")]
    [SerializeField, Min(0.1f)]
    private float searchRangeMultiplier = 1f;

    [Tooltip("このユニット1体が、同時に出しておける物(防壁・砲撃など)の数。超えると古い物から消える")]
    [SerializeField, Min(1)]
    private int maxActive = 1;

    /// <summary>
    /// Every settings object is created inline, so each asset carries a non-null instance of all of
    /// them, even for types it does not use.
    /// </summary>
    [Header("種類ごとの数値(新しい種類だけ)")]
    [Tooltip("【AS-1】砲撃要請(Artillery Call)で使う")]
    [SerializeField]
    private UnitSkillArtillerySettings artillery = new UnitSkillArtillerySettings();

    [Tooltip("【AS-2】断頭台(Guillotine Line)で使う")]
    [SerializeField]
    private UnitSkillGuillotineSettings guillotine = new UnitSkillGuillotineSettings();

    [Tooltip("【AS-3】骨の防壁(Barricade)で使う")]
    [SerializeField]
    private UnitSkillBarricadeSettings barricade = new UnitSkillBarricadeSettings();

    [Tooltip("【AS-4】鋼鉄の砲台(Turret Deploy)で使う")]
    [SerializeField]
    private UnitSkillTurretSettings turret = new UnitSkillTurretSettings();

    [Tooltip("【AS-4】随伴ドローン(Drone Escort)で使う")]
    [SerializeField]
    private UnitSkillDroneSettings drone = new UnitSkillDroneSettings();

    [Tooltip("【AS-5】影分身(Shadow Clones)で使う")]
    [SerializeField]
    private UnitSkillCloneSettings clone = new UnitSkillCloneSettings();

    [Tooltip("【AS-6】スタングレネード(Stun Grenade)で使う")]
    [SerializeField]
    private UnitSkillStunSettings stun = new UnitSkillStunSettings();

    [Tooltip("【AS-6】狂犬の狩り(Hunt Mark)で使う")]
    [SerializeField]
    private UnitSkillHuntSettings hunt = new UnitSkillHuntSettings();

    [Tooltip("【AS-6】業火の花嫁行列(Chain Blast)で使う")]
    [SerializeField]
    private UnitSkillChainSettings chain = new UnitSkillChainSettings();

    [Tooltip("【AS-6】聖域結界(Sanctuary)で使う")]
    [SerializeField]
    private UnitSkillSanctuarySettings sanctuary = new UnitSkillSanctuarySettings();

    public float CastTime => castTime;
    public float DamageAttackRatio => damageAttackRatio;
    public float SearchRangeMultiplier => searchRangeMultiplier;
    public int MaxActive => maxActive;
    public UnitSkillArtillerySettings Artillery => artillery;
    public UnitSkillGuillotineSettings Guillotine => guillotine;
    public UnitSkillBarricadeSettings Barricade => barricade;
    public UnitSkillTurretSettings Turret => turret;
    public UnitSkillDroneSettings Drone => drone;
    public UnitSkillCloneSettings Clone => clone;
    public UnitSkillStunSettings Stun => stun;
    public UnitSkillHuntSettings Hunt => hunt;
    public UnitSkillChainSettings Chain => chain;
    public UnitSkillSanctuarySettings Sanctuary => sanctuary;

    /// <summary>
    /// スキルの威力。DamageAttackRatio が 0 より大きければ攻撃力 × DamageAttackRatio、そうでなければ固定の Damage を使い、
    /// それに <see cref="Unit.SkillPowerMultiplier"/> を掛ける。owner が無い時は Damage をそのまま返す。
    /// </summary>
    public float GetPower(Unit owner)
    {
        // A null owner skips both the attack ratio and SkillPowerMultiplier and returns the flat
        // Damage.
        if (owner == null)
        {
            return damage;
        }
        // ratio holds the base value before the owner's multiplier: e.g. attack 50 with ratio 4
        // gives 200, while ratio 0 gives the flat Damage of 100.
        float ratio = damageAttackRatio <= 0f ? damage : owner.CurrentAttack * damageAttackRatio;
        // Continuing the example, a SkillPowerMultiplier of 1.2 turns 200 into 240.
        return ratio * owner.SkillPowerMultiplier;
    }

    /// <summary>
    /// 使ってから次に使えるまでの秒数。<see cref="Unit.SkillCooldownMultiplier"/> が掛かる。
    /// </summary>
    public float GetCooldown(Unit owner)
    {
        // E.g. 25 s with a SkillCooldownMultiplier of 0.8 gives 20 s; a null owner gets the raw 25
        // s.
        return owner == null ? cooldown : cooldown * owner.SkillCooldownMultiplier;
    }

    /// <summary>
    /// 出す数に、<see cref="Unit.SkillExtraCount"/> を足す。分身・ドローンなどの数に使う。
    /// </summary>
    public static int AddExtraCount(int baseCount, Unit owner)
    {
        // E.g. a base of 3 clones with a SkillExtraCount of 1 gives 4; a null owner keeps 3.
        return owner == null ? baseCount : baseCount + owner.SkillExtraCount;
    }
}
