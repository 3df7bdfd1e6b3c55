/*
 * Builds UI objects from code and applies the theme's sprites and colours to them. The Create
 * methods make plain objects in colours the caller chooses. The Style methods then swap in sliced
 * sprites and theme colours and add decoration children; with no theme they leave the shape as it
 * is. Decorations are looked up by name, so styling an object twice updates them instead of adding
 * copies. The button styles all end with the same colour tint.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// コードで作る UI の部品と、その見た目の決まり(UiTheme の色と画像を当てる係)。
/// 画面ごとに同じ作り方を書かないように、1 か所に集めた道具箱。
/// </summary>
/// <remarks>
/// theme が渡らない時は、呼び出し側で決めた色のまま形だけを作る(飾りの子は足さない)。
/// 飾りの子(Frame・Corners・Arrow)は名前で探されるので、名前を変えない。
/// 飾りはクリックを取らず、並べる側のレイアウトにも数えない。
/// </remarks>
public static class UiRuntimeKit
{
    /// <summary>画面の基準の大きさ(この大きさの時の値で、各画面の位置と大きさを書いてある)</summary>
    private static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);

    // UiTheme が渡らない時の最終手段(UiTheme の初期値と同じ色)
    private static readonly Color FallbackDivider = new Color(0.78f, 0.80f, 0.84f, 0.90f);
    private static readonly Color FallbackSubText = new Color(0.56f, 0.59f, 0.64f, 1f);
    private static readonly Color FallbackAccent = new Color(0.94f, 0.64f, 0.23f, 1f);
    /// <summary>
    /// The track colour is used for every bar, because CreateBar takes no theme. The other
    /// fallbacks apply only when theme is null.
    /// </summary>
    private static readonly Color FallbackTrack = new Color(1f, 1f, 1f, 0.12f);

    /// <summary>見出しの下の小さい文字は、見出しの何倍の大きさにするか</summary>
    private const float SubLabelScale = 0.44f;
    /// <summary>
    /// The sub label size is the title size times 0.44, rounded, but never below 14.
    /// </summary>
    private const float SubLabelMinSize = 14f;
    /// <summary>計器風の札の字間</summary>
    private const float TagSpacing = 6f;
    /// <summary>計器風の区切り線の濃さ</summary>
    private const float InstrumentDividerAlpha = 0.6f;
    /// <summary>四すみの飾りの濃さ</summary>
    private const float CornerAlpha = 0.85f;
    /// <summary>決定ボタンの右の矢印の高さ(ボタンの高さに対する割合)と横幅、右端からの距離</summary>
    private const float ArrowHeight = 0.4f;
    private const float ArrowWidth = 28f;
    private const float ArrowInset = 18f;
    /// <summary>スクロールの一回の送り(px)</summary>
    private const float ScrollSensitivity = 30f;

    // =========================================================
    // 色
    // =========================================================

    /// <summary>色の濃さ(a)だけを差し替えた色</summary>
    public static Color WithAlpha(Color color, float alpha)
    {
        // Color is a struct, so this changes a copy and the caller's value stays the same.
        color.a = alpha;
        return color;
    }

    // =========================================================
    // 置き方
    // =========================================================

    /// <summary>
    /// 親いっぱいに広げる。dimension だけ外へはみ出す(マイナスなら内側へ縮める)
    /// </summary>
    public static void Stretch(RectTransform rect, float dimension = 0f)
    {
        if (rect == null)
        {
            return;
        }

        // Example: 5 reaches 5 px past every edge of the parent, -4 keeps 4 px inside each edge.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // offsetMin is the lower-left corner and offsetMax the upper-right one, so a positive
        // dimension pushes both corners outward.
        rect.offsetMin = new Vector2(-dimension, -dimension);
        rect.offsetMax = new Vector2(dimension, dimension);
    }

    /// <summary>
    /// コードで作るキャンバスの拡大の仕方。1920×1080 の時の値で書いた位置と大きさが、
    /// どの画面の大きさでも同じ見え方になるように合わせる
    /// </summary>
    public static void SetupScaler(CanvasScaler scaler)
    {
        if (scaler == null)
        {
            return;
        }

        // With these settings, a 3840 by 2160 window scales the layout by 2, and a 1920 by 1200
        // window, taller than 16:9, scales it by about 1.05.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = ReferenceResolution;
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        // Half way between width and height, so a window that is not 16:9 shrinks both ways evenly.
        scaler.matchWidthOrHeight = 0.5f;
    }

    /// <summary>子をすべて消す(作り直す前に呼ぶ)</summary>
    public static void ClearChildren(Transform parent)
    {
        if (parent == null)
        {
            return;
        }

        // Destroy waits for the end of the frame, so each child is hidden at once as well. Rows
        // rebuilt in the same frame are then the only ones shown and laid out.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            GameObject child = parent.GetChild(i).gameObject;
            child.SetActive(false);
            Object.Destroy(child);
        }
    }

    // =========================================================
    // 部品を作る
    // =========================================================

    /// <summary>
    /// 絵を 1 枚作る。sprite が 9 スライスなら引き伸ばしても角が崩れないように Sliced、
    /// それ以外の絵は縦横の比を保つ
    /// </summary>
    /// <param name="raycastTarget">クリックを受けるか(飾りは false にして、後ろへ通す)</param>
    public static Image CreateImage(string name, Transform parent, Sprite sprite, Color color, bool raycastTarget = true)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var image = go.GetComponent<Image>();
        image.color = color;
        // Decorations pass false, so clicks go through them to the object underneath.
        image.raycastTarget = raycastTarget;
        if (sprite != null)
        {
            image.sprite = sprite;
            // A sprite with any nonzero border is treated as nine-sliced.
            bool sliced = sprite.border != Vector4.zero;
            image.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            // Icons keep their shape. A caller that wants a plain band turns this off again.
            image.preserveAspect = !sliced;
        }
        return image;
    }

    /// <summary>見出しの下などに引く、両端が消える区切り線(位置と大きさは呼び出し側で決める)</summary>
    public static Image CreateDivider(string name, Transform parent, UiTheme theme)
    {
        // Without a theme, the divider is a plain band in the fallback colour. It never takes
        // clicks.
        Image divider = CreateImage(name, parent, theme != null ? theme.DividerSprite : null,
            theme != null ? theme.DividerColor : FallbackDivider, false);
        // The divider is stretched into a thin band, so its sprite must not keep its aspect.
        divider.preserveAspect = false;
        return divider;
    }

    /// <summary>
    /// 細い線(帯)を 1 本引く。位置は親の左上から、線の左上の角まで
    /// </summary>
    public static Image CreateLine(string name, Transform parent, Vector2 position, Vector2 size, Color color)
    {
        Image line = CreateImage(name, parent, null, color, false);
        RectTransform rect = line.rectTransform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return line;
    }

    /// <summary>
    /// 横に伸びるゲージ。地(rect。位置と大きさは呼び出し側で決める)と、左から伸びる中身を作り、
    /// 中身を返す。伸び具合は <see cref="SetBarRatio"/> で変える
    /// </summary>
    public static Image CreateBar(string name, Transform parent, Color color, out RectTransform rect)
    {
        // Neither the track nor the fill takes clicks.
        Image track = CreateImage(name, parent, null, FallbackTrack, false);
        rect = track.rectTransform;

        Image fill = CreateImage("Fill", track.transform, null, color, false);
        RectTransform fillRect = fill.rectTransform;
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        // The fill stretches over the track and pivots on its left edge. SetBarRatio then moves
        // its right anchor, starting at 0 so a new bar shows empty.
        fillRect.pivot = new Vector2(0f, 0.5f);
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;
        SetBarRatio(fill, 0f);
        return fill;
    }

    /// <summary>ゲージの伸び具合(0〜1)。Filled の絵なら fillAmount、それ以外は右端の位置で伸ばす</summary>
    public static void SetBarRatio(Image fill, float ratio)
    {
        if (fill == null)
        {
            return;
        }

        // NaN (0 / 0) counts as empty. Values outside 0..1 are clamped, so an overheal reads full.
        float clamped = float.IsNaN(ratio) ? 0f : Mathf.Clamp01(ratio);
        // A Filled image keeps its rect and shows the ratio through fillAmount.
        if (fill.type == Image.Type.Filled)
        {
            fill.fillAmount = clamped;
            return;
        }

        RectTransform rect = fill.rectTransform;
        // Otherwise the right anchor moves to the ratio across the track and the vertical anchors
        // stay. With 0.25 the fill covers the left quarter, and the zeroed offsets put its edge
        // exactly on the anchor.
        rect.anchorMin = new Vector2(0f, rect.anchorMin.y);
        rect.anchorMax = new Vector2(clamped, rect.anchorMax.y);
        rect.offsetMin = new Vector2(0f, rect.offsetMin.y);
        rect.offsetMax = new Vector2(0f, rect.offsetMax.y);
    }

    /// <summary>
    /// 縦にスクロールする一覧。scrollRect(ScrollRect の付いた枠。位置と大きさは呼び出し側で
    /// 決める)と、その中で縦に並ぶ入れ物を作り、入れ物を返す。並べる子は LayoutElement で高さを決める
    /// </summary>
    public static RectTransform CreateVerticalScroll(string name, Transform parent, float spacing, out RectTransform scrollRect)
    {
        // The root holds the ScrollRect, a masked viewport fills the root, and the content sits
        // inside the viewport.
        var root = new GameObject(name, typeof(RectTransform), typeof(ScrollRect));
        root.transform.SetParent(parent, false);
        scrollRect = (RectTransform)root.transform;

        // A clear Image lets the wheel and drags reach the scroll view between rows. The mask
        // cuts rows off at the frame.
        Image viewportImage = CreateImage("Viewport", root.transform, null, new Color(0f, 0f, 0f, 0f), true);
        viewportImage.gameObject.AddComponent<RectMask2D>();
        RectTransform viewport = viewportImage.rectTransform;
        Stretch(viewport, 0f);

        var contentObject = new GameObject("Content", typeof(RectTransform));
        contentObject.transform.SetParent(viewport, false);
        var content = (RectTransform)contentObject.transform;
        // Pinned to the top edge across the full width; the fitter grows it downward.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = Vector2.zero;

        var layout = contentObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.UpperCenter;
        // Each row is made as wide as the content and given its preferred height, usually from a
        // LayoutElement, and rows are not stretched to fill the space.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        // The fitter resizes the content to the rows' total height plus spacing, and the scroll
        // range is measured against that height.
        contentObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var scroll = root.GetComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped stops the content at both ends, with no elastic overshoot.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = ScrollSensitivity;
        return content;
    }

    // =========================================================
    // 見た目を当てる(パネル)
    // =========================================================

    /// <summary>
    /// ふつうのパネル(縁の細い線つき)。chamfer なら左上と右下の角を大きく斜めに切った形、
    /// そうでなければ小さく切った形(ボタンと同じ形)。地の色は呼び出し側で決めた色のまま
    /// </summary>
    public static void StylePanel(Image image, UiTheme theme, bool chamfer = true)
    {
        // Without a theme nothing changes, not even the sprite, and the caller's colour stays.
        if (image == null || theme == null)
        {
            return;
        }

        if (chamfer)
        {
            SetSliced(image, theme.PanelSprite);
            AddDecoration("Frame", image.transform, theme.FrameSprite, theme.EdgeColor, 0f);
        }
        else
        {
            // The smaller cut reuses the button sprite and button frame.
            SetSliced(image, theme.ButtonSprite);
            AddDecoration("Frame", image.transform, theme.ButtonFrameSprite, theme.EdgeColor, 0f);
        }
    }

    /// <summary>
    /// 計器風のパネル(黒に近い地・細い縁・四すみの飾り)。alpha が 0 以上なら地の濃さをそれにする
    /// (マイナスならテーマの濃さのまま)
    /// </summary>
    public static void StyleInstrumentPanel(Image image, UiTheme theme, bool withCorners, float alpha)
    {
        if (image == null)
        {
            return;
        }

        if (theme == null)
        {
            // The caller's fallback colour stays; only the requested alpha is applied.
            if (alpha >= 0f)
            {
                image.color = WithAlpha(image.color, alpha);
            }
            return;
        }

        SetSliced(image, theme.PanelSprite);
        // A negative alpha keeps the theme's own panel alpha.
        image.color = alpha >= 0f ? WithAlpha(theme.InstrumentPanelColor, alpha) : theme.InstrumentPanelColor;
        AddDecoration("Frame", image.transform, theme.FrameSprite, theme.EdgeColor, 0f);
        if (withCorners)
        {
            AddDecoration("Corners", image.transform, theme.CornerSprite, WithAlpha(theme.AccentColor, CornerAlpha), 0f);
        }
    }

    /// <summary>計器風の区切り線(アンバー)</summary>
    public static void StyleInstrumentDivider(Image divider, UiTheme theme)
    {
        if (divider == null)
        {
            return;
        }

        // The colour is set even without a theme. The sprite changes only when the theme has a
        // divider sprite, and it is then Simple so it stretches.
        Color accent = theme != null ? theme.AccentColor : FallbackAccent;
        divider.color = WithAlpha(accent, InstrumentDividerAlpha);
        if (theme != null && theme.DividerSprite != null)
        {
            divider.sprite = theme.DividerSprite;
            divider.type = Image.Type.Simple;
            divider.preserveAspect = false;
        }
        divider.raycastTarget = false;
    }

    // =========================================================
    // 見た目を当てる(文字)
    // =========================================================

    /// <summary>見出しの下の小さい文字(目立たせない色で、見出しの大きさから決めた大きさ)</summary>
    public static void StyleSubLabel(TMP_Text text, UiTheme theme, float titleSize)
    {
        if (text == null)
        {
            return;
        }

        // Example: a 50 title gives a 22 sub line, a 28 title gives the 14 floor.
        text.fontSize = Mathf.Max(SubLabelMinSize, Mathf.Round(titleSize * SubLabelScale));
        text.color = theme != null ? theme.SubTextColor : FallbackSubText;
        text.fontStyle = FontStyles.Normal;
        text.raycastTarget = false;
    }

    /// <summary>計器風の札の文字(アンバーの大文字・字間を空けて左寄せ)</summary>
    public static void StyleInstrumentTag(TMP_Text text, UiTheme theme)
    {
        if (text == null)
        {
            return;
        }

        text.color = theme != null ? theme.AccentColor : FallbackAccent;
        // UpperCase is a display style, so the stored text keeps its own case.
        text.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
        text.characterSpacing = TagSpacing;
        // This overrides any alignment set before, such as the centred text made by the panels.
        text.alignment = TextAlignmentOptions.Left;
        text.raycastTarget = false;
    }

    // =========================================================
    // 見た目を当てる(ボタン)
    // =========================================================

    /// <summary>ふつうのボタン(角を小さく切った形・一段明るい地・細い縁)</summary>
    public static void StyleButton(Button button, Image image, UiTheme theme)
    {
        if (image == null)
        {
            return;
        }

        // Without a theme only the tint is applied, over the caller's colour.
        if (theme != null)
        {
            // ButtonFillSprite is used when set; otherwise ButtonSprite takes its place.
            SetSliced(image, theme.ButtonFillSprite != null ? theme.ButtonFillSprite : theme.ButtonSprite);
            image.color = theme.PanelLightColor;
            AddDecoration("Frame", image.transform, theme.ButtonFrameSprite, theme.EdgeColor, 0f);
        }
        SetTint(button, image);
    }

    /// <summary>決定ボタン(斜めの形・濃い赤の地・白い文字・右の矢印)</summary>
    public static void StylePrimaryButton(Button button, Image image, TMP_Text label, UiTheme theme)
    {
        if (image == null)
        {
            return;
        }

        if (theme != null)
        {
            SetSliced(image, theme.SlantSprite != null ? theme.SlantSprite : theme.ButtonSprite);
            image.color = theme.PrimaryButtonColor;
            if (label != null)
            {
                label.color = theme.PrimaryTextColor;
            }
            // AddArrow checks for an existing Arrow child, so styling again adds no second arrow.
            AddArrow(image, theme.ArrowIcon, theme.PrimaryTextColor);
        }
        SetTint(button, image);
    }

    /// <summary>計器風の、斜めのボタン(暗い灰色の地・縁の線)</summary>
    public static void StyleSlantButton(Button button, Image image, UiTheme theme)
    {
        if (image == null)
        {
            return;
        }

        if (theme != null)
        {
            SetSliced(image, theme.SlantSprite != null ? theme.SlantSprite : theme.ButtonSprite);
            image.color = theme.InstrumentButtonColor;
            AddDecoration("Frame", image.transform, theme.SlantFrameSprite, theme.EdgeColor, 0f);
        }
        SetTint(button, image);
    }

    /// <summary>計器風の、操作を決めるボタン(斜めの形・マゼンタの地・白い文字)</summary>
    public static void StyleActionButton(Button button, Image image, TMP_Text label, UiTheme theme)
    {
        if (image == null)
        {
            return;
        }

        if (theme != null)
        {
            SetSliced(image, theme.SlantSprite != null ? theme.SlantSprite : theme.ButtonSprite);
            image.color = theme.ActionColor;
            if (label != null)
            {
                label.color = theme.PrimaryTextColor;
            }
            AddArrow(image, theme.ArrowIcon, theme.PrimaryTextColor);
        }
        SetTint(button, image);
    }

    /// <summary>計器風の、押せるカード(パネルの形・暗い灰色の地・縁の線と四すみの飾り)</summary>
    public static void StyleInstrumentCard(Button button, Image image, UiTheme theme)
    {
        if (image == null)
        {
            return;
        }

        if (theme != null)
        {
            SetSliced(image, theme.PanelSprite);
            image.color = theme.InstrumentButtonColor;
            AddDecoration("Frame", image.transform, theme.FrameSprite, theme.EdgeColor, 0f);
            // Cards get both the frame and the corners, like an instrument panel with corners.
            AddDecoration("Corners", image.transform, theme.CornerSprite, WithAlpha(theme.AccentColor, CornerAlpha), 0f);
        }
        SetTint(button, image);
    }

    // =========================================================
    // 内部
    // =========================================================

    /// <summary>9 スライスの絵にする(絵が無い時は、今の絵のまま)</summary>
    private static void SetSliced(Image image, Sprite sprite)
    {
        if (sprite == null)
        {
            return;
        }

        // A sliced sprite with no aspect lock stretches to any size while its corners keep their
        // shape.
        image.sprite = sprite;
        image.type = Image.Type.Sliced;
        image.preserveAspect = false;
    }

    /// <summary>
    /// 親いっぱいに重ねる飾りの絵を足す。絵が無い時は足さない(無地の四角で中身を覆わないように)
    /// </summary>
    private static Image AddDecoration(string name, Transform parent, Sprite sprite, Color color, float dimension)
    {
        // A missing sprite returns null before the lookup, so an existing decoration with that
        // name is left as it was.
        if (sprite == null)
        {
            return null;
        }

        // Styling the same image twice reuses the decoration instead of stacking a second one.
        Transform existing = parent.Find(name);
        Image image = existing != null ? existing.GetComponent<Image>() : null;
        if (image == null)
        {
            image = CreateImage(name, parent, sprite, color, false);
            // ignoreLayout keeps the decoration out of any layout group on the parent.
            image.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        image.sprite = sprite;
        image.color = color;
        image.type = Image.Type.Sliced;
        image.preserveAspect = false;
        image.raycastTarget = false;
        // The decoration is stretched over its parent by dimension; every caller here passes 0.
        Stretch(image.rectTransform, dimension);
        return image;
    }

    /// <summary>ボタンの右端に → を足す(矢印の絵が無い時は足さない)</summary>
    private static void AddArrow(Image image, Sprite arrow, Color color)
    {
        // An existing Arrow child blocks a new one, and its sprite and colour are not updated.
        if (arrow == null || image.transform.Find("Arrow") != null)
        {
            return;
        }

        Image icon = CreateImage("Arrow", image.transform, arrow, color, false);
        icon.preserveAspect = true;
        icon.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        RectTransform rect = icon.rectTransform;
        // Anchored to the middle band of the right edge, so the arrow is ArrowHeight of the
        // button's height at any size and keeps ArrowInset from the right edge.
        rect.anchorMin = new Vector2(1f, 0.5f - ArrowHeight * 0.5f);
        // With 0.4 the anchors run from 0.3 to 0.7 of the height, so on an 86 px button the arrow
        // is about 34 px tall and 28 px wide.
        rect.anchorMax = new Vector2(1f, 0.5f + ArrowHeight * 0.5f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.sizeDelta = new Vector2(ArrowWidth, 0f);
        rect.anchoredPosition = new Vector2(-ArrowInset, 0f);
    }

    /// <summary>押せる時・乗せた時・押した時・押せない時の色の変わり方(地の色に掛ける)</summary>
    private static void SetTint(Button button, Image image)
    {
        if (button == null)
        {
            return;
        }

        // A target graphic that is already set is kept; the image only fills an empty slot.
        if (button.targetGraphic == null)
        {
            button.targetGraphic = image;
        }

        button.transition = Selectable.Transition.ColorTint;
        ColorBlock colors = button.colors;
        // The tint multiplies the image colour, so white leaves the styled colour as it is.
        colors.normalColor = Color.white;
        // Hover darkens to 86 percent and press to 70 percent; selected matches hover, and
        // disabled is 55 percent at 60 percent opacity.
        colors.highlightedColor = new Color(0.86f, 0.86f, 0.86f, 1f);
        colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
        colors.colorMultiplier = 1f;
        // A fade of 0.08 seconds makes the tint changes nearly instant.
        colors.fadeDuration = 0.08f;
        button.colors = colors;
    }
}
