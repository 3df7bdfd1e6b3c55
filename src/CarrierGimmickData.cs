/*
 * Holds the tuning values for two carrier gimmicks, the repairable CIWS gun and the hangar lift
 * reinforcements, as a ScriptableObject asset created from the Unity menu. Each value is a private
 * serialized field with Inspector limits, exposed read-only through a matching property, so other
 * code can read the values but not change them at run time.
 */
using UnityEngine;

/// <summary>
/// 機関砲(CIWS)と格納庫のエレベーターの数値。
///
/// 2種類をいっしょにしている理由:項目が少なく、ギミックのまとまり(Carrier)の中だけで使うため。
/// </summary>
[CreateAssetMenu(fileName = "CarrierGimmickData", menuName = "Defense/Carrier Gimmick Data")]
public class CarrierGimmickData : ScriptableObject
{
    // ============================================================
    // 機関砲(CIWS)
    //   プレイヤーがお金で直すと、短い時間、自動で撃つ。
    // ============================================================
    [Header("【CV-9】機関砲(CIWS)の修理")]
    [Tooltip("修理(起動)にかかるお金。仮置き")]
    [SerializeField, Min(0)] private int ciwsCost = 150;
    [Tooltip("お金を払ってから、撃ち始めるまでの時間(秒)。銃身が回り出す・警告灯が回る、起動の演出の長さ。仮置き")]
    [SerializeField, Min(0f)] private float ciwsStartupSeconds = 1.5f;
    [Tooltip("撃ち続ける時間(秒)。仮置き")]
    [SerializeField, Min(1f)] private float ciwsActiveSeconds = 60f;
    [Tooltip("撃ち終わってから、また修理できるまでの時間(秒)。仮置き")]
    [SerializeField, Min(0f)] private float ciwsCooldownSeconds = 40f;
    /// <summary>
    /// The Min and Range attributes only clamp values entered in the Inspector. Reading code gets
    /// whatever is stored.
    /// </summary>
    [Tooltip("撃てる範囲の半径(m。水平の距離)。仮置き")]
    [SerializeField, Min(1f)] private float ciwsRadius = 52f;
    [Tooltip("1秒あたりのダメージ(1体の敵に)。仮置き")]
    [SerializeField, Min(0f)] private float ciwsDamagePerSecond = 45f;
    /// <summary>
    /// The 0–1 range means this can only lower boss damage, never raise it.
    /// </summary>
    [Tooltip("ボスに当てる時のダメージの倍率(0.5 = 半分)。ボスが機関砲だけで溶けないように。仮置き")]
    [SerializeField, Range(0f, 1f)] private float ciwsBossDamageMultiplier = 0.5f;
    [Tooltip("ダメージをまとめて与える間隔(秒)。細かくしすぎると、ダメージの数字が画面を埋めるため")]
    [SerializeField, Min(0.05f)] private float ciwsDamageTick = 0.25f;
    [Tooltip("狙う敵を選び直す間隔(秒)。毎フレーム探すと無駄なため")]
    [SerializeField, Min(0.05f)] private float ciwsRetargetInterval = 0.2f;
    [Tooltip("砲の向きを変える速さ(度/秒)。仮置き")]
    [SerializeField, Min(10f)] private float ciwsTurnSpeed = 220f;
    [Tooltip("曳光弾(光る弾の線)を出す間隔(秒)")]
    [SerializeField, Min(0.02f)] private float ciwsTracerInterval = 0.05f;
    [Tooltip("射撃の音を鳴らす間隔(秒)。機関砲の「ブーッ」という連続音を、短い音の重ね打ちで作る")]
    [SerializeField, Min(0.02f)] private float ciwsShotSoundInterval = 0.07f;

    // ============================================================
    // 格納庫のエレベーターからの増援(ウェーブの合間の奇襲)
    //   戦闘が始まると、確率で、警告の後にエレベーターが上がって敵が出てくる。
    //   普段は足場で守られて届かない場所から来るので、奇襲になる。
    // ============================================================
    [Header("【CV-10】格納庫のエレベーターの増援")]
    [Tooltip("この番号のウェーブから、増援が来ることがある。仮置き")]
    [SerializeField, Min(1)] private int elevatorFirstWave = 5;
    /// <summary>
    /// The director compares this against Random.value; a roll below it sends a reinforcement.
    /// </summary>
    [Tooltip("1つのウェーブで、増援が来る確率(0〜1)。仮置き")]
    [SerializeField, Range(0f, 1f)] private float elevatorChance = 0.3f;
    /// <summary>
    /// Nothing here enforces x ≤ y; the director treats a y below x as x.
    /// </summary>
    [Tooltip("戦闘が始まってから、警告を出すまでの時間の範囲(秒。この間でランダム)。仮置き")]
    [SerializeField] private Vector2 elevatorDelayRange = new Vector2(10f, 25f);
    /// <summary>
    /// The lift waits for the warning time minus the rise time before rising. Any warning shorter
    /// than the rise makes the lift start rising as soon as the warning appears.
    /// </summary>
    [Tooltip("警告を出してから、増援が甲板に出てくるまでの時間(秒)。仮置き")]
    [SerializeField, Min(1f)] private float elevatorWarningSeconds = 5f;
    /// <summary>
    /// The lift also uses this duration for its lowering move.
    /// </summary>
    [Tooltip("エレベーターの床が、格納庫から甲板まで上がる時間(秒)。警告の時間の終わりに合わせて上がる")]
    [SerializeField, Min(0.5f)] private float elevatorRiseSeconds = 2.5f;
    /// <summary>
    /// Applied to the peak remaining-enemy count of the wave, then clamped by the min and max
    /// below.
    /// </summary>
    [Tooltip("増援の数 = そのウェーブの敵の数 × この割合(四捨五入)。ウェーブの敵とは別に足す。仮置き")]
    [SerializeField, Range(0f, 1f)] private float elevatorReinforcementRatio = 0.1f;
    [Tooltip("増援の数の、一番少ない数。仮置き")]
    [SerializeField, Min(1)] private int elevatorMinCount = 2;
    /// <summary>
    /// If this is set below the minimum, the director uses the minimum as the cap.
    /// </summary>
    [Tooltip("増援の数の、一番多い数。仮置き")]
    [SerializeField, Min(1)] private int elevatorMaxCount = 8;
    [Tooltip("増援を1体ずつ出す間隔(秒)")]
    [SerializeField, Min(0.05f)] private float elevatorSpawnInterval = 0.35f;
    /// <summary>
    /// The warning lights, label and siren stay on through this wait and turn off when lowering
    /// begins.
    /// </summary>
    [Tooltip("増援を出し終わってから、床が格納庫へ下がり始めるまでの時間(秒)")]
    [SerializeField, Min(0f)] private float elevatorLowerDelay = 3f;

    // ----- 公開プロパティ -----
    // 機関砲
    public int CiwsCost => ciwsCost;
    public float CiwsStartupSeconds => ciwsStartupSeconds;
    public float CiwsActiveSeconds => ciwsActiveSeconds;
    public float CiwsCooldownSeconds => ciwsCooldownSeconds;
    public float CiwsRadius => ciwsRadius;
    public float CiwsDamagePerSecond => ciwsDamagePerSecond;
    public float CiwsBossDamageMultiplier => ciwsBossDamageMultiplier;
    public float CiwsDamageTick => ciwsDamageTick;
    public float CiwsRetargetInterval => ciwsRetargetInterval;
    public float CiwsTurnSpeed => ciwsTurnSpeed;
    public float CiwsTracerInterval => ciwsTracerInterval;
    public float CiwsShotSoundInterval => ciwsShotSoundInterval;

    // エレベーター
    public int ElevatorFirstWave => elevatorFirstWave;
    public float ElevatorChance => elevatorChance;
    public Vector2 ElevatorDelayRange => elevatorDelayRange;
    public float ElevatorWarningSeconds => elevatorWarningSeconds;
    public float ElevatorRiseSeconds => elevatorRiseSeconds;
    public float ElevatorReinforcementRatio => elevatorReinforcementRatio;
    public int ElevatorMinCount => elevatorMinCount;
    public int ElevatorMaxCount => elevatorMaxCount;
    public float ElevatorSpawnInterval => elevatorSpawnInterval;
    public float ElevatorLowerDelay => elevatorLowerDelay;
}
