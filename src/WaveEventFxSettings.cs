/*
 * One settings asset holds the banner look for each wave event as a WaveEventFxStyle. It also
 * holds the tuning values for banners, the screen edge, the boss camera glide and letterbox, the
 * breach ground strip and smoke, the breach camera glide, and the bounty hit flash and pointer.
 * Its only behaviour is Get, which maps a WaveEventFxKind to a style, plus the read-only
 * properties that expose each field. Defaults live in field initializers, so they apply to new
 * assets, while values saved in an existing asset replace them.
 */
using UnityEngine;

/// <summary>
/// 帯の見た目を種類ごとに持つアセット。
/// 種類ごとの帯の見た目と、ボス戦・ラインの突破・賞金首の演出の値をまとめて持つ。
/// </summary>
[CreateAssetMenu(fileName = "WaveEventFx", menuName = "Defense/Wave Event Fx Settings")]
public class WaveEventFxSettings : ScriptableObject
{
    /// <summary>
    /// This only decides whether the blizzard banner uses the shared bannerSlowScale. It has no
    /// slow value of its own.
    /// </summary>
    [Tooltip("【IS-3】吹雪の帯では、スロー(Banner Slow Scale)をかけるか。吹雪は戦いの流れを止めるほどの出来事ではないので、初期値はかけない")]
    [SerializeField] private bool blizzardBannerSlow = false;

    [Header("【BR-2】ラインの地面の帯・割れる演出")]
    [Tooltip("地面の帯のマテリアル(シェーダー TowerGirls/DefenseLineStrip)。空なら帯を出さない")]
    [SerializeField] private Material lineStripMaterial;

    [Tooltip("突破した時にコアから出す煙のマテリアル(Particles/Unlit の半透明)。空なら煙を出さない")]
    [SerializeField] private Material breachSmokeMaterial;

    [Header("種類ごとの見た目")]
    [SerializeField] private WaveEventFxStyle retreatBattle = WaveEventFxStyle.Create(
        "fx.retreat.title", "fx.retreat.sub", "EXFIL", new Color(1f, 0.22f, 0.18f, 1f),
        edgeAlpha: 0.45f, edgePulsePerSecond: 1.2f, shakeStrength: 0.25f,
        playSound: true, sound: SoundId.RetreatSiren, shakeSeconds: 0.5f,
        bannerSeconds: 2f).WithBgm(1.12f, 1.3f);

    /// <summary>
    /// The sub text is empty here, as it also is for blizzard and reinforcement.
    /// </summary>
    [SerializeField] private WaveEventFxStyle boss = WaveEventFxStyle.Create(
        "fx.boss.title", "", "WARNING", new Color(0.95f, 0.15f, 0.2f, 1f),
        edgeAlpha: 0.4f, edgePulsePerSecond: 0.6f, shakeStrength: 0.45f, playSound: false,
        sound: SoundId.BossAppear, shakeSeconds: 0.5f, bannerSeconds: 2f)
        .WithBgm(1.08f, 1.25f);

    /// <summary>
    /// This style uses the same sound id as boss, horde, blizzard and reinforcement. Of these five,
    /// only bounty and horde have playSound set to true.
    /// </summary>
    [SerializeField] private WaveEventFxStyle bounty = WaveEventFxStyle.Create(
        "fx.bounty.title", "fx.bounty.sub", "TARGET", new Color(1f, 0.72f, 0.15f, 1f),
        edgeAlpha: 0.25f, edgePulsePerSecond: 0.8f, shakeStrength: 0.15f, playSound: true,
        sound: SoundId.BossAppear, shakeSeconds: 0.5f, bannerSeconds: 2f);

    /// <summary>
    /// Here the camera shakes for 2.5 s, compared with 0.4 to 0.6 s for the other
    /// warning styles.
    /// </summary>
    [SerializeField] private WaveEventFxStyle horde = WaveEventFxStyle.Create(
        "fx.horde.title", "fx.horde.sub", "ALERT", new Color(1f, 0.5f, 0.1f, 1f),
        edgeAlpha: 0.3f, edgePulsePerSecond: 0.5f, shakeStrength: 0.3f, playSound: true,
        sound: SoundId.BossAppear, shakeSeconds: 2.5f, bannerSeconds: 2f)
        .WithBgm(1.04f, 1.15f);

    /// <summary>
    /// bannerSeconds 3 is the longest banner time in this asset. The other warning styles use 2,
    /// and the two result banners use 1.2.
    /// </summary>
    [SerializeField] private WaveEventFxStyle blizzard = WaveEventFxStyle.Create(
        "fx.blizzard.title", "", "WHITEOUT", new Color(0.72f, 0.9f, 1f, 1f),
        edgeAlpha: 0.22f, edgePulsePerSecond: 0.3f, shakeStrength: 0.1f, playSound: false,
        sound: SoundId.BossAppear, shakeSeconds: 0.4f, bannerSeconds: 3f);

    /// <summary>
    /// Edge alpha and edge pulse are both 0, the same as in the cleared and defeated styles.
    /// </summary>
    [SerializeField] private WaveEventFxStyle reinforcement = WaveEventFxStyle.Create(
        "fx.reinforcement.title", "", "REINFORCEMENTS", new Color(1f, 0.42f, 0.32f, 1f),
        edgeAlpha: 0f, edgePulsePerSecond: 0f, shakeStrength: 0.15f, playSound: false,
        sound: SoundId.BossAppear, shakeSeconds: 0.4f, bannerSeconds: 2f);

    /// <summary>
    /// This style shares the strongest shake, 0.45, with boss, and has the highest edgeAlpha here,
    /// 0.5.
    /// </summary>
    [SerializeField] private WaveEventFxStyle lineBreached = WaveEventFxStyle.Create(
        "fx.breach.title", "fx.breach.sub", "LINE BREACHED", new Color(1f, 0.2f, 0.16f, 1f),
        edgeAlpha: 0.5f, edgePulsePerSecond: 1f, shakeStrength: 0.45f, playSound: false,
        sound: SoundId.LineBreached, shakeSeconds: 0.6f, bannerSeconds: 2f);

    [Header("【BR-1】ラインの突破")]
    [Tooltip("突破された時に、画面の縁を赤く脈打たせる時間(実際の時間で秒)。脈打つ速さは Line Breached の Edge Pulse Per Second")]
    [SerializeField, Min(0f)] private float breachEdgeSeconds = 3f;

    [Tooltip("突破の帯で、スロー(Banner Slow Scale)をかける時間(実際の時間で秒)。帯が出ている間ずっとではなく、出た直後だけにする。0 でスローにしない")]
    [SerializeField, Min(0f)] private float breachSlowSeconds = 1f;

    [Tooltip("帯の幅(m)")]
    [SerializeField, Min(0.05f)] private float lineStripWidth = 1.5f;

    [Tooltip("帯を、基地の足元の地面からどれだけ浮かせるか(m)。地面とちらつかないように少しだけ")]
    [SerializeField, Min(0f)] private float lineStripLift = 0.06f;

    [Tooltip("両はしの基地から、さらに外へ帯をのばす長さ(m)")]
    [SerializeField, Min(0f)] private float lineStripOverhang = 6f;

    [Tooltip("突破した時に現れる帯の色(透明度も使う)。【LB-1】ふだんは帯を出さない")]
    [SerializeField] private Color lineStripBreachColor = new Color(1f, 0.16f, 0.12f, 1f);

    [Tooltip("突破した時に、帯が赤くなってちらつく時間(実際の時間で秒)")]
    [SerializeField, Min(0f)] private float lineStripFlickerSeconds = 0.45f;

    [Tooltip("ちらついたあと、帯が割れて消えきるまでの時間(実際の時間で秒)")]
    [SerializeField, Min(0.05f)] private float lineStripBreakSeconds = 1.3f;

    [Tooltip("突破した時、カメラをそのラインに寄せる時間(実際の時間で秒)。0 で寄せない")]
    [SerializeField, Min(0f)] private float breachGlideSeconds = 1.2f;

    [Tooltip("突破したラインに寄せる時の、カメラからラインの真ん中までの距離(m)")]
    [SerializeField, Min(1f)] private float breachGlideDistance = 30f;

    [Tooltip("占領されたコアから、赤い煙を出し続ける時間(秒)")]
    [SerializeField, Min(0f)] private float breachSmokeSeconds = 4f;

    [Tooltip("煙の色(出た時 → 消える時)")]
    [SerializeField] private Gradient breachSmokeColor = MakeSmokeGradient();

    [Header("共通")]
    [Tooltip("警告の帯の高さ(ゲーム画面 2133×1200 での大きさ)")]
    [SerializeField, Min(60f)] private float bannerHeight = 190f;

    [Tooltip("警告の帯の上下を流れる飾り文字の速さ(1秒に動く量)")]
    [SerializeField, Min(0f)] private float tickerSpeed = 160f;

    [Tooltip("帯が開く・閉じる時間(秒)")]
    [SerializeField, Min(0.05f)] private float bannerOpenSeconds = 0.25f;

    [Tooltip("帯が出た瞬間に、画面全体を一瞬その色で光らせる濃さ(0 で光らせない)")]
    [SerializeField, Range(0f, 1f)] private float flashAlpha = 0.25f;

    [Tooltip("画面の縁の色が、付く・消える時の時間(秒)")]
    [SerializeField, Min(0.05f)] private float edgeFadeSeconds = 0.6f;

    [Tooltip("脈打つ時に、縁の濃さがどこまで下がるか(1 = 下がらない、0 = 消えるまで下がる)")]
    [SerializeField, Range(0f, 1f)] private float edgePulseFloor = 0.55f;

    [Tooltip("【EB-1】警告の帯が出ている間の、ゲームの速さ(1 = スローにしない、0.4 = 4割の速さ)。仮置き")]
    [SerializeField, Range(0.05f, 1f)] private float bannerSlowScale = 0.4f;

    [Header("【EV-2】ボス戦")]
    [Tooltip("ボスが出た時、カメラをボスに寄せて追う時間(秒)。上下の黒い帯もこの間だけ出す。0 で寄せない")]
    [SerializeField, Min(0f)] private float bossGlideSeconds = 2f;

    [Tooltip("ボスに寄せる時の、カメラからボスまでの距離(m)")]
    [SerializeField, Min(1f)] private float bossGlideDistance = 18f;

    [Tooltip("上下の黒い帯の太さ(ゲーム画面 2133×1200 での大きさ)。0 で出さない")]
    [SerializeField, Min(0f)] private float letterboxHeight = 120f;

    [Tooltip("上下の黒い帯が出てくる・引っこむ時間(秒)")]
    [SerializeField, Min(0.05f)] private float letterboxSlideSeconds = 0.35f;

    [Tooltip("ボスを倒した時のスローの速さ(1 = ふつう、0.3 = 3割の速さ)")]
    [SerializeField, Range(0.05f, 1f)] private float bossDefeatSlowScale = 0.3f;

    [Tooltip("ボスを倒した時のスローの時間(実際の時間で秒)。0 でスローにしない")]
    [SerializeField, Min(0f)] private float bossDefeatSlowSeconds = 1f;

    [Tooltip("ボスを倒した時のカメラの揺れの強さ(m)。0 で揺らさない")]
    [SerializeField, Min(0f)] private float bossDefeatShakeStrength = 0.35f;

    [Tooltip("ボスを倒した時のカメラの揺れの時間(秒)")]
    [SerializeField, Min(0f)] private float bossDefeatShakeSeconds = 0.6f;

    [Header("【EV-4】大群接近・賞金首")]
    [Tooltip("大群のウェーブをクリアした時の帯(画面の縁の値は使わない)。音はウェーブクリアの SE が鳴るので出さない")]
    [SerializeField] private WaveEventFxStyle hordeCleared = WaveEventFxStyle.Create(
        "fx.horde.cleared.title", "fx.horde.cleared.sub", "CLEAR", new Color(0.35f, 0.85f, 1f, 1f),
        edgeAlpha: 0f, edgePulsePerSecond: 0f, shakeStrength: 0f, playSound: false,
        sound: SoundId.WaveClear, shakeSeconds: 0f, bannerSeconds: 1.2f);

    [Tooltip("賞金首を倒した時の帯(画面の縁の値は使わない)。音は知らせが出るので出さない")]
    [SerializeField] private WaveEventFxStyle bountyDefeated = WaveEventFxStyle.Create(
        "fx.bounty.defeated.title", "fx.bounty.defeated.sub", "TARGET DOWN",
        new Color(1f, 0.78f, 0.25f, 1f), edgeAlpha: 0f, edgePulsePerSecond: 0f,
        shakeStrength: 0.15f, playSound: false, sound: SoundId.BossDefeated,
        shakeSeconds: 0.3f, bannerSeconds: 1.2f);

    [Tooltip("賞金首にヘリを撃たれた時、画面の縁を赤く光らせる濃さ(0 で光らせない)")]
    [SerializeField, Range(0f, 1f)] private float bountyHitFlashAlpha = 0.6f;

    [Tooltip("賞金首にヘリを撃たれた時の、縁の光が消えるまでの時間(秒)")]
    [SerializeField, Min(0.05f)] private float bountyHitFlashSeconds = 0.6f;

    [Tooltip("賞金首にヘリを撃たれた時のカメラの揺れの強さ(m)。0 で揺らさない")]
    [SerializeField, Min(0f)] private float bountyHitShakeStrength = 0.3f;

    [Tooltip("賞金首にヘリを撃たれた時のカメラの揺れの時間(秒)")]
    [SerializeField, Min(0f)] private float bountyHitShakeSeconds = 0.4f;

    [Tooltip("賞金首が画面の外にいる時に、画面のふちに出す矢印を使うか")]
    [SerializeField] private bool showBountyPointer = true;

    [Tooltip("矢印を、画面のふちからどれだけ内側に出すか(左右)。ゲーム画面 2133×1200 での大きさ")]
    [SerializeField, Min(0f)] private float bountyPointerMarginX = 80f;

    [Tooltip("矢印を、画面のふちからどれだけ内側に出すか(上下)。上の帯や下のユニットの欄に重なりにくいよう、左右より広め")]
    [SerializeField, Min(0f)] private float bountyPointerMarginY = 150f;

    [Tooltip("矢印の大きさ(ゲーム画面 2133×1200 での大きさ)")]
    [SerializeField, Min(10f)] private float bountyPointerSize = 56f;

    /// <summary>
    /// The properties hand out the fields themselves with no copies. So the returned Gradient and
    /// Materials are this asset's own objects, and changes to them are seen by every reader.
    /// </summary>
    public WaveEventFxStyle HordeCleared => hordeCleared;
    public WaveEventFxStyle BountyDefeated => bountyDefeated;
    public float BountyHitFlashAlpha => bountyHitFlashAlpha;
    public float BountyHitFlashSeconds => bountyHitFlashSeconds;
    public float BountyHitShakeStrength => bountyHitShakeStrength;
    public float BountyHitShakeSeconds => bountyHitShakeSeconds;
    public bool ShowBountyPointer => showBountyPointer;
    /// <summary>
    /// A new Vector2 is built on each read from the two separate serialized margins.
    /// </summary>
    public Vector2 BountyPointerMargin => new Vector2(bountyPointerMarginX, bountyPointerMarginY);
    public float BountyPointerSize => bountyPointerSize;
    public float BossGlideSeconds => bossGlideSeconds;
    public float BossGlideDistance => bossGlideDistance;
    public float LetterboxHeight => letterboxHeight;
    public float LetterboxSlideSeconds => letterboxSlideSeconds;
    public float BossDefeatSlowScale => bossDefeatSlowScale;
    public float BossDefeatSlowSeconds => bossDefeatSlowSeconds;
    public float BossDefeatShakeStrength => bossDefeatShakeStrength;
    public float BossDefeatShakeSeconds => bossDefeatShakeSeconds;
    public float BannerHeight => bannerHeight;
    public float TickerSpeed => tickerSpeed;
    public float BannerOpenSeconds => bannerOpenSeconds;
    public float FlashAlpha => flashAlpha;
    public float EdgeFadeSeconds => edgeFadeSeconds;
    public float EdgePulseFloor => edgePulseFloor;
    public float BannerSlowScale => bannerSlowScale;
    public bool BlizzardBannerSlow => blizzardBannerSlow;
    public float BreachEdgeSeconds => breachEdgeSeconds;
    public float BreachSlowSeconds => breachSlowSeconds;
    public Material LineStripMaterial => lineStripMaterial;
    public Material BreachSmokeMaterial => breachSmokeMaterial;
    public float LineStripWidth => lineStripWidth;
    public float LineStripLift => lineStripLift;
    public float LineStripOverhang => lineStripOverhang;
    public Color LineStripBreachColor => lineStripBreachColor;
    public float LineStripFlickerSeconds => lineStripFlickerSeconds;
    public float LineStripBreakSeconds => lineStripBreakSeconds;
    public float BreachGlideSeconds => breachGlideSeconds;
    public float BreachGlideDistance => breachGlideDistance;
    public float BreachSmokeSeconds => breachSmokeSeconds;
    public Gradient BreachSmokeColor => breachSmokeColor;

    /// <summary>
    /// 煙の色の初期値。赤い火の色 → くすんだ暗い煙 → 消える。
    /// </summary>
    private static Gradient MakeSmokeGradient()
    {
        // Alpha starts at 0, rises to 0.7 at time 0.12, and is 0 again at 1. Keys are blended
        // linearly, so at 0.36 the alpha is halfway from 0.7 to 0.35, i.e. 0.525.
        var gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(1f, 0.22f, 0.15f), 0f),
                new GradientColorKey(new Color(0.55f, 0.06f, 0.05f), 0.6f),
                new GradientColorKey(new Color(0.2f, 0.05f, 0.05f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.7f, 0.12f),
                new GradientAlphaKey(0.35f, 0.6f),
                new GradientAlphaKey(0f, 1f)
            });
        return gradient;
    }

    public WaveEventFxStyle Get(WaveEventFxKind kind)
    {
        // Every kind not listed falls to default and gets the horde style. HordeCleared and
        // BountyDefeated cannot be returned here and are read through their own properties.
        switch (kind)
        {
            case WaveEventFxKind.RetreatBattle: return retreatBattle;
            case WaveEventFxKind.Boss: return boss;
            case WaveEventFxKind.Bounty: return bounty;
            case WaveEventFxKind.Blizzard: return blizzard;
            case WaveEventFxKind.Reinforcement: return reinforcement;
            case WaveEventFxKind.LineBreached: return lineBreached;
            default: return horde;
        }
    }
}
