/*
 * Builds a full-screen overlay canvas in code and exposes setters that a cutscene timeline calls
 * to layer a still image, film-grain noise, closing eyelids, letterbox bars, subtitles, a title, a
 * whiteout, a black fade and a skip hint. Create builds everything and hides it, Open resets the
 * layers before playback, and Close hides the canvas again. The black fade shows the larger of two
 * separately stored alphas, one from the timeline and one from the skip prompt. The noise texture
 * is generated on first use and re-offset every frame in Update. OnDestroy frees the generated
 * textures.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// エンディングカットシーン専用の画面。
/// 静止画・字幕・タイトル・目閉じ・ノイズ・フェード・スキップ案内を重ねて表示する。
/// </summary>
public class EndingCinematicView : MonoBehaviour
{
    /// <summary>
    /// Sorting order of the overlay canvas, so it draws above overlay canvases with a lower order.
    /// </summary>
    private const int SortingOrder = 400;
    private const float SubtitleSize = 34f;
    private const float SubtitleNameSize = 24f;
    private const float SubtitleWidth = 1500f;
    private const float TitleSize = 62f;
    private const float TitleSpacing = 18f;
    private const float TitleLineWidth = 520f;
    private const float HintSize = 22f;
    // 中央寄せ字幕の設定 =========================================================
    private const float CenteredSubtitleScale = 1.45f;
    /// <summary>
    /// Anchor height as a fraction of the canvas: the centered subtitle's middle sits 27% of the
    /// way up from the bottom.
    /// </summary>
    private const float CenteredSubtitleHeight = 0.27f;
    /// <summary>
    /// TextMeshPro outline width on its 0 to 1 scale; the bottom layout sets it back to 0.
    /// </summary>
    private const float CenteredOutlineWidth = 0.18f;
    /// <summary>
    /// Tint alpha multiplied onto the alpha baked into the band texture.
    /// </summary>
    private const float CenteredBandAlpha = 0.6f;
    /// <summary>
    /// Size in canvas units; the band keeps this size instead of stretching to the 1500-unit
    /// subtitle width.
    /// </summary>
    private static readonly Vector2 CenteredBandSize = new Vector2(520f, 210f);

    // 画ブレノイズ。透明地に出た粒を左右に走らせるだけで、画面を覆って暗くしない。
    private const int NoiseTextureSize = 256;
    /// <summary>
    /// The uvRect spans more than one texture width and height, so with Repeat wrapping the
    /// 256-pixel grain repeats 4.8 times across and 2.7 times down, which keeps the grains small.
    /// </summary>
    private static readonly Vector2 NoiseTiling = new Vector2(4.8f, 2.7f);

    // 目閉じ。黒幕を画面上下から閉じる。縁の影の幅。
    private const float EyelidEdge = 0.09f;
    /// <summary>
    /// Falls back to a font found in the scene when the theme gives none; stays null if no text
    /// exists, and then TextMeshPro's default is used.
    /// </summary>
    private TMP_FontAsset font;
    /// <summary>
    /// The canvas child rather than this object, so hiding it leaves this component and its Update
    /// running.
    /// </summary>
    private GameObject root;
    private RawImage image;
    private RectTransform barTop;
    private RectTransform barBottom;
    private CanvasGroup subtitleGroup;
    private RectTransform subtitleRect;
    /// <summary>
    /// Tracks the current layout so SetSubtitleLayout can return early when nothing changes.
    /// </summary>
    private bool subtitleCentered;
    private bool subtitleNarration;
    private RawImage subtitleBand;
    private Texture2D bandTexture;
    private RawImage noise;
    private Texture2D noiseTexture;
    private float noiseStrength;
    private RectTransform lidTop;
    private RectTransform lidBottom;
    private RawImage lidTopEdge;
    private RawImage lidBottomEdge;
    private Texture2D lidEdgeTexture;
    private TMP_Text subtitleName;
    private TMP_Text subtitleBody;
    private CanvasGroup titleGroup;
    private TMP_Text titleText;
    private Image fade;
    private Image white;
    private CanvasGroup hintGroup;
    private TMP_Text hintText;
    /// <summary>
    /// Starts at 1, so the screen stays fully black until the timeline lowers the fade.
    /// </summary>
    private float timelineFade = 1f;
    private float skipFade;

    // 既定の色。カタログやテーマがあればBuildで上書きする。
    private Color textColor = FallbackText;
    private Color accentColor = FallbackAccent;
    private Color narrationColor = FallbackNarration;

    /// <summary>
    /// Returns the view already hidden, so callers must call Open before it shows anything.
    /// </summary>
    public static EndingCinematicView Create(StoryCatalog catalog)
    {
        var view = new GameObject("EndingCinematicView").AddComponent<EndingCinematicView>();
        view.Build(catalog);
        view.root.SetActive(false);
        return view;
    }

    /// <summary>
    /// Sets a black, textureless background and full black fade, then zeroes every other layer so a
    /// replay starts from the same state as the first run.
    /// </summary>
    public void Open()
    {
        root.SetActive(true);
        image.texture = null;
        image.color = Color.black;
        timelineFade = 1f;
        skipFade = 0f;
        ApplyFade();
        SetLetterbox(0f);
        ClearSubtitle();
        SetSubtitleLayout(false);
        SetNoise(0f);
        SetEyelid(0f);
        SetWhite(0f);
        SetTitle(string.Empty, 0f);
        SetHint(0f);
    }

    /// <summary>
    /// Drops the shot texture reference as well as hiding, so the view does not keep the last image
    /// assigned.
    /// </summary>
    public void Close()
    {
        image.texture = null;
        root.SetActive(false);
    }

    /// <summary>単色背景（texture==null）か、静止画を表示する。</summary>
    public void SetTexture(Texture texture)
    {
        image.texture = texture;
        // RawImage multiplies the texture by its color: white shows the still unchanged, and black
        // with no texture gives a plain black background.
        image.color = texture != null ? Color.white : Color.black;
    }

    /// <summary>上下の黒帯を出す。0で消える。</summary>
    public void SetLetterbox(float ratio)
    {
        // The clamp keeps both bars together under 90% of the height; for example ratio 0.1 puts
        // the top bar's lower edge at 0.9 and the bottom bar's upper edge at 0.1.
        ratio = Mathf.Clamp(ratio, 0f, 0.45f);
        barTop.anchorMin = new Vector2(0f, 1f - ratio);
        barBottom.anchorMax = new Vector2(1f, ratio);
    }

    /// <summary>話者名が空なら名前欄を隠す。narrationで本文の色を切り替える。</summary>
    public void SetSubtitleText(string speaker, string body, bool narration)
    {
        // The name object is hidden for null or empty names, but its text is still assigned.
        var hasSpeaker = !string.IsNullOrEmpty(speaker);
        subtitleName.gameObject.SetActive(hasSpeaker);
        subtitleName.text = speaker;
        subtitleBody.text = body;
        subtitleNarration = narration;
        ApplySubtitleColor();
    }

    private static readonly Color FallbackText = new Color(0.92f, 0.93f, 0.95f, 1f);
    private static readonly Color FallbackAccent = new Color(0.94f, 0.64f, 0.23f, 1f);
    private static readonly Color FallbackNarration = new Color(0.78f, 0.86f, 0.96f, 1f);

    private void ApplySubtitleColor()
    {
        // The centered layout always uses white because it already has a black outline and a dark
        // band behind it; only the bottom layout switches between narration and normal colors.
        subtitleBody.color = subtitleCentered
            ? Color.white
            : (subtitleNarration ? narrationColor : textColor);
    }

    public void SetSubtitleAlpha(float alpha)
    {
        subtitleGroup.alpha = Mathf.Clamp01(alpha);
    }

    public void ClearSubtitle()
    {
        subtitleGroup.alpha = 0f;
    }

    /// <summary>字幕の置き場と大きさを切り替える。中央寄せでは縁取りと背景の塊を付ける。</summary>
    public void SetSubtitleLayout(bool centered)
    {
        // The null check covers calls made before Build, and matching layouts return early so
        // calling this every frame costs nothing.
        if (subtitleRect == null || subtitleCentered == centered)
        {
            return;
        }

        subtitleCentered = centered;
        // Centered layout example: the anchor is (0.5, 0.27) with a centered pivot and no offset,
        // so the box is centered 27% up the screen.
        var anchor = centered ? new Vector2(0.5f, CenteredSubtitleHeight) : new Vector2(0.5f, 0f);
        subtitleRect.anchorMin = anchor;
        subtitleRect.anchorMax = anchor;
        // In the bottom layout the pivot equals the anchor (0.5, 0), so the 150-unit box grows
        // upward from 26 units above the bottom edge.
        subtitleRect.pivot = centered ? new Vector2(0.5f, 0.5f) : anchor;
        subtitleRect.anchoredPosition = centered ? Vector2.zero : new Vector2(0f, 26f);
        // Centered text is 34 × 1.45 ≈ 49.3 points.
        subtitleBody.fontSize = centered ? SubtitleSize * CenteredSubtitleScale : SubtitleSize;
        subtitleBody.alignment = centered ? TextAlignmentOptions.Center : TextAlignmentOptions.Bottom;
        subtitleBody.outlineWidth = centered ? CenteredOutlineWidth : 0f;
        // The outline color is set in both layouts; only a non-zero width makes it visible.
        subtitleBody.outlineColor = new Color32(0, 0, 0, 255);
        subtitleBand.enabled = centered;
        ApplySubtitleColor();
    }

    /// <summary>画ブレノイズ。0で消える。strengthはそのまま不透明度なので暗くは被らない。</summary>
    public void SetNoise(float strength)
    {
        // The strength is stored before the null check so Flicker uses the latest value once noise
        // exists.
        noiseStrength = Mathf.Clamp01(strength);
        if (noise == null)
        {
            return;
        }

        // Anything at or below 0.001 counts as off, which also lets fades that end near zero hide
        // the layer.
        var lit = noiseStrength > 0.001f;
        // The texture is built once, on the first visible strength, and reused afterwards.
        if (lit && noiseTexture == null)
        {
            noiseTexture = CreateNoiseTexture();
            noise.texture = noiseTexture;
        }

        noise.enabled = lit;
        if (lit)
        {
            // Flickering here applies the new strength at once instead of waiting for the next
            // Update.
            Flicker();
        }
    }

    /// <summary>目閉じ。0=開いている、1=完全に閉じている。</summary>
    public void SetEyelid(float closed)
    {
        // Before Build runs the lids do not exist, so the call does nothing.
        if (lidTop == null)
        {
            return;
        }

        closed = Mathf.Clamp01(closed);
        var show = closed > 0.001f;
        lidTop.gameObject.SetActive(show);
        lidBottom.gameObject.SetActive(show);
        lidTopEdge.enabled = show;
        lidBottomEdge.enabled = show;
        if (!show)
        {
            return;
        }

        // Each lid closes at most 59% of the height, so at closed = 1 the two overlap by 18% in
        // the middle; at 0.5 each covers 0.295 and the top lid spans 0.705 to 1.
        var covered = closed * 0.59f;
        lidTop.anchorMin = new Vector2(0f, 1f - covered);
        lidBottom.anchorMax = new Vector2(1f, covered);
        // まぶたの縁に薄い影を付ける。
        SetAnchors(lidTopEdge.rectTransform, new Vector2(0f, 1f - covered - EyelidEdge), new Vector2(1f, 1f - covered));
        SetAnchors(lidBottomEdge.rectTransform, new Vector2(0f, covered), new Vector2(1f, covered + EyelidEdge));
    }

    /// <summary>
    /// Zeroing the offsets makes the rect match its anchor box exactly, so only the anchors decide
    /// its size.
    /// </summary>
    private static void SetAnchors(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// まぶたの影。縦64ピクセルで透明から黒へ滑らかに変える。
    /// </summary>
    private static Texture2D CreateEdgeTexture()
    {
        // A 1×64 column stretched over the edge strip, so only the vertical gradient matters.
        var texture = new Texture2D(1, 64, TextureFormat.RGBA32, false)
        {
            name = "EndingEyelidEdge",
        };
        texture.wrapMode = TextureWrapMode.Clamp;
        var colors = new Color32[64];
        for (var i = 0; i < 64; i++)
        {
            var t = i / 63f;
            // Smoothstep curve: row 0 is clear, row 63 is fully black, and row 32 (t ≈ 0.508) gets
            // alpha ≈ 131. Row 0 is the bottom row, so the unflipped strip is darkest at its top,
            // next to the top lid.
            var smooth = t * t * (3f - 2f * t);
            colors[i] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(smooth * 255f));
        }

        texture.SetPixels32(colors);
        // No mipmaps, and marking it no longer readable frees the CPU copy, so these pixels cannot
        // be read or rewritten later.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>箇所と明るさだけ打ち直す。粒の分布は作り直さない。</summary>
    private void Update()
    {
        // Runs every frame while the noise layer is enabled, giving the grain a new position and
        // brightness each frame.
        if (noise != null && noise.enabled)
        {
            Flicker();
        }
    }

    private void Flicker()
    {
        // A random start in [0, 1) with Repeat wrapping moves the grain pattern without rebuilding
        // the texture.
        noise.uvRect = new Rect(Random.value, Random.value, NoiseTiling.x, NoiseTiling.y);
        // Alpha varies between 75% and 100% of the strength; strength 0.4 gives 0.3 to 0.4 each
        // frame.
        noise.color = new Color(1f, 1f, 1f, noiseStrength * Random.Range(0.75f, 1f));
    }

    private static Texture2D CreateNoiseTexture()
    {
        var texture = new Texture2D(NoiseTextureSize, NoiseTextureSize, TextureFormat.RGBA32, false)
        {
            name = "EndingNoise",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Repeat,
        };
        // A fixed seed makes the grain pattern the same every time it is generated.
        var random = new System.Random(1022);
        var pixels = new Color32[NoiseTextureSize * NoiseTextureSize];
        for (var y = 0; y < NoiseTextureSize; y++)
        {
            // 行ごとの明るさの揺れを足してブラウン管の走査線にする。
            var lift = random.NextDouble() < 0.06 ? 60 : 0;
            for (var x = 0; x < NoiseTextureSize; x++)
            {
                // Next(0, 200) gives 0 to 199, so with the lift the value reaches at most 259 and
                // is clamped to 255.
                var v = (byte)Mathf.Clamp(random.Next(0, 200) + lift, 0, 255);
                // Alpha is brightness + 40, so every grain is at least slightly visible (alpha 40
                // to 255) and brighter grains are more opaque.
                pixels[y * NoiseTextureSize + x] = new Color32(v, v, v, (byte)Mathf.Clamp(v + 40, 0, 255));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>
    /// Textures built at runtime are not owned by any GameObject, so they are destroyed here
    /// explicitly.
    /// </summary>
    private void OnDestroy()
    {
        if (noiseTexture != null)
        {
            Destroy(noiseTexture);
        }
        if (lidEdgeTexture != null)
        {
            Destroy(lidEdgeTexture);
        }
        if (bandTexture != null)
        {
            Destroy(bandTexture);
        }
    }

    /// <summary>
    /// 明るい映像の上でも字幕が読めるようにうしろを少し暗くする。帯ではなく四辺をぼかした塊にして、
    /// 光景は残す。
    /// </summary>
    private static Texture2D CreateBandTexture()
    {
        var texture = new Texture2D(64, 32, TextureFormat.RGBA32, false)
        {
            name = "EndingSubtitleBand",
        };
        texture.wrapMode = TextureWrapMode.Clamp;
        var colors = new Color32[64 * 32];
        for (var y = 0; y < 32; y++)
        {
            // The vertical falloff uses 0.42 of each half, which gives a soft top and bottom,
            // while the horizontal 0.20 keeps a wider solid middle.
            var vertical = Bell(y / 31f, 0.42f);
            for (var x = 0; x < 64; x++)
            {
                var horizontal = Bell(x / 63f, 0.20f);
                colors[y * 64 + x] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(vertical * horizontal * 255f));
            }
        }

        texture.SetPixels32(colors);
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>1を中央に置き、端edge分でスムーズに0へ落とす。</summary>
    private static float Bell(float t, float edge)
    {
        // Distance to the nearer end, divided by edge, clamped and smoothstepped; with edge 0.2, t
        // = 0.1 gives a = 0.5 and returns 0.5, and t = 0.5 returns 1.
        var a = Mathf.Clamp01(Mathf.Min(t, 1f - t) / edge);
        return a * a * (3f - 2f * a);
    }

    /// <summary>タイトル文字と下線を出す。不透明度に合わせてわずかに拡大する。</summary>
    public void SetTitle(string text, float alpha)
    {
        // Text is written only when it changes, so per-frame calls with the same title only update
        // alpha and scale.
        if (titleText.text != text)
        {
            titleText.text = text;
        }

        titleGroup.alpha = Mathf.Clamp01(alpha);
        // Scale goes from 1 at alpha 0 to 1.03 at full alpha; the underline is a child of the same
        // object and scales too.
        titleGroup.transform.localScale = Vector3.one * (1f + 0.03f * titleGroup.alpha);
    }

    /// <summary>ホワイトアウト。黒フェードとは別に持つ。</summary>
    public void SetWhite(float alpha)
    {
        if (white == null)
        {
            return;
        }

        alpha = Mathf.Clamp01(alpha);
        // The image is disabled near zero so a fully clear overlay is not drawn.
        white.enabled = alpha > 0.001f;
        white.color = new Color(1f, 1f, 1f, alpha);
    }

    /// <summary>タイムラインから駆動する黒フェード。</summary>
    public void SetFade(float alpha)
    {
        // Stores only the timeline half of the fade; ApplyFade combines it with the skip fade.
        timelineFade = Mathf.Clamp01(alpha);
        ApplyFade();
    }

    // タイムラインのフェードとスキップの暗転は、大きい方を使って合成する。
    /// <summary>スキップ確認中の暗転。タイムラインのフェードとは独立に重ねる</summary>
    public void SetSkipFade(float alpha)
    {
        // Skip darkening is kept separate so releasing it leaves the timeline's fade as it was.
        skipFade = Mathf.Clamp01(alpha);
        ApplyFade();
    }

    public void SetHint(float alpha)
    {
        hintGroup.alpha = Mathf.Clamp01(alpha);
    }

    public void SetHintText(string text)
    {
        hintText.text = text;
    }

    private void ApplyFade()
    {
        // Example: timeline 0.3 and skip 0.8 give 0.8, and dropping skip to 0 returns the screen
        // to 0.3.
        fade.color = new Color(0f, 0f, 0f, Mathf.Max(timelineFade, skipFade));
    }

    private void Build(StoryCatalog catalog)
    {
        // With no catalog, the theme is null and every fallback below is used.
        var theme = catalog != null ? catalog.UiTheme : null;
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            // カタログ未指定でも画面のフォントを使う。豆腐化を避ける最後の保険。
            var anyText = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (anyText != null)
            {
                font = anyText.font;
            }
        }

        // The theme colors replace the defaults only when a theme exists; otherwise the fallback
        // colors remain.
        if (theme != null)
        {
            textColor = theme.TextColor;
            accentColor = theme.AccentColor;
        }

        if (catalog != null)
        {
            narrationColor = catalog.NarrationColor;
        }

        var canvasObject = new GameObject("Canvas",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        var canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());
        // All layers are children of this canvas in creation order, so later children draw on top.
        root = canvasObject;

        // 一番後ろは常に黒。
        var back = UiRuntimeKit.CreateImage("Back", canvasObject.transform, null, Color.black);
        UiRuntimeKit.Stretch(back.rectTransform);

        var shotObject = new GameObject("Shot", typeof(RectTransform), typeof(RawImage));
        shotObject.transform.SetParent(canvasObject.transform, false);
        image = shotObject.GetComponent<RawImage>();
        image.raycastTarget = false;
        UiRuntimeKit.Stretch(image.rectTransform);

        var noiseObject = new GameObject("Noise", typeof(RectTransform), typeof(RawImage));
        noiseObject.transform.SetParent(canvasObject.transform, false);
        noise = noiseObject.GetComponent<RawImage>();
        noise.raycastTarget = false;
        noise.enabled = false;
        UiRuntimeKit.Stretch(noise.rectTransform);

        // Created before CreateEdge, which reads this field for both shadow strips.
        lidEdgeTexture = CreateEdgeTexture();
        lidTop = UiRuntimeKit.CreateImage("LidTop", canvasObject.transform, null, Color.black, false).rectTransform;
        // The lids start with zero height at their screen edges; SetEyelid moves their inner
        // anchor.
        SetAnchors(lidTop, new Vector2(0f, 1f), Vector2.one);
        lidBottom = UiRuntimeKit.CreateImage("LidBottom", canvasObject.transform, null, Color.black, false).rectTransform;
        SetAnchors(lidBottom, Vector2.zero, new Vector2(1f, 0f));
        // 上下の縁は同じテクスチャを裏返して当てる。
        lidTopEdge = CreateEdge("LidTopEdge", canvasObject.transform, false);
        lidBottomEdge = CreateEdge("LidBottomEdge", canvasObject.transform, true);
        lidTop.gameObject.SetActive(false);
        lidBottom.gameObject.SetActive(false);

        // The bars start with zero height; SetLetterbox widens them by moving one anchor.
        var topBar = UiRuntimeKit.CreateImage("BarTop", canvasObject.transform, null, Color.black, false);
        barTop = topBar.rectTransform;
        barTop.anchorMin = new Vector2(0f, 1f);
        barTop.anchorMax = Vector2.one;
        barTop.offsetMin = Vector2.zero;
        barTop.offsetMax = Vector2.zero;
        var bottomBar = UiRuntimeKit.CreateImage("BarBottom", canvasObject.transform, null, Color.black, false);
        barBottom = bottomBar.rectTransform;
        barBottom.anchorMin = Vector2.zero;
        barBottom.anchorMax = new Vector2(1f, 0f);
        barBottom.offsetMin = Vector2.zero;
        barBottom.offsetMax = Vector2.zero;

        var subtitleObject = new GameObject("Subtitle",
            typeof(RectTransform), typeof(CanvasGroup));
        subtitleObject.transform.SetParent(canvasObject.transform, false);
        subtitleGroup = subtitleObject.GetComponent<CanvasGroup>();
        subtitleGroup.blocksRaycasts = false;
        // The subtitle box is 1500×150, bottom-centered, 26 units above the screen bottom.
        subtitleRect = (RectTransform)subtitleObject.transform;
        subtitleRect.anchorMin = new Vector2(0.5f, 0f);
        subtitleRect.anchorMax = new Vector2(0.5f, 0f);
        subtitleRect.pivot = new Vector2(0.5f, 0f);
        subtitleRect.sizeDelta = new Vector2(SubtitleWidth, 150f);
        subtitleRect.anchoredPosition = new Vector2(0f, 26f);

        var bandObject = new GameObject("Band", typeof(RectTransform), typeof(RawImage));
        bandObject.transform.SetParent(subtitleObject.transform, false);
        subtitleBand = bandObject.GetComponent<RawImage>();
        subtitleBand.raycastTarget = false;
        bandTexture = CreateBandTexture();
        subtitleBand.texture = bandTexture;
        subtitleBand.color = new Color(1f, 1f, 1f, CenteredBandAlpha);
        subtitleBand.enabled = false;
        // The band is anchored to the subtitle box's bottom edge at a fixed 520×210 size, centered
        // 48 units up, and is only enabled in the centered layout.
        SetRect(subtitleBand.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(0.5f, 0.5f), CenteredBandSize, new Vector2(0f, 48f));

        // The body starts in the normal text color; ApplySubtitleColor replaces it whenever text
        // or layout changes.
        subtitleBody = CreateText("Body", subtitleObject.transform, SubtitleSize, textColor);
        SetRect(subtitleBody.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(0.5f, 0f), new Vector2(0f, 96f), Vector2.zero);
        subtitleBody.alignment = TextAlignmentOptions.Bottom;
        subtitleName = CreateText("Name", subtitleObject.transform, SubtitleNameSize, accentColor);
        // The name sits 100 units up, just above the body's 96-unit-high area, and is colored with
        // the accent color.
        SetRect(subtitleName.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(0.5f, 0f), new Vector2(0f, 32f), new Vector2(0f, 100f));
        subtitleName.alignment = TextAlignmentOptions.Bottom;
        subtitleName.characterSpacing = 8f;

        var titleObject = new GameObject("Title",
            typeof(RectTransform), typeof(CanvasGroup));
        titleObject.transform.SetParent(canvasObject.transform, false);
        titleGroup = titleObject.GetComponent<CanvasGroup>();
        titleGroup.blocksRaycasts = false;
        var titleRect = (RectTransform)titleObject.transform;
        titleRect.anchorMin = new Vector2(0.5f, 0.5f);
        titleRect.anchorMax = new Vector2(0.5f, 0.5f);
        titleRect.sizeDelta = new Vector2(1600f, 220f);
        titleText = CreateText("Text", titleObject.transform, TitleSize, textColor);
        SetRect(titleText.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        titleText.characterSpacing = TitleSpacing;
        // The underline uses the accent color and sits 62 units below the title's center.
        var line = UiRuntimeKit.CreateImage("Line", titleObject.transform, null, accentColor, false);
        SetRect(line.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), new Vector2(TitleLineWidth, 2f), new Vector2(0f, -62f));

        // White is created before Fade, so the black fade draws over a whiteout.
        white = UiRuntimeKit.CreateImage("White", canvasObject.transform, null, Color.white, false);
        UiRuntimeKit.Stretch(white.rectTransform);
        white.raycastTarget = false;
        white.enabled = false;

        fade = UiRuntimeKit.CreateImage("Fade", canvasObject.transform, null, Color.black, false);
        UiRuntimeKit.Stretch(fade.rectTransform);
        fade.raycastTarget = false;

        // タイトルは暗転より後（上）に描く。
        titleObject.transform.SetAsLastSibling();

        // Created after the title was moved to the end, so the hint is the last child and draws
        // above the fade and the title.
        var hintObject = new GameObject("Hint",
            typeof(RectTransform), typeof(CanvasGroup));
        hintObject.transform.SetParent(canvasObject.transform, false);
        hintGroup = hintObject.GetComponent<CanvasGroup>();
        hintGroup.blocksRaycasts = false;
        SetRect((RectTransform)hintObject.transform, new Vector2(1f, 0f), new Vector2(1f, 0f),
            new Vector2(1f, 0f), new Vector2(360f, 40f), new Vector2(-40f, 30f));
        // The hint uses the text color at 70% alpha.
        hintText = CreateText("Text", hintObject.transform, HintSize, UiRuntimeKit.WithAlpha(textColor, 0.7f));
        SetRect(hintText.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        hintText.alignment = TextAlignmentOptions.Right;
    }

    private RawImage CreateEdge(string name, Transform parent, bool flip)
    {
        var edgeObject = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        edgeObject.transform.SetParent(parent, false);
        var edge = edgeObject.GetComponent<RawImage>();
        edge.texture = lidEdgeTexture;
        // A negative-height uvRect mirrors the texture vertically, so the bottom strip is darkest
        // at its top, next to the bottom lid.
        edge.uvRect = flip ? new Rect(0f, 1f, 1f, -1f) : new Rect(0f, 0f, 1f, 1f);
        edge.raycastTarget = false;
        edge.enabled = false;
        return edge;
    }

    /// <summary>受け取った色でそのまま作る。</summary>
    private TMP_Text CreateText(string name, Transform parent, float size, Color color)
    {
        var textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        var text = textObject.GetComponent<TextMeshProUGUI>();
        // Without a font the component keeps TextMeshPro's default font.
        if (font != null)
        {
            text.font = font;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Sets anchors, pivot, size and position in one call; with equal anchors the size is the
    /// absolute size.
    /// </summary>
    private static void SetRect(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax,
        Vector2 pivot, Vector2 size, Vector2 position)
    {
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }
}
