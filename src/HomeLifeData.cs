/*
 * Holds the tunable settings for the characters who appear in the hub. These cover how often they
 * stand there and whether in pairs, how they are sized and lit, and when they ask for upgrades.
 * They also cover the neglect count and its close-up scene, walking approaches, greetings,
 * hesitant messages, clock-based reactions, friendship events and reconciliation. Each setting is
 * a private serialized field read through a getter-only property, and the class exposes no
 * setters. Several properties clamp or derive their result so that related values keep their order
 * even when the inspector values disagree. Get loads the one asset from Resources on first use and
 * keeps it in a static field for later calls.
 */
using UnityEngine;

/// <summary>
/// ハブにいる仲間の子の出方などの設定(データ化。数値は値を見てから決める前提の仮置きの値)
/// <para>
/// 置き場所は Resources/HomeLifeData.asset。
/// </para>
/// 仲間の子が立つ数の、仮の決まり(ユーザーの決定):味方が1人: いつも1人。2人以上: 1人か2人
/// </summary>
[CreateAssetMenu(menuName = "Defense/Home/Home Life Data", fileName = ResourceName)]
public class HomeLifeData : ScriptableObject
{
    /// <summary>
    /// The same string is the default file name in the create menu and the path that Get hands to
    /// Resources.Load. The asset must keep this name and sit at the top of a Resources folder, or
    /// Get returns null.
    /// </summary>
    public const string ResourceName = "HomeLifeData";

    /// <summary>
    /// These references are only held here, never loaded or checked. Each property returns whatever
    /// was assigned in the inspector, which may be null.
    /// </summary>
    [Header("つながり")]

    [Tooltip("ストーリーのカタログ(会話の時の立ち姿の動きと、髪や服の揺れを抑える値を、ノベル画面と同じにするため)")]
    [SerializeField]
    private StoryCatalog storyCatalog;

    public StoryCatalog StoryCatalog => storyCatalog;

    /// <summary>
    /// Like the catalog above, the squad config is passed through untouched, so a missing
    /// assignment reaches callers as null.
    /// </summary>
    [Tooltip("部隊の設定(仲間にした子の名簿を作るため)")]
    [SerializeField]
    private ForceConfig forceConfig;

    public ForceConfig ForceConfig => forceConfig;

    /// <summary>
    /// UpgradeData is read at call time rather than copied. Reassigning it in the asset affects the
    /// next caller immediately.
    /// </summary>
    [Tooltip("【HL-4】強化の係数と費用(今の手持ちで強化できる子を探すため。強化画面と同じ物)")]
    [SerializeField]
    private MetaUpgradeData upgradeData;

    /// <summary>強化の係数と費用(呼んだ時に読む。データが無い時は null)</summary>
    public MetaUpgradeData UpgradeData => upgradeData;

    /// <summary>
    /// Places returns the stored array itself rather than a copy, so writing to its elements
    /// changes the asset's data for every reader.
    /// </summary>
    [Header("立つ場所(部屋の原点から)")]

    [SerializeField]
    private HomeLifePlace[] places;

    public HomeLifePlace[] Places => places;

    /// <summary>
    /// The Range attributes in this group limit only what the inspector accepts. Values assigned
    /// from code or text-edited assets are not clamped by the properties.
    /// </summary>
    [Header("出る確率と入れ替わり(仮置き)")]

    [Tooltip("ハブに来た時に、子が立っている確率。【仮置き】0.6")]
    [Range(0f, 1f)]
    [SerializeField]
    private float castChance = 0.6f;

    /// <summary>ハブに来た時に子が立つ確率</summary>
    public float CastChance => castChance;

    /// <summary>
    /// PairChance is applied only after CastChance has already decided that someone stands. With
    /// the defaults, a pair appears on about 0.6 × 0.7 = 0.42 of qualifying visits.
    /// </summary>
    [Tooltip("子が立つ時に、2人で話している確率(残りは1人)。仲間が1人しかいない時は、いつも1人。【仮置き】0.7")]
    [Range(0f, 1f)]
    [SerializeField]
    private float pairChance = 0.7f;

    /// <summary>子が立つ時に2人で話す確率</summary>
    public float PairChance => pairChance;

    /// <summary>
    /// The timer compares elapsed time against this value. With the default 180, returning after
    /// 179 seconds keeps the same faces, and returning after 181 re-rolls them.
    /// </summary>
    [Tooltip("ほかの画面から戻ってきた時、前に決めてからこの秒数がたっていれば、立つ子を決め直す。短いと、画面を行き来するたびに顔ぶれが変わって落ち着かない。【仮置き】180 秒")]
    [Min(0f)]
    [SerializeField]
    private float recastSeconds = 180f;

    /// <summary>立つ子を決め直すまでの秒数</summary>
    public float RecastSeconds => recastSeconds;

    [Header("見た目(仮置き)")]

    [Tooltip("子の背の高さ(m)。ノベル画面と同じく、全員この高さにそろえる。【仮置き】1.62")]
    [Min(0.5f)]
    [SerializeField]
    private float displayHeight = 1.62f;

    /// <summary>子の背の高さ(m)</summary>
    public float DisplayHeight => displayHeight;

    /// <summary>
    /// A fill light is added only when this is above 0, so 0 is the switch for turning the light
    /// off entirely.
    /// </summary>
    [Tooltip("子の顔を照らす、控えめな補助の光の明るさ(作戦フロアは暗いので)。0 なら光を置かない。【仮置き】1.5")]
    [Min(0f)]
    [SerializeField]
    private float fillLightIntensity = 1.5f;

    /// <summary>補助の光の明るさ(0 で置かない)</summary>
    public float FillLightIntensity => fillLightIntensity;

    [Tooltip("補助の光が届く距離(m)。短くして、部屋の床や壁を明るくしすぎない。【仮置き】2.5")]
    [Min(0.1f)]
    [SerializeField]
    private float fillLightRange = 2.5f;

    /// <summary>補助の光が届く距離(m)</summary>
    public float FillLightRange => fillLightRange;

    /// <summary>
    /// The default is a warm off-white with full alpha, so the light tints faces slightly toward
    /// orange.
    /// </summary>
    [Tooltip("補助の光の色")]
    [SerializeField]
    private Color fillLightColor = new Color(1f, 0.93f, 0.85f, 1f);

    /// <summary>補助の光の色</summary>
    public Color FillLightColor => fillLightColor;

    /// <summary>
    /// The initializer sets only the head weight (0.5) and the maximum yaw (35 degrees). Every
    /// other member of PreviewLifeSettings keeps that type's own default.
    /// </summary>
    [Tooltip("まばたきと、相手の方へ首を向ける動き")]
    [SerializeField]
    private PreviewLifeSettings life = new PreviewLifeSettings { headWeight = 0.5f, headMaxYaw = 35f };

    /// <summary>生きている感じの演出</summary>
    public PreviewLifeSettings Life => life;

    [Header("【HL-4】おねだり・強化の提案(仮置き)")]

    [Tooltip("レイドから戻ってハブに来た時に、おねだりか提案が出る確率(強化できる子がいる時だけ)。【OR-1】1(毎回)。【仮置き】")]
    [Range(0f, 1f)]
    [SerializeField]
    private float requestChance = 1f;

    /// <summary>おねだり・提案が出る確率(1で毎回)</summary>
    public float RequestChance => requestChance;

    /// <summary>
    /// The Min of 10 on both interval bounds stops the idle request timer from being set to fire
    /// every frame.
    /// </summary>
    [Tooltip("【OR-2】ハブで落ち着いている時間が、この秒数たつと、もう1回おねだりが出る(最小)。会話・小窓・ほかの画面の間は数えない。【仮置き】180")]
    [Min(10f)]
    [SerializeField]
    private float idleRequestIntervalMin = 180f;

    /// <summary>
    /// ハブで落ち着いている時間に出す、おねだりまでの秒数(最小)
    /// </summary>
    public float IdleRequestIntervalMin => idleRequestIntervalMin;

    /// <summary>
    /// IdleRequestIntervalMax never returns less than the minimum. With min 180 and max 120 in the
    /// inspector, both bounds read as 180, so callers always receive min ≤ max.
    /// </summary>
    [Tooltip("【OR-2】ハブにいる間のおねだりまでの秒数(最大)。【仮置き】300")]
    [Min(10f)]
    [SerializeField]
    private float idleRequestIntervalMax = 300f;

    /// <summary>
    /// ハブで落ち着いている時間に出す、おねだりまでの秒数(最大)
    /// </summary>
    public float IdleRequestIntervalMax => Mathf.Max(idleRequestIntervalMin, idleRequestIntervalMax);

    /// <summary>
    /// The cap counts idle requests between two raids. Setting it to 0 disables them, while
    /// requests after a raid are governed by RequestChance instead.
    /// </summary>
    [Tooltip("【OR-2】レイドとレイドの間に、ハブにいる間のおねだりを出す回数の上限(出すぎてうるさくならないように)。0 で出さない。この「あとで」は後回しに数えない(病みおねだりへ進むのは、レイドの後の分だけ)。【仮置き】2")]
    [Min(0)]
    [SerializeField]
    private int idleRequestMax = 2;

    /// <summary>
    /// レイドとレイドの間に、ハブにいる間のおねだりを出す回数の上限
    /// </summary>
    public int IdleRequestMax => idleRequestMax;

    [Tooltip("ハブが落ち着いてから(帰還後の会話などが済んでから)、通信の窓を出すまでの待ち時間の最小(秒)")]
    [Min(0f)]
    [SerializeField]
    private float requestDelayMin = 3f;

    /// <summary>
    /// RequestDelayMax is clamped the same way as the idle interval. With min 3 and max 2 entered,
    /// it returns 3, so the window opens after exactly 3 seconds.
    /// </summary>
    [Tooltip("通信の窓を出すまでの待ち時間の最大(秒)")]
    [Min(0f)]
    [SerializeField]
    private float requestDelayMax = 6f;

    /// <summary>通信の窓を出すまでの待ち時間(最大。最小を下回らせない)</summary>
    public float RequestDelayMax => Mathf.Max(requestDelayMin, requestDelayMax);

    /// <summary>通信の窓を出すまでの待ち時間(最小)</summary>
    public float RequestDelayMin => requestDelayMin;

    /// <summary>
    /// Both weights have a Min of 1, so they can only raise a character's odds of being chosen,
    /// never lower them.
    /// </summary>
    [Tooltip("部隊編成に入っている(よく出撃している)子が、頼む子に選ばれやすくなる倍率。【仮置き】3")]
    [Min(1f)]
    [SerializeField]
    private float squadWeight = 3f;

    /// <summary>部隊編成に入っている子の選ばれやすさの倍率(1で差を付けない)</summary>
    public float SquadWeight => squadWeight;

    /// <summary>
    /// If a character is both in the squad and currently standing, the shown code does not say
    /// whether the two multipliers combine. Only the individual values are defined here.
    /// </summary>
    [Tooltip("司令部に立っている子が、頼む子に選ばれやすくなる倍率(目の前の子が自分で頼む方が、ふれあいになるため)。【仮置き】2")]
    [Min(1f)]
    [SerializeField]
    private float castWeight = 2f;

    /// <summary>司令部に立っている子の選ばれやすさの倍率(1で差を付けない)</summary>
    public float CastWeight => castWeight;

    /// <summary>
    /// The gain is an int with a Min of 0. Refusing a request never subtracts anything here,
    /// because no loss value exists for requests.
    /// </summary>
    [Tooltip("おねだり・提案に応えて、その子を強化した時に増える好感度。断っても減らない。【仮置き】2")]
    [Min(0)]
    [SerializeField]
    private int requestAffection = 2;

    /// <summary>おねだり・提案に応えて強化した時に増える好感度</summary>
    public int RequestAffection => requestAffection;

    [Header("【OD-1・OD-2】おねだりの見た目(仮置き)")]

    [Tooltip("おねだり・お礼の窓の札・縁・縦棒と、頭の上の ♥ の色。アンバーの通信(エレナの案内など)や、チュートリアルの枠のマゼンタと見分けがつく桃色にする")]
    [SerializeField]
    private Color requestColor = new Color(1f, 0.48f, 0.7f, 1f);

    /// <summary>おねだり・お礼の窓・ハートの色</summary>
    public Color RequestColor => requestColor;

    /// <summary>
    /// One full bright-to-dark cycle takes this many seconds. At 1.6, the glow peaks about every
    /// 1.6 seconds, and the Min of 0.2 caps how fast it can flash.
    /// </summary>
    [Tooltip("おねだりの窓の縁が、明るくなって暗くなる1往復の秒数")]
    [Min(0.2f)]
    [SerializeField]
    private float requestPulsePeriod = 1.6f;

    /// <summary>窓の縁の光が往復する秒数</summary>
    public float RequestPulsePeriod => requestPulsePeriod;

    /// <summary>
    /// The height is measured from the head bone, not the character's root. The marker therefore
    /// follows each model's own head position rather than DisplayHeight.
    /// </summary>
    [Tooltip("頭の上の ♥ を出す高さ(その子の頭の骨から上へ、m)")]
    [Min(0f)]
    [SerializeField]
    private float requestMarkerHeight = 0.38f;

    /// <summary>頭の上の ♥ を出す高さ(頭の骨から上へ、m)</summary>
    public float RequestMarkerHeight => requestMarkerHeight;

    /// <summary>
    /// The bob amplitude of 0.05 m moves the heart between roughly 0.33 and 0.43 m above the head
    /// bone with the default height of 0.38 m.
    /// </summary>
    [Tooltip("頭の上の ♥ が、ふわふわ上下する幅(m)")]
    [Min(0f)]
    [SerializeField]
    private float requestMarkerBob = 0.05f;

    /// <summary>頭の上の ♥ が上下する幅(m)</summary>
    public float RequestMarkerBob => requestMarkerBob;

    [Tooltip("頭の上の ♥ の大きさ(m。文字の高さのおよそ)")]
    [Min(0.05f)]
    [SerializeField]
    private float requestMarkerSize = 0.22f;

    /// <summary>頭の上の ♥ の大きさ(m。文字の高さのおよそ)</summary>
    public float RequestMarkerSize => requestMarkerSize;

    /// <summary>
    /// This is a multiplier on each character's own voice volume. At 0.8, a voice set to 1 plays at
    /// 0.8, and one set to 0.5 plays at 0.4.
    /// </summary>
    [Tooltip("おねだり・提案・お礼の、ひとことボイスの大きさ(その子の声の大きさに掛ける)")]
    [Range(0f, 1f)]
    [SerializeField]
    private float requestVoiceVolume = 0.8f;

    /// <summary>おねだり・提案・お礼のボイスの大きさ(その子の声の大きさへの倍率)</summary>
    public float RequestVoiceVolume => requestVoiceVolume;

    /// <summary>
    /// The delay runs from the moment of the upgrade. It keeps the thanks window clear of the stamp
    /// sound and the selection voice that play at that moment.
    /// </summary>
    [Tooltip("強化してから、お礼の窓を出すまでの時間(秒)。強化のハンコの音と、選んだ時の声に重ならないように")]
    [Min(0f)]
    [SerializeField]
    private float thanksDelay = 0.9f;

    /// <summary>お礼の窓を出すまでの時間(強化から)</summary>
    public float ThanksDelay => thanksDelay;

    /// <summary>
    /// Hold time starts only after the thanks text has fully appeared, so longer lines stay on
    /// screen longer in total.
    /// </summary>
    [Tooltip("お礼の文字が出きってから、窓を消すまでの時間(秒)")]
    [Min(0.5f)]
    [SerializeField]
    private float thanksHold = 3.5f;

    /// <summary>お礼の文字が出きってから窓を消すまでの時間</summary>
    public float ThanksHold => thanksHold;

    [Header("【MH-1】おねだりの後回し(仮置き)")]

    [Tooltip("この段階より上の子が、自分でおねだりしたのに後回しにされた時だけ数える(ユーザーの決定:親しみ)")]
    [SerializeField]
    private AffectionStage neglectStage = AffectionStage.Close;

    /// <summary>後回しを数える子の最低の段階</summary>
    public AffectionStage NeglectStage => neglectStage;

    /// <summary>
    /// The inspector minimums (1 and 2) are the only limits on these two counts. Nothing in this
    /// class orders them relative to each other.
    /// </summary>
    [Tooltip("後回しがこの回数になったら、次にハブへ来た時に、その子が画面の前のプレイヤーに迫る(ユーザーの決定:2)")]
    [Min(1)]
    [SerializeField]
    private int closeUpNeglectCount = 2;

    /// <summary>画面の前に迫る後回しの回数</summary>
    public int CloseUpNeglectCount => closeUpNeglectCount;

    /// <summary>
    /// With the defaults, the second neglect triggers the close-up on the next hub visit, and the
    /// third books the bad ending. Upgrading that character before the next raid return cancels the
    /// booking.
    /// </summary>
    [Tooltip("後回しがこの回数になったら、バッドエンドを予約する。次のレイドから戻ってハブに着いた時に流れる(それまでにその子を強化すれば取り消し)。ユーザーの決定:迫ってから、さらに1回なので 3")]
    [Min(2)]
    [SerializeField]
    private int badEndNeglectCount = 3;

    /// <summary>予約のバッドエンドになる後回しの回数</summary>
    public int BadEndNeglectCount => badEndNeglectCount;

    [Header("【MH-2】画面の前に迫る演出(仮置き)")]

    [Tooltip("その子が立つ、カメラからの距離(m)。近いほど、顔が大きく映る")]
    [Min(0.4f)]
    [SerializeField]
    private float closeUpDistance = 1.1f;

    /// <summary>寄った時のカメラから子までの距離(m)</summary>
    public float CloseUpDistance => closeUpDistance;

    [Tooltip("寄った時のカメラの画角(縦・度)。小さいほど、顔に寄る")]
    [Range(10f, 60f)]
    [SerializeField]
    private float closeUpFieldOfView = 30f;

    /// <summary>寄った時のカメラの画角(度)</summary>
    public float CloseUpFieldOfView => closeUpFieldOfView;

    /// <summary>
    /// This value has no Min, so a negative number moves the look point above the head bone instead
    /// of below it.
    /// </summary>
    [Tooltip("カメラが見る点を、頭の骨からどれだけ下げるか(m)。顔が画面の真ん中より少し上に来るように")]
    [SerializeField]
    private float closeUpLookDown = 0.06f;

    /// <summary>カメラが見る点を頭の骨からどれだけ下げるか(m)</summary>
    public float CloseUpLookDown => closeUpLookDown;

    [Tooltip("カメラが寄りきるまでの時間(秒)")]
    [Min(0.1f)]
    [SerializeField]
    private float closeUpCameraTime = 1.6f;

    /// <summary>カメラが寄りきるまでの時間</summary>
    public float CloseUpCameraTime => closeUpCameraTime;

    [Tooltip("UI が退いて、部屋の絵だけになるまでの時間(秒)")]
    [Min(0.1f)]
    [SerializeField]
    private float closeUpFadeTime = 0.8f;

    /// <summary>絵だけになるまでの時間</summary>
    public float CloseUpFadeTime => closeUpFadeTime;

    /// <summary>
    /// At 14 characters per second, a 28-character line takes 2 seconds to finish appearing.
    /// </summary>
    [Tooltip("字幕の文字が出る速さ(1秒の文字数)。ふだんの雑談より、ゆっくり")]
    [Min(1f)]
    [SerializeField]
    private float closeUpCharactersPerSecond = 14f;

    /// <summary>字幕が出る速さ(文字/秒)</summary>
    public float CloseUpCharactersPerSecond => closeUpCharactersPerSecond;

    /// <summary>
    /// The value scales the same fill light that standing places use. At 0.3 with a
    /// FillLightIntensity of 1.5, the face light would be 0.45.
    /// </summary>
    [Tooltip("その子の顔を照らす光の明るさの倍率(立つ場所の補助の光と同じ光の倍率)")]
    [Min(0f)]
    [SerializeField]
    private float closeUpFillLight = 0.3f;

    /// <summary>その子の顔を照らす光の明るさの倍率</summary>
    public float CloseUpFillLight => closeUpFillLight;

    /// <summary>
    /// The value multiplies each named room light's brightness. At 0.1, a light of intensity 2
    /// drops to 0.2, and 1 leaves the lights untouched.
    /// </summary>
    [Tooltip("近づく演出の間、部屋のライト(下の名前のもの)の明るさに掛ける倍率。1 なら弱めない")]
    [Range(0f, 1f)]
    [SerializeField]
    private float closeUpRoomLightScale = 0.1f;

    /// <summary>部屋のライトの明るさに掛ける倍率</summary>
    public float CloseUpRoomLightScale => closeUpRoomLightScale;

    /// <summary>
    /// The lights are matched by name inside the hub prefab. CloseUpDimLightNames swaps a null
    /// array for an empty one, so callers can enumerate without a null check.
    /// </summary>
    [Tooltip("近づく演出の間、弱める部屋のライトの名前(司令部のプレハブの中の名前)")]
    [SerializeField]
    private string[] closeUpDimLightNames = { "KeyLight", "RimLight" };

    /// <summary>弱める部屋のライトの名前</summary>
    public System.Collections.Generic.IReadOnlyList<string> CloseUpDimLightNames => closeUpDimLightNames ?? System.Array.Empty<string>();

    /// <summary>
    /// The alpha of 0.22 keeps the red overlay mostly transparent while darkening the whole frame.
    /// </summary>
    [Tooltip("画面全体に重ねる色(赤く暗くする)")]
    [SerializeField]
    private Color closeUpTint = new Color(0.35f, 0.01f, 0.04f, 0.22f);

    /// <summary>画面全体に重ねる色</summary>
    public Color CloseUpTint => closeUpTint;

    [Tooltip("画面の四隅を暗くする濃さ")]
    [Range(0f, 1f)]
    [SerializeField]
    private float closeUpVignette = 0.85f;

    /// <summary>画面の四隅を暗くする濃さ</summary>
    public float CloseUpVignette => closeUpVignette;

    [Tooltip("ひとことボイスの高さの倍率(いつもより少し低く)")]
    [Range(0.5f, 1.5f)]
    [SerializeField]
    private float closeUpVoicePitch = 0.9f;

    /// <summary>ひとことボイスの高さの倍率</summary>
    public float CloseUpVoicePitch => closeUpVoicePitch;

    [Tooltip("ひとことボイスの大きさ(その子の声の大きさに掛ける)")]
    [Range(0f, 1f)]
    [SerializeField]
    private float closeUpVoiceVolume = 0.9f;

    /// <summary>ひとことボイスの大きさ</summary>
    public float CloseUpVoiceVolume => closeUpVoiceVolume;

    /// <summary>
    /// Pitch and volume of the music are multipliers. At 0.75 pitch, a track plays noticeably lower
    /// and slower, and at 0.35 volume it drops to about a third.
    /// </summary>
    [Tooltip("BGM の高さの倍率(低く、ゆっくりにする)")]
    [Range(0.3f, 1f)]
    [SerializeField]
    private float closeUpBgmPitch = 0.75f;

    /// <summary>BGM の高さの倍率</summary>
    public float CloseUpBgmPitch => closeUpBgmPitch;

    [Tooltip("BGM の大きさの倍率")]
    [Range(0f, 1f)]
    [SerializeField]
    private float closeUpBgmVolume = 0.35f;

    /// <summary>BGM の大きさの倍率</summary>
    public float CloseUpBgmVolume => closeUpBgmVolume;

    /// <summary>
    /// At 66 beats per minute, one beat falls every 60 / 66 ≈ 0.91 seconds. The Range keeps that
    /// interval between about 0.43 and 1.5 seconds.
    /// </summary>
    [Tooltip("心臓の音の速さ(1分の拍の数)")]
    [Range(40f, 140f)]
    [SerializeField]
    private float heartbeatBpm = 66f;

    /// <summary>心臓の音の速さ(1分の拍の数)</summary>
    public float HeartbeatBpm => heartbeatBpm;

    /// <summary>
    /// On the final line the volume doubles. The default 0.45 becomes 0.9, and any value above 0.5
    /// would ask for more than 1.
    /// </summary>
    [Tooltip("心臓の音の大きさ。最後の行(「あなた」と呼ぶ行)では、この倍の大きさになる")]
    [Range(0f, 1f)]
    [SerializeField]
    private float heartbeatVolume = 0.45f;

    /// <summary>心臓の音の大きさ</summary>
    public float HeartbeatVolume => heartbeatVolume;


    [Header("【MH-5】最後の行(「あなた」と呼ぶ行)で目が合う(仮置き)")]

    [Tooltip("目が合った瞬間に、カメラがガクンと揺れる大きさ(度)。0 なら揺らさない")]
    [Min(0f)]
    [SerializeField]
    private float closeUpStareJoltAngle = 3f;

    /// <summary>目が合った瞬間にカメラが揺れる大きさ(度)</summary>
    public float CloseUpStareJoltAngle => closeUpStareJoltAngle;

    [Tooltip("大きな揺れが、おさまるまでの時間(秒)")]
    [Min(0.05f)]
    [SerializeField]
    private float closeUpStareJoltTime = 0.6f;

    /// <summary>大きな揺れがおさまるまでの時間(秒)</summary>
    public float CloseUpStareJoltTime => closeUpStareJoltTime;

    /// <summary>
    /// The tremble continues after the jolt settles and lasts until the whole scene ends. Set it to
    /// 0 to leave the camera still once the jolt is over.
    /// </summary>
    [Tooltip("揺れがおさまった後も、演出が終わるまで続く小さな震えの大きさ(度)。0 なら震えない")]
    [Min(0f)]
    [SerializeField]
    private float closeUpStareTremble = 0.25f;

    /// <summary>演出が終わるまで続く小さな震えの大きさ(度)</summary>
    public float CloseUpStareTremble => closeUpStareTremble;

    [Tooltip("目が合う瞬間に、画面を1フレームだけ暗くして、大きい「ドクン」を1回鳴らすか")]
    [SerializeField]
    private bool closeUpStareFlash = true;

    /// <summary>目が合う瞬間に、画面を1フレームだけ暗くして大きい鼓動を鳴らすか</summary>
    public bool CloseUpStareFlash => closeUpStareFlash;

    [Header("【MH-3】後回しのバッドエンド")]

    [Tooltip("エンドの会話の後に出す「BAD END」の札の秒数(クリックで飛ばせる。仮置き)")]
    [Min(1f)]
    [SerializeField]
    private float badEndCardTime = 4f;

    /// <summary>エンドの会話の後の「BAD END」の札の秒数</summary>
    public float BadEndCardTime => badEndCardTime;

    [Header("【LV-1】キャラクターが近づいてくる演出(仮置き)")]

    [Tooltip("歩いてくる時の、歩く動き(HomeLifeSetup が、戦闘の味方と同じ女性の歩く動きを入れる)")]
    [SerializeField]
    private AnimationClip walkClip;

    /// <summary>歩いてくる時の歩く動き</summary>
    public AnimationClip WalkClip => walkClip;

    /// <summary>
    /// The fallback speed applies only when the clip carries no speed of its own. Using the clip's
    /// speed keeps the feet from sliding.
    /// </summary>
    [Tooltip("歩く動きに、歩く速さが入っていない時の速さ(m/秒)。ふつうは動きの速さを使う(足がすべらないように)")]
    [Min(0.2f)]
    [SerializeField]
    private float walkFallbackSpeed = 1.1f;

    /// <summary>歩く動きに歩く速さが入っていない時の速さ(m/秒)</summary>
    public float WalkFallbackSpeed => walkFallbackSpeed;

    /// <summary>
    /// At 0.45 m before the stop point, the walk blends into the standing pose and the body turns
    /// toward the camera. A smaller value makes the turn happen later and more abruptly.
    /// </summary>
    [Tooltip("止まる場所の手前のこの距離(m)から、歩く動きを立ち姿へ切りかえ、体をカメラへ向け直す")]
    [Min(0.05f)]
    [SerializeField]
    private float walkStopBlend = 0.45f;

    /// <summary>止まる場所の手前で立ち姿へ切りかえ、体をカメラへ向け直す距離(m)</summary>
    public float WalkStopBlend => walkStopBlend;

    /// <summary>
    /// The memory lives only for the running game. With 2, the last two characters who appeared are
    /// skipped for the next approach, and 0 remembers no one.
    /// </summary>
    [Tooltip("同じ子が、近づく演出に続けて出ないよう、最近出た子を何人ぶん覚えるか(ゲームを閉じたら忘れる)")]
    [Min(0)]
    [SerializeField]
    private int liveRecentMemory = 2;

    /// <summary>最近出た子を何人ぶん覚えるか</summary>
    public int LiveRecentMemory => liveRecentMemory;

    /// <summary>
    /// WarmCloseUp rebuilds a default style if the serialized reference is null and stores it back.
    /// Later calls then return that same instance.
    /// </summary>
    [Tooltip("明るい場面の、やさしいアップの見せ方(お出迎え・久しぶり・行かないで などが元にする)")]
    [SerializeField]
    private HomeLiveStyle warmCloseUp = new HomeLiveStyle();

    /// <summary>明るい場面の近づく演出の見せ方</summary>
    public HomeLiveStyle WarmCloseUp => warmCloseUp ?? (warmCloseUp = new HomeLiveStyle());

    [Header("【LV-2】お出迎え(仮置き)")]

    [Tooltip("この段階より上の子だけ、お出迎えに来る(ユーザーの決定:信頼)")]
    [SerializeField]
    private AffectionStage greetingStage = AffectionStage.Trust;

    /// <summary>お出迎えに来る子の最低の段階</summary>
    public AffectionStage GreetingStage => greetingStage;

    /// <summary>
    /// The greeting delay also caps PromiseResultDelay at half its value. Shortening this therefore
    /// shortens the promise result delay too.
    /// </summary>
    [Tooltip("ハブが落ち着いてから(帰還後の会話などが済んでから)、お出迎えが始まるまでの秒数。ハブが出てくる動きと重ならないように")]
    [Min(0f)]
    [SerializeField]
    private float greetingDelay = 2f;

    /// <summary>ハブが落ち着いてから、お出迎えが始まるまでの秒数</summary>
    public float GreetingDelay => greetingDelay;

    [Tooltip("お出迎えに来る確率:信頼")]
    [Range(0f, 1f)]
    [SerializeField]
    private float greetingChanceTrust = 0.3f;

    [Tooltip("お出迎えに来る確率:親しみ")]
    [Range(0f, 1f)]
    [SerializeField]
    private float greetingChanceClose = 0.5f;

    /// <summary>
    /// GetGreetingChance feeds these three values through PickByStage. With greetingStage at Trust,
    /// a Close character gets 0.5 and a Bond character gets 0.7. Raising greetingStage to Close
    /// makes a Trust character get 0.
    /// </summary>
    [Tooltip("お出迎えに来る確率:絆")]
    [Range(0f, 1f)]
    [SerializeField]
    private float greetingChanceBond = 0.7f;

    /// <summary>段階ごとのお出迎えの確率(条件を外れていれば 0)</summary>
    public float GetGreetingChance(AffectionStage stage) => PickByStage(
        stage, greetingStage, greetingChanceTrust, greetingChanceClose, greetingChanceBond);

    [Header("【LV-3】放置への反応(仮置き)")]

    [Tooltip("ハブで何も触らないで、この秒数たつと、立っている子がこちらに気づく(頭の上のひとこと)")]
    [Min(5f)]
    [SerializeField]
    private float idleNoticeSeconds = 90f;

    /// <summary>何も触らない時に気づくまでの秒数</summary>
    public float IdleNoticeSeconds => idleNoticeSeconds;

    /// <summary>
    /// IdleKnockSeconds never returns less than the notice time. With notice 90 and knock 60, the
    /// knock reads as 90, so it cannot come before the notice.
    /// </summary>
    [Tooltip("この秒数たつと、子が画面の前に来て、ガラスをたたく")]
    [Min(5f)]
    [SerializeField]
    private float idleKnockSeconds = 150f;

    /// <summary>何も触らない時にガラスをたたくまでの秒数</summary>
    public float IdleKnockSeconds => Mathf.Max(idleNoticeSeconds, idleKnockSeconds);

    /// <summary>
    /// IdleSleepSeconds is clamped against the already clamped knock time. With notice 90, knock 60
    /// and sleep 50, the knock and sleep both read as 90, keeping notice ≤ knock ≤ sleep.
    /// </summary>
    [Tooltip("この秒数たつと、子が操作卓にもたれて寝てしまう")]
    [Min(5f)]
    [SerializeField]
    private float idleSleepSeconds = 240f;

    /// <summary>何も触らない時に寝てしまうまでの秒数</summary>
    public float IdleSleepSeconds => Mathf.Max(IdleKnockSeconds, idleSleepSeconds);

    [Tooltip("寝ている間、寝言の吹き出しを出す間隔(秒)")]
    [Min(5f)]
    [SerializeField]
    private float idleSnoreInterval = 30f;

    /// <summary>寝言の吹き出しを出す間隔(秒)</summary>
    public float IdleSnoreInterval => idleSnoreInterval;

    [Tooltip("寝ている間、部屋を暗くする濃さ(0 で暗くしない)")]
    [Range(0f, 1f)]
    [SerializeField]
    private float idleSleepDim = 0.3f;

    /// <summary>寝ている間の暗くする濃さ(0 で暗くしない)</summary>
    public float IdleSleepDim => idleSleepDim;

    /// <summary>
    /// KnockCloseUp falls back to the factory knock style when the serialized value is null, just
    /// as WarmCloseUp does.
    /// </summary>
    [Tooltip("ガラスをたたく時の見せ方")]
    [SerializeField]
    private HomeLiveStyle knockCloseUp = HomeLiveStyle.CreateKnock();

    /// <summary>ガラスをたたく時の近づく演出の見せ方</summary>
    public HomeLiveStyle KnockCloseUp => knockCloseUp ?? (knockCloseUp = HomeLiveStyle.CreateKnock());

    [Header("【LV-4】ためらうメッセージ(仮置き)")]

    [Tooltip("この段階より上の子だけ、メッセージを送ってくる(ユーザーの決定:信頼)")]
    [SerializeField]
    private AffectionStage messageStage = AffectionStage.Trust;

    /// <summary>メッセージを送ってくる子の最低の段階</summary>
    public AffectionStage MessageStage => messageStage;

    /// <summary>
    /// The 6-second delay is longer than the 2-second greeting delay, so the greeting roll is
    /// settled before a message can arrive.
    /// </summary>
    [Tooltip("レイドから戻ってハブが落ち着いてから、メッセージが届くまでの秒数(お出迎えが先に決まるように、お出迎えの待ちより長く)")]
    [Min(0f)]
    [SerializeField]
    private float messageDelay = 6f;

    /// <summary>メッセージが届くまでの秒数</summary>
    public float MessageDelay => messageDelay;

    [Tooltip("メッセージが届く確率:信頼")]
    [Range(0f, 1f)]
    [SerializeField]
    private float messageChanceTrust = 0.25f;

    [Tooltip("メッセージが届く確率:親しみ")]
    [Range(0f, 1f)]
    [SerializeField]
    private float messageChanceClose = 0.35f;

    /// <summary>
    /// GetMessageChance uses the same PickByStage rule. With messageStage at Trust, the default
    /// chances come out as 0.25, 0.35 and 0.45 for Trust, Close and Bond, and 0 below Trust.
    /// </summary>
    [Tooltip("メッセージが届く確率:絆")]
    [Range(0f, 1f)]
    [SerializeField]
    private float messageChanceBond = 0.45f;

    /// <summary>段階ごとのメッセージの確率(条件を外れていれば 0)</summary>
    public float GetMessageChance(AffectionStage stage) => PickByStage(
        stage, messageStage, messageChanceTrust, messageChanceClose, messageChanceBond);

    [Tooltip("メッセージの文字を打つ速さ(1秒の文字数)")]
    [Min(1f)]
    [SerializeField]
    private float messageTypeSpeed = 12f;

    /// <summary>文字を打つ速さ(文字/秒)</summary>
    public float MessageTypeSpeed => messageTypeSpeed;

    /// <summary>
    /// Deleting at 22 characters per second is faster than typing at 12. A 12-character line takes
    /// 1 second to type and about 0.55 seconds to erase.
    /// </summary>
    [Tooltip("打った文字を消す速さ(1秒の文字数)。ためらって消す時は、打つより速い")]
    [Min(1f)]
    [SerializeField]
    private float messageDeleteSpeed = 22f;

    /// <summary>消す時の速さ(文字/秒)</summary>
    public float MessageDeleteSpeed => messageDeleteSpeed;

    [Tooltip("{間} の印で、手を止める秒数")]
    [Min(0f)]
    [SerializeField]
    private float messagePause = 1.1f;

    /// <summary>{間} の印で手を止める秒数</summary>
    public float MessagePause => messagePause;

    [Tooltip("1つの吹き出しを送ってから、次を打ち始めるまでの秒数(「入力中…」が出る)")]
    [Min(0f)]
    [SerializeField]
    private float messageLineGap = 1.2f;

    /// <summary>メッセージの1行ごとの間(秒)</summary>
    public float MessageLineGap => messageLineGap;

    [Header("【LV-5】時刻への反応(仮置き)")]

    [Tooltip("この段階より上の子だけ、時刻や久しぶりに反応する(ユーザーの決定:信頼)")]
    [SerializeField]
    private AffectionStage timeStage = AffectionStage.Trust;

    /// <summary>時刻に反応する子の最低の段階</summary>
    public AffectionStage TimeStage => timeStage;

    /// <summary>
    /// This delay counts from the first time the hub settles after launch, not from each later
    /// visit.
    /// </summary>
    [Tooltip("起動して最初にハブが落ち着いてから、ひとことまでの秒数")]
    [Min(0f)]
    [SerializeField]
    private float timeEventDelay = 3f;

    /// <summary>時刻のひとことまでの秒数</summary>
    public float TimeEventDelay => timeEventDelay;

    /// <summary>
    /// The start hour has no initializer, so it defaults to 0. With end hour 5, the window covers
    /// 0:00 up to but not including 5:00 on the computer clock.
    /// </summary>
    [Tooltip("深夜とみなす時間の始まり(パソコンの時計の時。0 = 午前0時)")]
    [Range(0, 23)]
    [SerializeField]
    private int lateNightStartHour;

    /// <summary>深夜とみなす時間の始まり(時)</summary>
    public int LateNightStartHour => lateNightStartHour;

    [Tooltip("深夜とみなす時間の終わり(この時の前まで。5 = 午前5時まで)")]
    [Range(0, 23)]
    [SerializeField]
    private int lateNightEndHour = 5;

    /// <summary>深夜とみなす時間の終わり(時)</summary>
    public int LateNightEndHour => lateNightEndHour;

    [Tooltip("前に遊んでから、この日数あいたら「久しぶり」(立っている子の吹き出し)")]
    [Min(1f)]
    [SerializeField]
    private float absenceDays = 3f;

    /// <summary>「久しぶり」の吹き出しを出す日数</summary>
    public float AbsenceDays => absenceDays;

    /// <summary>
    /// AbsenceCloseUpDays never returns less than AbsenceDays. With absence 3 and close-up 2, both
    /// read as 3, so the close-up reunion never needs fewer days than the plain greeting.
    /// </summary>
    [Tooltip("この日数あいて、いちばん好感度の高い子が「親しみ」以上なら、カメラの前まで来て再会の言葉を言う")]
    [Min(1f)]
    [SerializeField]
    private float absenceCloseUpDays = 7f;

    /// <summary>カメラの前に来る「久しぶり」の日数</summary>
    public float AbsenceCloseUpDays => Mathf.Max(absenceDays, absenceCloseUpDays);

    [Tooltip("この段階より上の子だけ、久しぶりの時にカメラの前まで来る(ユーザーの決定:親しみ)")]
    [SerializeField]
    private AffectionStage absenceCloseUpStage = AffectionStage.Close;

    /// <summary>カメラの前に来る「久しぶり」の子の最低の段階</summary>
    public AffectionStage AbsenceCloseUpStage => absenceCloseUpStage;

    /// <summary>
    /// PlayMilestoneHours replaces a null array with an empty one. Otherwise it returns the stored
    /// array itself, with its order as entered in the inspector.
    /// </summary>
    [Tooltip("遊んだ時間の節目(時間)。初めて越えた時に、ひとこと")]
    [SerializeField]
    private int[] playMilestoneHours = { 10, 30, 50 };

    /// <summary>遊んだ時間の節目(時間。初めて越えた時だけ)</summary>
    public int[] PlayMilestoneHours => playMilestoneHours ?? System.Array.Empty<int>();

    [Header("【LV-5】行かないで(仮置き)")]

    [Tooltip("この段階より上の子だけ、「行かないで」と言いに来る(ユーザーの決定:親しみ)")]
    [SerializeField]
    private AffectionStage farewellStage = AffectionStage.Close;

    /// <summary>「行かないで」を言いに来る子の最低の段階</summary>
    public AffectionStage FarewellStage => farewellStage;

    /// <summary>
    /// The chance is rolled when returning from the hub to the title screen. The tooltip limits it
    /// to one showing per launch.
    /// </summary>
    [Tooltip("ホームからタイトルへ戻る時に、出る確率(1回の起動で1回まで)")]
    [Range(0f, 1f)]
    [SerializeField]
    private float farewellChance = 0.5f;

    /// <summary>タイトルへ戻る時に出る確率</summary>
    public float FarewellChance => farewellChance;

    [Tooltip("「行かないで」の見せ方")]
    [SerializeField]
    private HomeLiveStyle farewellCloseUp = HomeLiveStyle.CreateFarewell();

    /// <summary>「行かないで」の近づく演出の見せ方</summary>
    public HomeLiveStyle FarewellCloseUp => farewellCloseUp ?? (farewellCloseUp = HomeLiveStyle.CreateFarewell());

    [Header("【KY-1】交友:まだ距離がある子との出来事(仮置き)")]

    [Tooltip("交友の出来事の見せ方(暖かい色なし・カメラの少し手前で止まる)")]
    [SerializeField]
    private HomeLiveStyle friendCloseUp = HomeLiveStyle.CreateDistant();

    /// <summary>交友の出来事の近づく演出の見せ方</summary>
    public HomeLiveStyle FriendCloseUp => friendCloseUp ?? (friendCloseUp = HomeLiveStyle.CreateDistant());

    /// <summary>
    /// This starts with the same pink as requestColor but is stored separately, so editing one
    /// color does not change the other.
    /// </summary>
    [Tooltip("返事で好感度が上がった時の ♥ の色")]
    [SerializeField]
    private Color friendHeartUpColor = new Color(1f, 0.48f, 0.7f, 1f);

    /// <summary>返事で好感度が上がった時の ♥ の色</summary>
    public Color FriendHeartUpColor => friendHeartUpColor;

    [Tooltip("返事で好感度が下がった時の ♥ の色(冷たい灰色。沈むように消える)")]
    [SerializeField]
    private Color friendHeartDownColor = new Color(0.55f, 0.62f, 0.75f, 1f);

    /// <summary>返事で好感度が下がった時の ♥ の色</summary>
    public Color FriendHeartDownColor => friendHeartDownColor;

    [Tooltip("♥ が出てから消えるまでの秒数")]
    [Min(0.3f)]
    [SerializeField]
    private float friendHeartTime = 1.8f;

    /// <summary>♥ が消えるまでの秒数</summary>
    public float FriendHeartTime => friendHeartTime;

    /// <summary>
    /// The heart's travel is given in points for a 2133×1200 reference screen. The heart rises by
    /// this amount on a gain and sinks by it on a loss.
    /// </summary>
    [Tooltip("♥ が浮かぶ(下がった時は沈む)幅(画面の点。基準の画面 2133×1200 で)")]
    [Min(0f)]
    [SerializeField]
    private float friendHeartMove = 70f;

    /// <summary>♥ が動く幅(画面の点)</summary>
    public float FriendHeartMove => friendHeartMove;

    [Header("【KY-2】交友の出し方と約束(仮置き)")]

    [Tooltip("ハブに着いて落ち着いてから、交友の出来事を出すか決めるまでの秒数(お出迎えの待ちの後に足す。メッセージより先に決まる)")]
    [Min(0f)]
    [SerializeField]
    private float friendDelay = 3f;

    /// <summary>ハブに着いてから、交友の出来事を出すか決めるまでの追加の秒数</summary>
    public float FriendDelay => friendDelay;

    /// <summary>
    /// The Normal chance applies whenever at least one Normal character exists. The Trust chance is
    /// used only when no Normal character is present.
    /// </summary>
    [Tooltip("ハブの訪問ごとに、「普通」の子がいれば、交友の出来事が起きる確率(1回のレイドの間に1回まで)")]
    [Range(0f, 1f)]
    [SerializeField]
    private float friendChanceNormal = 0.35f;

    /// <summary>ハブの訪問ごとに、「普通」の子がいて、交友の出来事が起きる確率</summary>
    public float FriendChanceNormal => friendChanceNormal;

    [Tooltip("「普通」の子がいなくて「信頼」の子だけの時の確率")]
    [Range(0f, 1f)]
    [SerializeField]
    private float friendChanceTrust = 0.2f;

    /// <summary>「普通」の子がいなくて「信頼」の子だけの時の確率</summary>
    public float FriendChanceTrust => friendChanceTrust;

    [Tooltip("約束を守った(次のレイドで、その子を1回でも配置した)時に上がる好感度")]
    [Min(0)]
    [SerializeField]
    private int promiseKeptAffection = 4;

    /// <summary>約束を守った時に上がる好感度</summary>
    public int PromiseKeptAffection => promiseKeptAffection;

    /// <summary>
    /// The loss is a positive amount to subtract. Per the tooltip, friendship events alone never
    /// push affection below the Normal stage.
    /// </summary>
    [Tooltip("約束を破った時に下がる好感度(交友だけでは「普通」より下がらない)")]
    [Min(0)]
    [SerializeField]
    private int promiseBrokenLoss = 4;

    /// <summary>約束を破った時に下がる好感度(交友だけでは「普通」より下がらない)</summary>
    public int PromiseBrokenLoss => promiseBrokenLoss;

    /// <summary>
    /// PromiseResultDelay returns the smaller of this value and half the greeting delay. Defaults
    /// give min(1, 1) = 1, and a greeting delay of 1 would cut it to 0.5, so promise results always
    /// come before greetings.
    /// </summary>
    [Tooltip("レイドの後のハブで、約束の結果を見せるまでの秒数(お出迎えより先に来るよう、お出迎えの待ちより短く)")]
    [Min(0f)]
    [SerializeField]
    private float promiseResultDelay = 1f;

    /// <summary>レイドの後のハブで、約束の結果を見せるまでの秒数</summary>
    public float PromiseResultDelay => Mathf.Min(promiseResultDelay, greetingDelay * 0.5f);

    [Header("【KY-3・KY-4】交友の出来事の選ばれやすさ(仮置き)")]

    [Tooltip("その子に出せる交友の出来事が何種類かある時の、話題の好み当て(fw)の選ばれやすさ(重み。0 で出さない)")]
    [Min(0f)]
    [SerializeField]
    private float friendWeightTopic = 1f;

    /// <summary>話題の好み当ての選ばれやすさ(重み)</summary>
    public float FriendWeightTopic => friendWeightTopic;

    [Tooltip("小さな頼みごと(ft)の選ばれやすさ")]
    [Min(0f)]
    [SerializeField]
    private float friendWeightFavor = 1f;

    /// <summary>小さな頼みごとの選ばれやすさ(重み)</summary>
    public float FriendWeightFavor => friendWeightFavor;

    [Tooltip("約束の頼み(fy)の選ばれやすさ(約束が無い時だけ出る)")]
    [Min(0f)]
    [SerializeField]
    private float friendWeightPromise = 0.7f;

    /// <summary>約束の頼みの選ばれやすさ(重み)</summary>
    public float FriendWeightPromise => friendWeightPromise;

    [Header("【KY-5】距離の見た目(好感度は動かない・仮置き)")]

    [Tooltip("ハブでマウスを乗せた・クリックした「普通」の子が、こちらを見ていてくれる秒数(過ぎると目をそらす。「信頼」以上はずっと見る)")]
    [Min(0f)]
    [SerializeField]
    private float gazeNormalSeconds = 1f;

    [Tooltip("「不信」の子が、ちらっとこちらを見る秒数(過ぎると目をそらして、体も少しそむける)")]
    [Min(0f)]
    [SerializeField]
    private float gazeDistrustSeconds = 0.35f;

    [Tooltip("「不信」の子が、目をそらした時に体をそむける角度(度)")]
    [Range(0f, 60f)]
    [SerializeField]
    private float distrustTurnAngle = 20f;

    [Tooltip("体をそむける・戻すのにかける秒数")]
    [Min(0.05f)]
    [SerializeField]
    private float distrustTurnTime = 0.6f;

    [Tooltip("交友の演出で、「不信」の子が止まる、カメラからの距離(m)。「普通」の子は Friend Close Up の Distance")]
    [Min(0.4f)]
    [SerializeField]
    private float friendDistanceDistrust = 3f;

    [Tooltip("「信頼」の子が止まる距離(m)")]
    [Min(0.4f)]
    [SerializeField]
    private float friendDistanceTrust = 1.8f;

    [Tooltip("「親しみ」以上の子が止まる距離(m。親しい子の近づく演出と同じくらい)")]
    [Min(0.4f)]
    [SerializeField]
    private float friendDistanceClose = 1.35f;

    /// <summary>段階ごとに、こちらを見ていてくれる秒数(「信頼」以上はずっと見るので -1)</summary>
    public float GetGazeSeconds(AffectionStage stage)
    {
        // Distrust is checked first so it gets its own short glance time.
        if (stage == AffectionStage.Distrust)
        {
            return gazeDistrustSeconds;
        }
        // Every stage other than Distrust and Normal returns -1, which the summary treats as "keep
        // looking".
        if (stage != AffectionStage.Normal)
        {
            return -1f;
        }
        return gazeNormalSeconds;
    }

    /// <summary>「不信」の子が、目をそらした時に体をそむける角度(度)</summary>
    public float DistrustTurnAngle => distrustTurnAngle;

    /// <summary>体をそむける・戻すのにかける秒数</summary>
    public float DistrustTurnTime => distrustTurnTime;

    /// <summary>交友の演出で、段階ごとに子が止まる距離(m)</summary>
    public float GetFriendDistance(AffectionStage stage)
    {
        // Normal reads its distance from FriendCloseUp, so it follows that style and recreates it
        // if null. The default branch serves Close, Bond and any other unlisted stage.
        switch (stage)
        {
            case AffectionStage.Distrust:
                return friendDistanceDistrust;
            case AffectionStage.Normal:
                return FriendCloseUp.distance;
            case AffectionStage.Trust:
                return friendDistanceTrust;
            default:
                return friendDistanceClose;
        }
    }

    /// <summary>後回しのバッドエンドの種類を返す</summary>
    public StoryEnding GetNeglectEnding(string unitId) => StoryEnding.Abduction;

    [Header("【KY-6】仲直り(仮置き)")]

    [Tooltip("ハブの顔ぶれを決めるたびに、「不信」の子が1人で立つ確率(仲直りの台本 fn がある子・待ちの間でない子だけ)")]
    [Range(0f, 1f)]
    [SerializeField]
    private float reconcileChance = 0.3f;

    /// <summary>
    /// The value replaces the character's affection rather than adding to it. The Range allows
    /// anything from -100 to 100.
    /// </summary>
    [Tooltip("仲直りの返事が当たった時に、好感度をここまで戻す(「普通」の中。-29 より上)")]
    [Range(-100, 100)]
    [SerializeField]
    private int reconcileAffection = -25;

    /// <summary>
    /// After a failed reconcile answer, that character skips this many raids, with the default
    /// being 3. A value of 0 lets the attempt return on the very next line-up.
    /// </summary>
    [Tooltip("仲直りの返事を外した後、その子の仲直りが出ないレイドの回数")]
    [Min(0)]
    [SerializeField]
    private int reconcileCooldownRaids = 3;

    /// <summary>ハブの顔ぶれを決めるたびに、「不信」の子が1人で立つ確率</summary>
    public float ReconcileChance => reconcileChance;

    /// <summary>仲直りの返事が当たった時に、好感度をここまで戻す</summary>
    public int ReconcileAffection => reconcileAffection;

    /// <summary>仲直りの返事を外した後、その子の仲直りが出ないレイドの回数</summary>
    public int ReconcileCooldownRaids => reconcileCooldownRaids;

    /// <summary>
    /// データの版
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private int dataVersion;

    /// <summary>データの版</summary>
    public int DataVersion => dataVersion;

    /// <summary>
    /// Holds the asset after the first successful load so later calls skip Resources.Load.
    /// </summary>
    private static HomeLifeData cached;

    /// <summary>
    /// データを返す(無ければ null。初回にだけ Resources から読む)
    /// </summary>
    public static HomeLifeData Get()
    {
        // Unity's == null is also true for a destroyed object. If the asset is missing,
        // Resources.Load returns null, cached stays null, and every later call tries the load
        // again.
        if (cached == null)
        {
            // These two marks bracket the load so its cost can be told apart from other loading
            // steps.
            LoadTimer.Mark("ふれあいの設定(HomeLifeData)を読む前");
            cached = Resources.Load<HomeLifeData>(ResourceName);
            LoadTimer.Mark("ふれあいの設定(HomeLifeData)を読み終えた");
        }
        return cached;
    }

    /// <summary>
    /// 段階に合う確率を返します(最低の段階か「信頼」に届かない時は 0)
    /// </summary>
    private static float PickByStage(AffectionStage stage, AffectionStage minimum, float trust, float close, float bond)
    {
        // A stage fails here if it is below either the configured minimum or Trust. Lowering a
        // minimum below Trust therefore still gives 0 to Distrust and Normal.
        if (stage < minimum || stage < AffectionStage.Trust)
        {
            return 0f;
        }
        // Bond is tested before Close so that the highest matching tier wins. A Bond character
        // takes the bond value even though it also satisfies the Close test.
        if (stage >= AffectionStage.Bond)
        {
            return bond;
        }
        // With trust 0.3, close 0.5 and bond 0.7, a Trust character falls through both tests here
        // and receives 0.3.
        if (stage >= AffectionStage.Close)
        {
            return close;
        }
        return trust;
    }
}
