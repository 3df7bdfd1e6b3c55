/*
 * Holds the look of the game's UI as a single ScriptableObject asset: colours, white sprites that
 * an Image tints through its colour, white icons, a TextMeshPro font and a text material. Each
 * value lives in a private serialized field, so it is edited in the Inspector, and the field
 * initialisers give the starting values when the asset is created from the Defense/UI Theme menu.
 * UI code only reads the values, through the getter-only properties further down. Nothing can
 * write to them at run time. GetLineColor is the only method with logic: it turns a line number
 * into one of the lineColors entries.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// UI の見た目をまとめたもの。配色と画像をここに集めて、ゲーム全体の UI の見た目を作る素材。
/// </summary>
[CreateAssetMenu(menuName = "Defense/UI Theme", fileName = "UiTheme")]
public class UiTheme : ScriptableObject
{
    /// <summary>
    /// Colours use Unity's 0–1 float channels. The alpha of 0.93 keeps panels slightly see-through,
    /// so the map behind them still shows faintly.
    /// </summary>
    [Header("パネル(仮置き)")]
    [Tooltip("ふつうのパネルの地の色。少し透けさせて、後ろのマップが見えるようにする")]
    [SerializeField] private Color panelColor = new Color(0.075f, 0.082f, 0.095f, 0.93f);

    /// <summary>
    /// Slightly brighter than panelColor (0.13 against 0.075 red) and a little more opaque. Rows,
    /// cards and buttons placed on a panel therefore stand out from the panel's ground.
    /// </summary>
    [Tooltip("パネルの中で一段明るくしたい所(行・カード・ボタン)の地の色")]
    [SerializeField] private Color panelLightColor = new Color(0.13f, 0.14f, 0.16f, 0.96f);

    [Tooltip("パネルの縁の光る線の色(水色)")]
    [SerializeField] private Color frameColor = new Color(0.33f, 0.6f, 0.95f, 0.9f);

    /// <summary>
    /// An alpha of 0.72 darkens whatever is behind an open window without hiding it completely.
    /// </summary>
    [Tooltip("ウィンドウを開いた時に、後ろを暗くする幕の色")]
    [SerializeField] private Color dimColor = new Color(0.010f, 0.012f, 0.016f, 0.72f);

    [Header("文字(仮置き)")]
    [SerializeField] private Color textColor = new Color(0.92f, 0.93f, 0.95f, 1f);

    [Tooltip("説明や見出しの小さい文字など、目立たせない文字の色")]
    [SerializeField] private Color subTextColor = new Color(0.56f, 0.59f, 0.64f, 1f);

    [Header("強調の色(仮置き)")]
    [Tooltip("大事な数字や、注意して見てほしい所の色(アンバー)")]
    [SerializeField] private Color accentColor = new Color(0.94f, 0.64f, 0.23f, 1f);

    [Tooltip("選んでいる物・決定ボタンの色(青)")]
    [SerializeField] private Color selectColor = new Color(0.12f, 0.42f, 0.86f, 1f);

    [Tooltip("危ない状態(占領・突破・耐久が少ない)の色")]
    [SerializeField] private Color dangerColor = new Color(0.86f, 0.20f, 0.18f, 1f);

    [Tooltip("無事な状態(耐久が多い・クリア済み)の色")]
    [SerializeField] private Color okColor = new Color(0.35f, 0.90f, 0.60f, 1f);

    [Tooltip("押せない・使えない物の色")]
    [SerializeField] private Color disabledColor = new Color(0.36f, 0.38f, 0.42f, 1f);

    /// <summary>
    /// Uses the same RGB as disabledColor (0.36, 0.38, 0.42) but with an alpha of 0.80, so ordinary
    /// edges read as quiet grey lines. The blue frameColor is kept for emphasis.
    /// </summary>
    [Header("【V-1】落ち着いた見た目の色(仮置き。参考画像に寄せた)")]
    [Tooltip("パネルのふだんの縁の細い線の色(【W-1】灰色)。青い frameColor は、選んでいる物や大事な所だけに使う")]
    [SerializeField] private Color edgeColor = new Color(0.36f, 0.38f, 0.42f, 0.80f);

    [Tooltip("決定ボタン(出撃・次へなど)の地の色。【W-1】濃い赤にして、黒い画面の中でひと目で「押す所」と分かるようにする")]
    [SerializeField] private Color primaryButtonColor = new Color(0.60f, 0.10f, 0.10f, 1f);

    /// <summary>
    /// Near-white text keeps strong contrast against the dark red of primaryButtonColor.
    /// </summary>
    [Tooltip("決定ボタンの上の文字の色(【W-1】赤い地の上なので白)")]
    [SerializeField] private Color primaryTextColor = new Color(0.97f, 0.96f, 0.96f, 1f);

    [Tooltip("画面全体の背景(パネルの後ろ)の色")]
    [SerializeField] private Color backdropColor = new Color(0.035f, 0.039f, 0.047f, 1f);

    /// <summary>
    /// The alpha of 0.035 is multiplied with the white tile sprite. This makes the grid barely
    /// visible over backdropColor.
    /// </summary>
    [Tooltip("背景の細かい格子の模様の色(ごく薄く)")]
    [SerializeField] private Color backdropPatternColor = new Color(0.60f, 0.65f, 0.72f, 0.035f);

    [Tooltip("見出しの下などの、両端が消える区切り線の色")]
    [SerializeField] private Color dividerColor = new Color(0.78f, 0.80f, 0.84f, 0.90f);

    /// <summary>
    /// Roles are split by hue: magenta for the selected or active item, amber (accentColor) for
    /// gauges and numbers, and red (dangerColor) for danger. Keep them distinct when changing any
    /// one of them.
    /// </summary>
    [Header("【G-1】計器風の見た目(射撃練習場・ゲーム画面。仮置き)")]
    [Tooltip("選んでいる物・操作中の物の色(マゼンタ)。マップの道路の黄色い線と色がかぶらないので、選んだ物がよく目立つ。計器の数字・ゲージ・飾りはアンバー(accentColor)、危険は赤(dangerColor)と、役目で色を分ける")]
    [SerializeField] private Color actionColor = new Color(1f, 0.24f, 0.55f, 1f);

    [Tooltip("計器風のパネルの地の色(黒に近い。少し透けさせて、後ろのマップが見えるようにする)")]
    [SerializeField] private Color instrumentPanelColor = new Color(0.030f, 0.032f, 0.036f, 0.82f);

    [Tooltip("計器風の、斜めのボタンの地の色(暗い灰色)")]
    [SerializeField] private Color instrumentButtonColor = new Color(0.110f, 0.115f, 0.125f, 0.95f);

    /// <summary>
    /// Order matters because GetLineColor indexes this array directly, with entry 0 being the first
    /// line. The second entry is exactly accentColor's value. The Inspector can change the length,
    /// so readers must not assume three entries.
    /// </summary>
    [Header("ラインの色(第1〜第3。マップの光る線と同じ色にする)")]
    [Tooltip("0番=第1ライン(敵に一番近い)。マップでは第1=紫・第2=橙・第3=青(HQ 側)")]
    [SerializeField] private Color[] lineColors = new Color[]
    {
        new Color(0.63f, 0.40f, 1f, 1f),     // 第1ライン(紫)
        new Color(0.94f, 0.64f, 0.23f, 1f),  // 第2ライン(橙)
        new Color(0.25f, 0.66f, 1f, 1f),     // 第3ライン(青)
    };

    /// <summary>
    /// Every sprite is drawn white, so the Image colour acts as the final tint. A sprite left
    /// unassigned in the Inspector is null, and the matching property returns null.
    /// </summary>
    [Header("枠の画像(白で作ってあるので、Image の色で塗り分ける)")]
    [Tooltip("左上と右下の角を斜めに切ったパネル(9スライス)")]
    [SerializeField] private Sprite panelSprite;

    [Tooltip("panelSprite と同じ形の、縁の線だけの画像")]
    [SerializeField] private Sprite frameSprite;

    [Tooltip("ボタンの地(左上と右下の角を小さく斜めに切った形)")]
    [SerializeField] private Sprite buttonSprite;

    [Tooltip("buttonSprite と同じ形の、縁の線だけの画像")]
    [SerializeField] private Sprite buttonFrameSprite;

    [Tooltip("耐久バーなどの棒")]
    [SerializeField] private Sprite barSprite;

    [Tooltip("左から右へ薄くなる帯(見出しの下地など)")]
    [SerializeField] private Sprite gradientSprite;

    [Tooltip("選んだ物の後ろに出す、ぼんやりした光")]
    [SerializeField] private Sprite glowSprite;

    [Tooltip("右側がとがった札(ラインの名前など)")]
    [SerializeField] private Sprite tagSprite;

    /// <summary>
    /// The fill, double-frame, corner and glow sprites share the outline of panelSprite or
    /// buttonSprite. They are meant to be stacked on the same rectangle, so changing one shape
    /// means redrawing its partners too.
    /// </summary>
    [Header("【V-1】質感の画像(白で作ってあるので、Image の色で塗り分ける)")]
    [Tooltip("panelSprite と同じ形で、上が明るく下が暗い地(ガラスのような奥行きを出す)")]
    [SerializeField] private Sprite panelFillSprite;

    [Tooltip("buttonSprite と同じ形で、上が明るく下が暗い地")]
    [SerializeField] private Sprite buttonFillSprite;

    [Tooltip("panelSprite と同じ形の、外の細い線+内側のうすい線の二重の縁")]
    [SerializeField] private Sprite doubleFrameSprite;

    [Tooltip("パネルの四すみの飾り(切っていない角は L 字、斜めに切った角は太い斜めの線)。真ん中は透明")]
    [SerializeField] private Sprite cornerSprite;

    [Tooltip("選んでいる物の周りの光(パネルより一回り大きく置く)。内側は透明")]
    [SerializeField] private Sprite selectGlowSprite;

    [Tooltip("両端が消える細い区切り線")]
    [SerializeField] private Sprite dividerSprite;

    [Tooltip("背景にくり返して貼る、格子と細かい点の模様(Image の Type は Tiled)")]
    [SerializeField] private Sprite backdropTileSprite;

    [Tooltip("画面のふちを暗くする幕(真ん中は透明)")]
    [SerializeField] private Sprite vignetteSprite;

    /// <summary>
    /// slantFrameSprite is the outline partner of slantSprite, in the same way buttonFrameSprite
    /// pairs with buttonSprite.
    /// </summary>
    [Header("【W-1】硬派な見た目の画像(白で作ってあるので、Image の色で塗り分ける)")]
    [Tooltip("左右が斜めの平行四辺形(決定ボタンの地)")]
    [SerializeField] private Sprite slantSprite;

    [Tooltip("slantSprite と同じ形の、縁の線だけの画像")]
    [SerializeField] private Sprite slantFrameSprite;

    /// <summary>
    /// Icons are white for the same reason as the frame sprites, so each screen can colour them
    /// with its own theme colour.
    /// </summary>
    [Header("アイコン(白)")]
    [SerializeField] private Sprite pauseIcon;
    [SerializeField] private Sprite playIcon;
    [SerializeField] private Sprite fastForwardIcon;
    [SerializeField] private Sprite gearIcon;
    [SerializeField] private Sprite crossIcon;
    [SerializeField] private Sprite lockIcon;
    [SerializeField] private Sprite diamondIcon;
    [SerializeField] private Sprite checkIcon;
    [SerializeField] private Sprite plusIcon;
    [SerializeField] private Sprite fundsIcon;

    [Header("アイコン(U-5 ステータスと強化)")]
    [SerializeField] private Sprite heartIcon;
    [SerializeField] private Sprite attackIcon;
    [SerializeField] private Sprite speedIcon;
    [SerializeField] private Sprite rangeIcon;

    [Header("アイコン(V-1)")]
    [Tooltip("「戻る」の < の形")]
    [SerializeField] private Sprite chevronIcon;

    [Tooltip("【W-1】決定ボタンの右の →")]
    [SerializeField] private Sprite arrowIcon;

    /// <summary>
    /// The single font asset shared by the UI. It is null until assigned in the Inspector.
    /// </summary>
    [Header("フォント")]
    [SerializeField] private TMP_FontAsset font;

    [Tooltip("【V-4b】白い決定ボタンの濃い文字用に、字を少し太らせた材質(エディタが自動で入れる。ゲーム中にコードで作るボタンが使う)")]
    [SerializeField] private Material darkTextMaterial;

    /// <summary>
    /// Getter-only properties: callers get Color values (a struct), so they cannot alter the theme
    /// through them.
    /// </summary>
    public Color PanelColor => panelColor;
    public Color PanelLightColor => panelLightColor;
    public Color FrameColor => frameColor;
    public Color DimColor => dimColor;

    public Color TextColor => textColor;
    public Color SubTextColor => subTextColor;

    public Color AccentColor => accentColor;
    public Color SelectColor => selectColor;
    public Color DangerColor => dangerColor;
    public Color OkColor => okColor;
    public Color DisabledColor => disabledColor;

    public Color EdgeColor => edgeColor;
    public Color PrimaryButtonColor => primaryButtonColor;
    public Color PrimaryTextColor => primaryTextColor;
    public Color BackdropColor => backdropColor;
    public Color BackdropPatternColor => backdropPatternColor;
    public Color DividerColor => dividerColor;

    public Color ActionColor => actionColor;
    public Color InstrumentPanelColor => instrumentPanelColor;
    public Color InstrumentButtonColor => instrumentButtonColor;

    /// <summary>
    /// These return the serialized reference as it is. Callers should expect null for any sprite
    /// that was never assigned.
    /// </summary>
    public Sprite PanelSprite => panelSprite;
    public Sprite FrameSprite => frameSprite;
    public Sprite ButtonSprite => buttonSprite;
    public Sprite ButtonFrameSprite => buttonFrameSprite;
    public Sprite BarSprite => barSprite;

    public Sprite GradientSprite => gradientSprite;
    public Sprite GlowSprite => glowSprite;
    public Sprite TagSprite => tagSprite;

    public Sprite PanelFillSprite => panelFillSprite;
    public Sprite ButtonFillSprite => buttonFillSprite;
    public Sprite DoubleFrameSprite => doubleFrameSprite;
    public Sprite CornerSprite => cornerSprite;
    public Sprite SelectGlowSprite => selectGlowSprite;
    public Sprite DividerSprite => dividerSprite;
    public Sprite BackdropTileSprite => backdropTileSprite;
    public Sprite VignetteSprite => vignetteSprite;

    public Sprite SlantSprite => slantSprite;
    public Sprite SlantFrameSprite => slantFrameSprite;

    /// <summary>
    /// The icon properties add nothing to the fields. Adding an icon means adding both a serialized
    /// field and a property.
    /// </summary>
    public Sprite PauseIcon => pauseIcon;
    public Sprite PlayIcon => playIcon;
    public Sprite FastForwardIcon => fastForwardIcon;
    public Sprite GearIcon => gearIcon;
    public Sprite CrossIcon => crossIcon;
    public Sprite LockIcon => lockIcon;
    public Sprite DiamondIcon => diamondIcon;
    public Sprite CheckIcon => checkIcon;
    public Sprite PlusIcon => plusIcon;
    public Sprite FundsIcon => fundsIcon;
    public Sprite HeartIcon => heartIcon;
    public Sprite AttackIcon => attackIcon;
    public Sprite SpeedIcon => speedIcon;
    public Sprite RangeIcon => rangeIcon;
    public Sprite ChevronIcon => chevronIcon;
    public Sprite ArrowIcon => arrowIcon;

    public TMP_FontAsset Font => font;

    /// <summary>
    /// 白い決定ボタンの濃い文字用の材質
    /// </summary>
    public Material DarkTextMaterial => darkTextMaterial;

    /// <summary>
    /// ラインの色(0番=第1ライン)。範囲外の番号は端の色にする
    /// </summary>
    public Color GetLineColor(int lineIndex)
    {
        // If the Inspector leaves the array null or empties it, frameColor is returned instead, so
        // a line colour is always produced.
        if (lineColors == null || lineColors.Length == 0)
        {
            return frameColor;
        }

        // Clamping keeps any index inside the array. With three entries, -1 becomes 0 (purple), 1
        // stays 1 (orange) and 5 becomes 2 (blue), so an out-of-range line number gets the nearest
        // end colour rather than an exception.
        return lineColors[Mathf.Clamp(lineIndex, 0, lineColors.Length - 1)];
    }
}
