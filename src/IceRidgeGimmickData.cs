/*
 * Holds the tuning numbers for the ice ridge gimmicks as a Unity ScriptableObject asset made from
 * the Create menu: bridge blasting, serac collapse, blizzard, radar, lift reinforcements and sound
 * volumes. Each value is a private serialized field whose Min or Range attribute bounds what the
 * Inspector accepts, and each is read through a get-only property, so callers can read but not
 * change the asset. The serac fields that carry FormerlySerializedAs still load values saved under
 * the older avalanche names. Renaming any other field without the same attribute would reset its
 * saved value to the default here.
 */
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// 氷の山の仕掛けの設定(値段・まわり・かかる時間・増援)。人が Unity で図鑑を作って置く ──
/// 数値はここだけに置く。ここを書き換えれば挙動が変わる。
///
/// 欄の並び:①橋 → ②セラック → ③吹雪・レーダー → ④増援 → 音の大きさ。
/// セラックの崩落の欄は旧 雪崩(Avalanche)の欄を引き継いでいる(FormerlySerializedAs で旧名から読み込む)。
/// </summary>
[CreateAssetMenu(fileName = "IceRidgeGimmickData", menuName = "Defense/Ice Ridge Gimmick Data")]
public class IceRidgeGimmickData : ScriptableObject
{
    // ── ① 橋の爆破 ──
    /// <summary>橋を落とす値段</summary>
    public int BridgeBlastCost => bridgeBlastCost;
    /// <summary>
    /// Seconds from paying until the bridge starts to fall; the field's Min(0) lets this be zero.
    /// </summary>
    public float BridgeBlastWarningSeconds => bridgeBlastWarningSeconds;
    /// <summary>
    /// Seconds for the bridge to drop to the bottom of the crevasse; the field's Min(0.3) keeps it
    /// at 0.3 or more in the Inspector.
    /// </summary>
    public float BridgeFallSeconds => bridgeFallSeconds;

    /// <summary>架け直されるまでのウェーブの数(そのウェーブの準備時間に戻る)</summary>
    public int BridgeRepairWaves => bridgeRepairWaves;

    /// <summary>同時に落としておける橋の本数の上限</summary>
    public int BridgeMaxDownAtOnce => bridgeMaxDownAtOnce;

    /// <summary>架け直す時に、橋が下から上がってくる秒</summary>
    public float BridgeRepairSeconds => bridgeRepairSeconds;

    /// <summary>橋の上にいたボスに入るダメージ(ふつうの敵は落ちて倒れる・ボスは落ちずに押し戻される)</summary>
    public float BridgeFallBossDamage => bridgeFallBossDamage;

    /// <summary>押し戻されたボスが、動けない秒</summary>
    public float BridgeFallBossStunSeconds => bridgeFallBossStunSeconds;

    // ── ② セラックの崩落 ──
    /// <summary>セラックの崩落を爆破する値段</summary>
    public int SeracCost => seracCost;

    /// <summary>払ってから、塔が倒れ始めるまでの秒(爆薬の点滅+道の赤い予告)</summary>
    public float SeracWarningSeconds => seracWarningSeconds;

    /// <summary>塔が倒れ始めてから、裂け目へすべり落ちて消えるまでの秒</summary>
    public float SeracFallSeconds => seracFallSeconds;

    /// <summary>塔が道に届く時(倒れる秒の中の割合)。ここでダメージと押し流しを入れる</summary>
    public float SeracImpactAt => seracImpactAt;

    /// <summary>横の道の敵に入るダメージ</summary>
    public float SeracDamage => seracDamage;

    /// <summary>ボスに入るダメージの倍率</summary>
    public float SeracBossDamageMultiplier => seracBossDamageMultiplier;

    /// <summary>後ろへ押し戻す長さ(m)</summary>
    public float SeracPushDistance => seracPushDistance;

    /// <summary>押し戻すのにかける秒</summary>
    public float SeracPushSeconds => seracPushSeconds;

    /// <summary>ふつうの敵が動けない秒</summary>
    public float SeracStunSeconds => seracStunSeconds;

    /// <summary>ボスを押し戻さない代わりに遅くする倍率</summary>
    public float SeracBossSlowMultiplier => seracBossSlowMultiplier;

    /// <summary>ボスを遅くする秒</summary>
    public float SeracBossSlowSeconds => seracBossSlowSeconds;

    /// <summary>
    /// The Header attributes only group fields in the Inspector. The properties above and below
    /// read these fields, so a new field also needs a property before other code can see it.
    /// </summary>
    [Header("【GB-5】①橋の爆破")]
    [Tooltip("橋を落とす値段")]
    [SerializeField, Min(0f)] private int bridgeBlastCost = 250;
    /// <summary>
    /// Min(0) allows zero here, while the fall time below cannot go under 0.3 seconds.
    /// </summary>
    [Tooltip("払ってから、橋が落ち始めるまでの秒(爆薬の点滅と、橋の赤い予告)")]
    [SerializeField, Min(0f)] private float bridgeBlastWarningSeconds = 3f;
    /// <summary>
    /// The 0.3 floor keeps the fall a visible span of time and never an instant step.
    /// </summary>
    [Tooltip("橋が裂け目の底へ落ちきるまでの秒")]
    [SerializeField, Min(0.3f)] private float bridgeFallSeconds = 1.4f;
    /// <summary>
    /// Min(1) means at least one wave passes before a fallen bridge is rebuilt; the default of 3
    /// counts three waves.
    /// </summary>
    [Tooltip("落ちてから、架け直されるまでのウェーブの数(そのウェーブの準備時間に戻る)")]
    [SerializeField, Min(1)] private int bridgeRepairWaves = 3;
    /// <summary>
    /// Min(1) keeps at least one bridge allowed down, so the blast is never disabled by this cap.
    /// </summary>
    [Tooltip("同時に落としておける橋の本数の上限")]
    [SerializeField, Min(1)] private int bridgeMaxDownAtOnce = 2;
    /// <summary>
    /// Like the fall time, rebuilding has a 0.3 second floor.
    /// </summary>
    [Tooltip("架け直す時に、橋が下から上がってくる秒")]
    [SerializeField, Min(0.3f)] private float bridgeRepairSeconds = 2.5f;
    /// <summary>
    /// Only bosses read this value; with Min(0), zero means a boss on a falling bridge loses no
    /// health from it.
    /// </summary>
    [Tooltip("橋の上にいたボスへのダメージ(ふつうの敵は落ちて倒れる。ボスは落ちずに押し戻される)")]
    [SerializeField, Min(0f)] private float bridgeFallBossDamage = 300f;
    /// <summary>
    /// Stun length for the pushed-back boss; zero is allowed and gives no stun.
    /// </summary>
    [Tooltip("押し戻されたボスが、動けない秒")]
    [SerializeField, Min(0f)] private float bridgeFallBossStunSeconds = 2f;

    /// <summary>爆破する値段</summary>
    [Header("【GB-6】②セラックの崩落(旧 雪崩)")]
    [FormerlySerializedAs("avalancheCost")]
    [Tooltip("爆破する値段")]
    [SerializeField, Min(0f)] private int seracCost = 200;

    /// <summary>払ってから、塔が倒れ始めるまでの秒</summary>
    [FormerlySerializedAs("avalancheWarningSeconds")]
    [Tooltip("払ってから、塔が倒れ始めるまでの秒(爆薬の点滅と、道の赤い予告)")]
    [SerializeField, Min(0f)] private float seracWarningSeconds = 2f;

    /// <summary>塔が倒れ始めてから、裂け目へすべり落ちて消えるまでの秒</summary>
    [FormerlySerializedAs("avalancheSlideSeconds")]
    [Tooltip("塔が倒れ始めてから、裂け目へすべり落ちて消えるまでの秒")]
    [SerializeField, Min(0.3f)] private float seracFallSeconds = 2.2f;

    /// <summary>
    /// 塔が道に届く割合(倒れる秒の中の位置)。ここに着いた瞬間に道の敵にダメージ・押し流しを入れる。
    /// </summary>
    [FormerlySerializedAs("avalancheImpactAt")]
    [Tooltip("塔が道に届く時(倒れる秒の中の割合)。この時に、ダメージと押し流しを入れる")]
    [SerializeField, Range(0f, 1f)] private float seracImpactAt = 0.45f;

    /// <summary>横の道の敵に入るダメージ</summary>
    [FormerlySerializedAs("avalancheDamage")]
    [Tooltip("横の道にいる敵へのダメージ")]
    [SerializeField, Min(0f)] private float seracDamage = 150f;

    /// <summary>ボスに入るダメージの倍率</summary>
    [FormerlySerializedAs("avalancheBossDamageMultiplier")]
    [Tooltip("ボスへのダメージの倍率")]
    [SerializeField, Range(0f, 1f)] private float seracBossDamageMultiplier = 0.5f;

    /// <summary>後ろへ押し戻す長さ(m)</summary>
    [FormerlySerializedAs("avalanchePushDistance")]
    [Tooltip("ふつうの敵を、道の後ろへ押し戻す長さ(m)")]
    [SerializeField, Min(0f)] private float seracPushDistance = 10f;

    /// <summary>押し戻すのにかける秒</summary>
    [FormerlySerializedAs("avalanchePushSeconds")]
    [Tooltip("押し戻すのにかける秒(氷に流されて、すべり落ちて見えるように)")]
    [SerializeField, Min(0.05f)] private float seracPushSeconds = 0.9f;

    /// <summary>ふつうの敵が動けない秒</summary>
    [FormerlySerializedAs("avalancheStunSeconds")]
    [Tooltip("ふつうの敵が、氷に埋もれて動けない秒(押し戻しを含む)")]
    [SerializeField, Min(0f)] private float seracStunSeconds = 2.5f;

    /// <summary>ボスを押し戻さない代わりに遅くする倍率</summary>
    [FormerlySerializedAs("avalancheBossSlowMultiplier")]
    [Tooltip("ボスは押し戻さず、代わりに遅くする。その速さの倍率")]
    [SerializeField, Range(0.05f, 1f)] private float seracBossSlowMultiplier = 0.5f;

    /// <summary>ボスを遅くする秒</summary>
    [FormerlySerializedAs("avalancheBossSlowSeconds")]
    [Tooltip("ボスを遅くする秒")]
    [SerializeField, Min(0f)] private float seracBossSlowSeconds = 3f;

    /// <summary>倒した後、新しい塔が育ち始めるまでの秒(塔の列ごと)</summary>
    [FormerlySerializedAs("avalancheCooldownSeconds")]
    [Tooltip("倒した後、氷河が新しい塔を押し出し始めるまでの秒(塔の列ごと)")]
    [SerializeField, Min(0f)] private float seracCooldownSeconds = 75f;

    /// <summary>新しい塔が下から育つ秒</summary>
    [Tooltip("新しい塔が、下から育って元の大きさになるまでの秒")]
    [SerializeField, Min(0.1f)] private float seracRegrowSeconds = 2.5f;

    /// <summary>塔が届く範囲(横の道の真ん中の線からの横の長さ・m)</summary>
    [FormerlySerializedAs("avalancheZoneHalfWidth")]
    [Tooltip("塔が届く範囲:横の道の真ん中の線から、横に何 m まで")]
    [SerializeField, Min(1f)] private float seracZoneHalfWidth = 5f;

    /// <summary>塔が届く範囲(横の道の高さからの上下・m)</summary>
    [FormerlySerializedAs("avalancheZoneHeight")]
    [Tooltip("塔が届く範囲:横の道の高さから、上下に何 m まで(裂け目の底や上の段の敵を巻きこまないように)")]
    [SerializeField, Min(0.5f)] private float seracZoneHeight = 4f;

    // ── ③ 吹雪 ──
    [Header("③吹雪")]
    [Tooltip("このウェーブから先で、吹雪が起きることがある")]
    [SerializeField, Min(1)] private int blizzardFirstWave = 4;
    /// <summary>
    /// Range keeps this a probability between 0 and 1 per battle; the default 0.35 is roughly one
    /// blizzard in three eligible waves.
    /// </summary>
    [Tooltip("戦闘が始まるたびに、そのウェーブで吹雪が起きる確率")]
    [SerializeField, Range(0f, 1f)] private float blizzardChance = 0.35f;
    /// <summary>
    /// x is the shortest and y the longest delay. No attribute bounds or orders the two parts of a
    /// Vector2, so the asset's own values decide whether x stays at or below y.
    /// </summary>
    [Tooltip("戦闘が始まってから、吹雪の予告を出すまでの秒(最少〜最多の間でランダム)")]
    [SerializeField] private Vector2 blizzardDelayRange = new Vector2(8f, 20f);
    /// <summary>
    /// Zero is allowed, which leaves no gap between warning and full strength.
    /// </summary>
    [Tooltip("予告から、吹雪が強くなるまでの秒")]
    [SerializeField, Min(0f)] private float blizzardWarningSeconds = 6f;
    /// <summary>
    /// Min(1) keeps a blizzard at least one second long.
    /// </summary>
    [Tooltip("吹雪が続く秒")]
    [SerializeField, Min(1f)] private float blizzardDurationSeconds = 35f;
    /// <summary>
    /// As a multiplier with Range 0.3 to 1, it can only shrink range and never below 30%; at the
    /// default 0.75 a 20 m range becomes 15 m.
    /// </summary>
    [Tooltip("吹雪の間の、味方の射程の倍率(レーダーが動いている間は 1 に戻る)")]
    [SerializeField, Range(0.3f, 1f)] private float blizzardAllyRangeMultiplier = 0.75f;
    /// <summary>
    /// Target fog density during the blizzard; the Min(0) floor only rules out negative density.
    /// </summary>
    [Tooltip("吹雪の間の霧の濃さ(ふだんは光の設定の値)")]
    [SerializeField, Min(0f)] private float blizzardFogDensity = 0.012f;
    /// <summary>
    /// The 0.1 floor keeps the fade from being zero seconds long.
    /// </summary>
    [Tooltip("霧と雪が、強くなる・弱くなるのにかける秒")]
    [SerializeField, Min(0.1f)] private float blizzardFadeSeconds = 3f;
    /// <summary>
    /// Snow particles per second during the blizzard; zero is allowed and gives no sideways snow.
    /// </summary>
    [Tooltip("吹雪の間の、横なぐりの雪の量(1 秒に出す数)")]
    [SerializeField, Min(0f)] private float blizzardSnowRate = 2500f;

    // ── ③ 探知レーダー ──
    [Header("③レーダー")]
    [Tooltip("レーダーを動かす値段")]
    [SerializeField, Min(0f)] private int radarCost = 120;
    /// <summary>
    /// Min(1) keeps the radar running at least one second per activation.
    /// </summary>
    [Tooltip("レーダーが動く秒")]
    [SerializeField, Min(1f)] private float radarActiveSeconds = 40f;
    /// <summary>
    /// Wait after the radar stops; zero lets it be bought again at once.
    /// </summary>
    [Tooltip("止まった後、もう一度動かせるまでの秒")]
    [SerializeField, Min(0f)] private float radarCooldownSeconds = 60f;
    /// <summary>
    /// Min(1) means marking never lowers damage; at the default 1.2 a 100 damage hit becomes 120.
    /// </summary>
    [Tooltip("印の付いた敵が受けるダメージの倍率")]
    [SerializeField, Min(1f)] private float radarMarkDamageMultiplier = 1.2f;
    /// <summary>
    /// The 0.1 second floor caps re-marking at ten times per second.
    /// </summary>
    [Tooltip("印を付け直す間隔(秒)。新しく来た敵にも、すぐ印が付くように")]
    [SerializeField, Min(0.1f)] private float radarMarkInterval = 0.5f;
    /// <summary>
    /// The 0.5 second floor limits pings to at most two per second.
    /// </summary>
    [Tooltip("探知の音(ピン)を鳴らす間隔(秒)")]
    [SerializeField, Min(0.5f)] private float radarPingInterval = 2.5f;
    /// <summary>
    /// Min(1) keeps at least one mark allowed.
    /// </summary>
    [Tooltip("同時に出す印の数の上限(多すぎて重くならないように)")]
    [SerializeField, Min(1)] private int radarMaxMarks = 60;

    // ── ④ 氷壁のリフトの増援 ──
    [Header("【GB-10】氷壁のリフトの増援")]
    [Tooltip("増援が出始めるウェーブ(これより前は出ない)")]
    [SerializeField, Min(1)] private int liftFirstWave = 10;
    /// <summary>
    /// Range keeps this a probability from 0 to 1; it only applies from liftFirstWave onward.
    /// </summary>
    [Tooltip("戦闘が始まるたびに「このウェーブは増援あり」になる確率(0〜1)")]
    [SerializeField, Range(0f, 1f)] private float liftChance = 0.3f;
    /// <summary>
    /// As with the blizzard delay, x is the shortest and y the longest wait, and no attribute keeps
    /// x at or below y.
    /// </summary>
    [Tooltip("戦闘が始まってから、警告を出すまでの秒(この間のランダム)")]
    [SerializeField] private Vector2 liftDelayRange = new Vector2(10f, 25f);
    /// <summary>
    /// Min(1) keeps at least one second between the warning and the cage's arrival.
    /// </summary>
    [Tooltip("警告を出してから、かごが足もとに着くまでの秒")]
    [SerializeField, Min(1f)] private float liftWarningSeconds = 6f;
    /// <summary>
    /// One-way travel time; a round trip takes twice this, 10 seconds at the default.
    /// </summary>
    [Tooltip("かごが駅と足もとの間を動く秒(片道)")]
    [SerializeField, Min(0.5f)] private float liftTravelSeconds = 5f;
    /// <summary>
    /// Worked numbers at the defaults: 40 enemies times 0.1 gives 4, inside 2 to 6; 10 enemies give
    /// 1, raised to 2; 100 enemies give 10, cut to 6.
    /// </summary>
    [Tooltip("増援の数 = そのウェーブの敵の数 × この割合(最少〜最多の間に収める)")]
    [SerializeField, Range(0f, 1f)] private float liftReinforcementRatio = 0.1f;
    /// <summary>
    /// liftMinCount and liftMaxCount each only have Min(1), so no attribute keeps the minimum at or
    /// below the maximum; keep that order when editing.
    /// </summary>
    [Tooltip("増援の最少の数")]
    [SerializeField, Min(1)] private int liftMinCount = 2;
    /// <summary>
    /// Upper bound on the reinforcement count; see liftMinCount for the pairing rule.
    /// </summary>
    [Tooltip("増援の最多の数")]
    [SerializeField, Min(1)] private int liftMaxCount = 6;
    /// <summary>
    /// With the 0.05 second floor, six enemies at the default 0.4 seconds take 2 seconds from the
    /// first to the last.
    /// </summary>
    [Tooltip("かごから敵を1体ずつ出す間隔(秒)")]
    [SerializeField, Min(0.05f)] private float liftSpawnInterval = 0.4f;
    /// <summary>
    /// Zero lets the cage start back as soon as the last enemy is out.
    /// </summary>
    [Tooltip("出し終わってから、かごが駅へ戻り始めるまでの秒")]
    [SerializeField, Min(0f)] private float liftReturnDelay = 3f;

    /// <summary>倒した後、新しい塔が育ち始めるまでの秒(塔の列ごと)</summary>
    public float SeracCooldownSeconds => seracCooldownSeconds;

    /// <summary>新しい塔が育ち切るまでの秒</summary>
    public float SeracRegrowSeconds => seracRegrowSeconds;

    /// <summary>塔が届く範囲(横の道の真ん中の線からの横の長さ・m)</summary>
    public float SeracZoneHalfWidth => seracZoneHalfWidth;

    /// <summary>塔が届く範囲(横の道の高さからの上下・m)</summary>
    public float SeracZoneHeight => seracZoneHeight;

    /// <summary>このウェーブから先で、吹雪が起きることがある</summary>
    public int BlizzardFirstWave => blizzardFirstWave;

    /// <summary>戦闘が始まるたびに、そのウェーブで吹雪が起きる確率(0〜1)</summary>
    public float BlizzardChance => blizzardChance;

    /// <summary>戦闘が始まってから、吹雪が予告を出すまでの秒(最少〜最多の間でランダム)</summary>
    public Vector2 BlizzardDelayRange => blizzardDelayRange;

    /// <summary>予告から、吹雪が強くなるまでの秒</summary>
    public float BlizzardWarningSeconds => blizzardWarningSeconds;

    /// <summary>吹雪が続く秒</summary>
    public float BlizzardDurationSeconds => blizzardDurationSeconds;

    /// <summary>吹雪の間の味方の射程の倍率(レーダー中は 1 に戻る)</summary>
    public float BlizzardAllyRangeMultiplier => blizzardAllyRangeMultiplier;

    /// <summary>吹雪の間の霧の濃さ</summary>
    public float BlizzardFogDensity => blizzardFogDensity;

    /// <summary>霧と雪が、強くなる・弱くなるのにかける秒</summary>
    public float BlizzardFadeSeconds => blizzardFadeSeconds;

    /// <summary>吹雪の間に出す、横なぐりの雪の量(1 秒に出す数)</summary>
    public float BlizzardSnowRate => blizzardSnowRate;

    /// <summary>レーダーを動かす値段</summary>
    public int RadarCost => radarCost;

    /// <summary>レーダーが動く秒</summary>
    public float RadarActiveSeconds => radarActiveSeconds;

    /// <summary>レーダーが止まった後、もう一度動かせるまでの秒</summary>
    public float RadarCooldownSeconds => radarCooldownSeconds;

    /// <summary>レーダーの印が付いた敵が受けるダメージの倍率</summary>
    public float RadarMarkDamageMultiplier => radarMarkDamageMultiplier;

    /// <summary>印を付け直す間隔(秒)。新しく来た敵にも、この間隔ですぐ印が付く</summary>
    public float RadarMarkInterval => radarMarkInterval;

    /// <summary>探知の音(ピン)を鳴らす間隔(秒)</summary>
    public float RadarPingInterval => radarPingInterval;

    /// <summary>同時に出す印の数の上限(多すぎて重くならないように)</summary>
    public int RadarMaxMarks => radarMaxMarks;

    // ── ⑤ 音の大きさ ──
    [Header("【FN-3】音の大きさ(0〜1。仮置き)")]
    [Tooltip("ふだんの山の風の大きさ(ずっと鳴っている)")]
    [SerializeField, Range(0f, 1f)] private float windCalmVolume = 0.2f;
    /// <summary>
    /// All volumes here use Range 0 to 1; this one is the constant wind level outside blizzards.
    /// </summary>
    [Tooltip("吹雪が一番強い時の、山の風の大きさ")]
    [SerializeField, Range(0f, 1f)] private float windBlizzardVolume = 0.75f;
    /// <summary>
    /// Wind level at the blizzard's peak; the calm level above is its counterpart outside
    /// blizzards.
    /// </summary>
    [Tooltip("吹雪が強まる時の、突風の大きさ")]
    [SerializeField, Range(0f, 1f)] private float gustVolume = 0.85f;
    /// <summary>
    /// Both the serac collapse and the bridge blast use this single rumble level.
    /// </summary>
    [Tooltip("セラックの崩落と橋の爆破の、地ひびきの大きさ")]
    [SerializeField, Range(0f, 1f)] private float rumbleVolume = 1f;
    /// <summary>
    /// Both the serac tower breaking and its impact on the path use this single crack level.
    /// </summary>
    [Tooltip("【GB-9】セラックの塔が折れる時と道に届いた時の、氷の割れる音の大きさ")]
    [SerializeField, Range(0f, 1f)] private float crackVolume = 0.9f;
    /// <summary>
    /// Level for the creaking of the bridge's metal while it falls.
    /// </summary>
    [Tooltip("【GB-9】橋が落ちる間の、鉄のきしみの大きさ")]
    [SerializeField, Range(0f, 1f)] private float groanVolume = 0.8f;

    /// <summary>ふだんの山の風の大きさ</summary>
    public float WindCalmVolume => windCalmVolume;

    /// <summary>吹雪が一番強い時の、山の風の大きさ</summary>
    public float WindBlizzardVolume => windBlizzardVolume;

    /// <summary>吹雪の強まる時の、突風の大きさ</summary>
    public float GustVolume => gustVolume;

    /// <summary>セラックの崩落と橋の爆破の、地ひびきの大きさ</summary>
    public float RumbleVolume => rumbleVolume;

    /// <summary>セラックの塔が折れる時と道に届いた時の、氷の割れる音の大きさ</summary>
    public float CrackVolume => crackVolume;

    /// <summary>橋が落ちる間の、鉄のきしみの大きさ</summary>
    public float GroanVolume => groanVolume;

    /// <summary>増援が出始めるウェーブ</summary>
    public int LiftFirstWave => liftFirstWave;

    /// <summary>戦闘が始まるたびに「このウェーブは増援あり」になる確率</summary>
    public float LiftChance => liftChance;

    /// <summary>戦闘が始まってから、警告を出すまでの秒(最少〜最多の間でランダム)</summary>
    public Vector2 LiftDelayRange => liftDelayRange;

    /// <summary>警告を出してから、かごが足もとに着くまでの秒</summary>
    public float LiftWarningSeconds => liftWarningSeconds;

    /// <summary>かごが駅と足もとの間を動く秒(片道)</summary>
    public float LiftTravelSeconds => liftTravelSeconds;

    /// <summary>増援の数を決める割合(そのウェーブの敵の数 × この割合)</summary>
    public float LiftReinforcementRatio => liftReinforcementRatio;

    /// <summary>増援の最少の数</summary>
    public int LiftMinCount => liftMinCount;

    /// <summary>増援の最多の数</summary>
    public int LiftMaxCount => liftMaxCount;

    /// <summary>かごから出す次の敵までの秒</summary>
    public float LiftSpawnInterval => liftSpawnInterval;

    /// <summary>出し終わってから、かごが駅へ戻り始めるまでの秒</summary>
    public float LiftReturnDelay => liftReturnDelay;
}
