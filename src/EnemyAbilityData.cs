/*
 * Holds the designer-set values for one enemy ability asset: its type, the timing
 * EnemyAbilityRunner reads (initial delay, then cooldown), the horizontal radius and target cap
 * shared by Jammer and Shield, and the per-type effect values. Every field is exposed through a
 * read-only property, and the Inspector attributes set their minimums and ranges.
 */
using UnityEngine;

/// <summary>
/// ユニークな敵の「行動」（妨害・守り）の設定。
/// </summary>
[CreateAssetMenu(fileName = "EnemyAbility", menuName = "Defense/Enemy Ability Data")]
public class EnemyAbilityData : ScriptableObject
{
    [Header("基本")]
    [Tooltip("行動を見分ける名前(英数字。ログの区別に使う)")]
    [SerializeField] private string id = "enemy_ability";
    [Tooltip("行動の種類。効果の出し方と、発動する条件が変わる")]
    [SerializeField] private EnemyAbilityType type;

    [Header("発動のタイミング")]
    [Tooltip("使ってから、次に使えるようになるまでの秒数(戦闘中だけ進む)")]
    [SerializeField] [Min(0.1f)] private float cooldown = 8f;
    [Tooltip("出てきてから、最初に使えるようになるまでの秒数。出た瞬間に使われると、対処のしようがないため")]
    [SerializeField] [Min(0f)] private float initialDelay = 3f;

    [Header("届く範囲(妨害・守り で共通)")]
    [Tooltip("効果が届く半径(m)。使う敵の位置から、水平距離で測る")]
    [SerializeField] [Min(0f)] private float radius = 8f;
    [Tooltip("1回で効果をかける相手の最大の数(近い順に選ぶ)。妨害は味方、守りは仲間の敵")]
    [SerializeField] [Min(1f)] private int maxTargets = 3;

    [Header("妨害(Jammer)")]
    [Tooltip("味方の攻撃を止めておく秒数")]
    [SerializeField] [Min(0f)] private float disableDuration = 3f;

    [Header("守り(Shield)")]
    [Tooltip("【D-3b】正面からの攻撃とみなす、向いている方向からの角度(度。左右それぞれ)。60 なら、前の 120 度の範囲")]
    [SerializeField] [Range(0f, 180f)] private float frontGuardAngle = 60f;
    [Tooltip("【D-3b】正面から受けたダメージに掛ける倍率(0.5 なら半分になる)。相手の分からないダメージ(アビリティなど)には掛けない")]
    [SerializeField] [Range(0f, 1f)] private float frontDamageMultiplier = 0.5f;
    [Tooltip("【D-3b】仲間に張るバリアが吸うダメージの量。上の Radius の中の仲間に、Max Targets 体まで張る")]
    [SerializeField] [Min(0f)] private float barrierAmount = 40f;
    [Tooltip("【D-3b】バリアが残る秒数(吸いきれなくても、この時間で消える)")]
    [SerializeField] [Min(0f)] private float barrierDuration = 6f;

    [Header("見た目")]
    [Tooltip("電波の輪・妨害された味方の印の色(シールド兵は、バリアの色)")]
    [SerializeField] private Color effectColor = new Color(1f, 0.25f, 0.55f, 1f);

    public string Id => id;
    public EnemyAbilityType Type => type;
    public float Cooldown => cooldown;
    public float InitialDelay => initialDelay;
    public float Radius => radius;
    public int MaxTargets => maxTargets;
    public float DisableDuration => disableDuration;
    public float FrontGuardAngle => frontGuardAngle;
    public float FrontDamageMultiplier => frontDamageMultiplier;
    public float BarrierAmount => barrierAmount;
    public float BarrierDuration => barrierDuration;
    public Color EffectColor => effectColor;
}
