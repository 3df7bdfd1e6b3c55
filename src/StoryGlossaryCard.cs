/*
 * Builds and animates a small information card in the bottom-right of story dialogue. Create makes
 * the panel and calls Build, which lays out the fixed parts once; Show and Refresh fill the card
 * through Render, which sizes the picture frame and body from the current entry and resizes the
 * card. Showing is only a flag: Update eases a private alpha toward it and Apply turns that alpha
 * into opacity and a sideways slide. StoryGlossaryEntry holds the data one card shows.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 会話の右下に出る「資料」のカード。
/// 見出し・ タグ・本文・余裕があれば写真。既存のキット(UiRuntimeKit)で組む。
///
/// 出し方:出したい行の Lines.tsv に Id を書く(資料の Id)。
///
/// 画像:Assets/Data/Story/Glossary/<Id>.png が置いてあれば、取り込みの時に自動で入る。
/// </summary>
public class StoryGlossaryCard : MonoBehaviour
{
    /// <summary>
    /// Layout is in pixels from the card's top-left corner: the title spans 44 to 696 and the tag
    /// 696 to 896, which is Width minus Padding.
    /// </summary>
    const float Width = 920f;
    const float Padding = 24f;
    const float TitleHeight = 56f;
    const float TitleSize = 36f;
    const float TagSize = 18f;
    const float BodySize = 28f;
    const float Gap = 14f;
    const float ImageAspect = 2.1333334f;
    const float FadeTime = 0.25f;
    const float SlideDistance = 28f;
    const float PanelAlpha = 0.92f;
    static readonly Color FallbackPanel = new(0.075f, 0.082f, 0.095f, 1f);
    static readonly Color FallbackText = new(0.92f, 0.93f, 0.95f, 1f);
    static readonly Color FallbackAccent = new(0.94f, 0.64f, 0.23f, 1f);
    static readonly Color PictureBack = new(0.02f, 0.025f, 0.03f, 1f);

    RectTransform rect;
    CanvasGroup group;
    TMP_Text titleText;
    TMP_Text tagText;
    TMP_Text bodyText;
    Image picture;
    RectTransform pictureFrame;
    Image divider;
    Vector2 restPosition;
    Color termColor;
    float termSizePercent;
    /// <summary>
    /// Entry currently rendered; Show(null) keeps it, so Refresh can still rebuild it, and only
    /// HideNow clears it.
    /// </summary>
    StoryGlossaryEntry shown;
    /// <summary>
    /// Animation value from 0 to 1 that drives both opacity and slide; it is kept apart from
    /// group.alpha so Update can compare it with the target.
    /// </summary>
    float alpha;
    bool visible;

    /// <summary>会話の右下に1つ作る。</summary>
    public static StoryGlossaryCard Create(Transform parent, UiTheme theme, TMP_FontAsset font, Vector2 rightBottom, Color termColor, float termSizePercent)
    {
        var panel = UiRuntimeKit.CreateImage("GlossaryCard", parent, null,
            theme != null ? UiRuntimeKit.WithAlpha(theme.PanelColor, PanelAlpha)
                : UiRuntimeKit.WithAlpha(FallbackPanel, PanelAlpha));
        UiRuntimeKit.StyleInstrumentPanel(panel, theme, true, PanelAlpha);
        // The card never takes clicks: the panel ignores raycasts here, and the CanvasGroup made
        // in Build neither blocks raycasts nor is interactable.
        panel.raycastTarget = false;
        var card = panel.gameObject.AddComponent<StoryGlossaryCard>();
        card.termColor = termColor;
        card.termSizePercent = termSizePercent;
        card.Build(panel, theme, font, rightBottom);
        return card;
    }

    void Build(Image panel, UiTheme theme, TMP_FontAsset font, Vector2 rightBottom)
    {
        var textColor = theme != null ? theme.TextColor : FallbackText;
        var accentColor = theme != null ? theme.AccentColor : FallbackAccent;
        rect = panel.rectTransform;
        // Anchor and pivot sit at the bottom-right, so rightBottom is an offset from the parent's
        // bottom-right corner, and a taller height set by Render grows the card upward with its
        // bottom edge fixed.
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(1f, 0f);
        rect.anchoredPosition = rightBottom;
        rect.sizeDelta = new Vector2(Width, 300f);
        restPosition = rightBottom;
        group = gameObject.AddComponent<CanvasGroup>();
        group.interactable = false;
        group.blocksRaycasts = false;
        group.alpha = 0f;

        // 左端の印(アクセントの細い帯)
        PlaceTop(UiRuntimeKit.CreateImage("Accent", transform, null, accentColor).rectTransform, Padding, 32f, 6f, 40f);
        titleText = CreateText("Title", font, TitleSize, accentColor, TextAlignmentOptions.Left);
        titleText.fontStyle = FontStyles.Bold;
        PlaceTop(titleText.rectTransform, 44f, Padding, 652f, TitleHeight);
        tagText = CreateText("Tag", font, TagSize, accentColor, TextAlignmentOptions.Right);
        tagText.text = "DATA";
        UiRuntimeKit.StyleInstrumentTag(tagText, theme);
        PlaceTop(tagText.rectTransform, 696f, Padding, 200f, TitleHeight);
        divider = UiRuntimeKit.CreateImage("Divider", transform, null,
            UiRuntimeKit.WithAlpha(accentColor, 0.35f));
        PlaceTop(divider.rectTransform, Padding, 87f, Width - Padding * 2f, 1f);
        UiRuntimeKit.StyleInstrumentDivider(divider, theme);
        // 写真のための額
        var framed = UiRuntimeKit.CreateImage("PictureFrame", transform, null, PictureBack);
        pictureFrame = framed.rectTransform;
        picture = UiRuntimeKit.CreateImage("Picture", framed.transform, null, Color.white);
        picture.preserveAspect = true;
        UiRuntimeKit.Stretch(picture.rectTransform, -2f);
        bodyText = CreateText("Body", font, BodySize, textColor, TextAlignmentOptions.TopLeft);
        bodyText.textWrappingMode = TextWrappingModes.Normal;
        bodyText.lineSpacing = -2f;
    }

    /// <summary>右下に出す資料(nullなら消す)。</summary>
    public void Show(StoryGlossaryEntry entry)
    {
        // Null only clears the flag: the card fades out in Update and keeps its last content.
        if (entry == null)
        {
            visible = false;
            return;
        }
        // Re-renders when the entry changes or the card was hidden; the same entry while visible
        // keeps its text and fade. Setting alpha to 0 makes a new entry vanish and fade in again,
        // and Update applies it next frame because 0 differs from the target 1.
        if (entry != shown || !visible)
        {
            shown = entry;
            Render();
            alpha = 0f; // 出てくる時はふわっと
        }
        visible = true;
    }

    /// <summary>片付け(会話の終わりなど)。</summary>
    public void HideNow()
    {
        // Unlike Show(null), this hides at once: alpha is zeroed and applied here, so Update then
        // finds alpha already at its target.
        visible = false;
        shown = null;
        alpha = 0f;
        Apply();
    }

    /// <summary>今出ているカードを作り直す。</summary>
    public void Refresh()
    {
        if (shown != null) Render();
    }

    void Render()
    {
        titleText.text = Loc.GetStory(shown.TitleKey);
        // 言葉に印の色と少し大きい字を付ける。
        bodyText.text = StoryTermMarkup.Apply(Loc.GetStory(shown.BodyKey), termColor, termSizePercent);
        // Content starts at 94, just under the divider at 87. With a picture, the frame is 872 /
        // 2.1333334 ≈ 408.75 tall, so the body starts at 94 + 408.75 + 14 = 516.75, and a body 120
        // tall gives a card height of 516.75 + 120 + 24 = 660.75.
        float y = 94f;
        bool hasImage = shown.Image != null;
        pictureFrame.gameObject.SetActive(hasImage);
        float imageHeight = 0f, textWidth = Width - Padding * 2f;
        if (hasImage)
        {
            picture.sprite = shown.Image;
            imageHeight = textWidth / ImageAspect;
            PlaceTop(pictureFrame, Padding, y, textWidth, imageHeight);
            y += imageHeight + Gap;
        }
        // Gets the wrapped text's preferred height at the fixed width. bodyText.text must be set
        // above first, or the old text is measured.
        float textHeight = bodyText.GetPreferredValues(bodyText.text, textWidth, 0f).y;
        PlaceTop(bodyText.rectTransform, Padding, y, textWidth, textHeight);
        y += textHeight + Padding;
        rect.sizeDelta = new Vector2(Width, y);
    }

    void Update()
    {
        float target = visible ? 1f : 0f;
        if (Mathf.Approximately(alpha, target)) return;
        // Each frame moves alpha by unscaled delta / 0.25, so a full fade takes 0.25 seconds even
        // when the time scale is 0.
        alpha = Mathf.MoveTowards(alpha, target, Time.unscaledDeltaTime / FadeTime);
        Apply();
    }

    void Apply()
    {
        group.alpha = alpha;
        // 右から少しずれて寄ってくる(固いスライドではない)
        float t = 1f - (1f - alpha) * (1f - alpha);
        rect.anchoredPosition = restPosition + new Vector2((1f - t) * SlideDistance, 0f);
    }

    TMP_Text CreateText(string name, TMP_FontAsset font, float size, Color color, TextAlignmentOptions alignment)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(transform, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Places target by its top-left corner; top counts downward from the parent's top edge, so y
    /// is negated.
    /// </summary>
    static void PlaceTop(RectTransform target, float left, float top, float width, float height)
    {
        target.anchorMin = new Vector2(0f, 1f);
        target.anchorMax = new Vector2(0f, 1f);
        target.pivot = new Vector2(0f, 1f);
        target.anchoredPosition = new Vector2(left, -top);
        target.sizeDelta = new Vector2(width, height);
    }
}

/// <summary>
/// 資料の1枚。Id は会話の行の GlossaryId から引く。見出し・本文は文字の表「Story」のキー。
/// 画像は任意(無ければ文字だけのカード)。
/// </summary>
[Serializable]
public class StoryGlossaryEntry
{
    [Tooltip("半角の Id(例 eve)。Lines.tsv の「資料」の欄に書く")]
    [SerializeField] string id;
    [Tooltip("見出しの文字のキー(文字の表「Story」)")]
    [SerializeField] string titleKey;
    [Tooltip("説明の文字のキー(文字の表「Story」)")]
    [SerializeField] string bodyKey;
    [Tooltip("カードの絵。Assets/Data/Story/Glossary/<Id>.png があれば、取り込みの時に自動で入る。無ければ文字だけのカード")]
    [SerializeField] Sprite image;

    public string Id => id;
    public string TitleKey => titleKey;
    public string BodyKey => bodyKey;
    /// <summary>
    /// With no sprite, Render hides the picture frame and the card shows text only.
    /// </summary>
    public Sprite Image => image;
}
