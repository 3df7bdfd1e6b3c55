/*
 * Holds the colors and white sprites for the paper-document screens and exposes them as read-only
 * properties. The sprites are tinted through the Image color rather than drawn in color. The field
 * initializers are only the values a newly created asset starts with; an existing asset keeps
 * whatever was saved in it.
 */
using UnityEngine;

/// <summary>
/// 古い書類風の画面で使う、色と画像の置き場
/// </summary>
[CreateAssetMenu(menuName = "Defense/Paper Theme", fileName = "PaperTheme")]
public class PaperTheme : ScriptableObject
{
    [Header("画像(白で作ってあるので、Image の色で塗り分ける)")]
    [Tooltip("紙(9スライス。うっすら紙の目が入っている)")]
    [SerializeField] private Sprite paperSprite;
    [Tooltip("紙の下の、ぼんやりした影(9スライス)")]
    [SerializeField] private Sprite shadowSprite;
    [SerializeField] private Sprite clipSprite;
    [SerializeField] private Sprite tapeSprite;
    [Tooltip("先生が赤ペンでつける、手書きの丸")]
    [SerializeField] private Sprite ringSprite;
    [Tooltip("インクのかすれた四角(ボタンの地。9スライス)")]
    [SerializeField] private Sprite stampSprite;
    [Tooltip("インクのかすれた四角の枠だけ(「機密」のハンコ。9スライス)")]
    [SerializeField] private Sprite stampFrameSprite;

    [Header("紙と文字の色(仮置き)")]
    [Tooltip("紙の色。真っ白より少し黄ばませて、古い書類らしくする")]
    [SerializeField] private Color paperColor = new Color(0.97f, 0.95f, 0.89f, 1f);
    [Tooltip("写真の白いふち")]
    [SerializeField] private Color photoFrameColor = new Color(1f, 1f, 1f, 1f);
    [Tooltip("紙の下の影")]
    [SerializeField] private Color shadowColor = new Color(0f, 0f, 0f, 0.45f);
    [Tooltip("ふつうの文字(インクの色)")]
    [SerializeField] private Color inkColor = new Color(0.16f, 0.18f, 0.24f, 1f);
    [Tooltip("項目名などの、目立たせない文字")]
    [SerializeField] private Color subInkColor = new Color(0.26f, 0.28f, 0.34f, 1f);
    [Tooltip("罫線の色")]
    [SerializeField] private Color ruleColor = new Color(0.72f, 0.68f, 0.6f, 0.8f);

    [Header("強調の色(この画面では、この1色だけを強調に使う)")]
    [Tooltip("ハンコ・成績の丸・申請ボタンの色(朱色)")]
    [SerializeField] private Color sealColor = new Color(0.84f, 0.2f, 0.14f, 1f);
    [Tooltip("強化で増えた分の数字の色(紙の上でも読める、濃い緑)")]
    [SerializeField] private Color bonusColor = new Color(0.1f, 0.5f, 0.28f, 1f);

    [Header("射撃練習場の入場許可証(RG-1。仮置き)")]
    [Tooltip("許可証の札の地の色。練習場の中の画面と同じアンバーにして、紙の上で一番目立たせる")]
    [SerializeField] private Color rangePassColor = new Color(1f, 0.72f, 0.16f, 1f);
    [Tooltip("札の左の「注意」の縞と、札の文字の色(ほぼ黒)")]
    [SerializeField] private Color rangePassInkColor = new Color(0.1f, 0.1f, 0.11f, 1f);

    [Header("名簿の隊員カード(RS-1。仮置き)")]
    [Tooltip("左の名簿のカードの色。書類ばさみのような、くすんだ黄土色(マニラ紙)にして、紙の書類の束に見せる")]
    [SerializeField] private Color rosterCardColor = new Color(0.86f, 0.78f, 0.6f, 1f);

    [Header("小物の色")]
    [SerializeField] private Color clipColor = new Color(0.62f, 0.66f, 0.72f, 1f);
    /// <summary>
    /// An alpha of 0.8 keeps the tape slightly see-through over whatever it covers.
    /// </summary>
    [SerializeField] private Color tapeColor = new Color(1f, 0.93f, 0.7f, 0.8f);
    [Tooltip("左の名簿の付箋の色。上から順に、くり返して使う")]
    [SerializeField] private Color[] tabColors = new Color[]
    {
        new Color(1f, 0.92f, 0.55f, 1f),
        new Color(1f, 0.78f, 0.8f, 1f),
        new Color(0.75f, 0.93f, 0.82f, 1f),
        new Color(0.75f, 0.86f, 1f, 1f),
        new Color(0.86f, 0.8f, 1f, 1f),
    };

    public Color PaperColor => paperColor;
    public Color PhotoFrameColor => photoFrameColor;
    public Color ShadowColor => shadowColor;
    public Color InkColor => inkColor;
    public Color SubInkColor => subInkColor;
    public Color RuleColor => ruleColor;
    public Color SealColor => sealColor;
    public Color BonusColor => bonusColor;
    public Color RangePassColor => rangePassColor;
    public Color RangePassInkColor => rangePassInkColor;
    public Color RosterCardColor => rosterCardColor;
    public Color ClipColor => clipColor;
    public Color TapeColor => tapeColor;

    public Sprite PaperSprite => paperSprite;
    public Sprite ShadowSprite => shadowSprite;
    public Sprite ClipSprite => clipSprite;
    public Sprite TapeSprite => tapeSprite;
    public Sprite RingSprite => ringSprite;
    public Sprite StampSprite => stampSprite;
    public Sprite StampFrameSprite => stampFrameSprite;

    /// <summary>左の名簿の付箋の色(上から順に、くり返して使う)</summary>
    public Color GetTabColor(int index)
    {
        if (tabColors == null || tabColors.Length == 0)
        {
            return paperColor;
        }
        return tabColors[Mathf.Abs(index) % tabColors.Length];
    }
}
