/*
 * Opens a modal on its own overlay canvas that replays a scripted talk as chat bubbles, typed out
 * one character at a time. Open records the close callback, resets the bubbles, shows the canvas
 * and starts PlayRoutine. For each talk line, PlayRoutine shows a blinking typing label and waits.
 * It then splits the localized text with Parse and types it into a new bubble, deleting erase
 * segments again, and may finally replace the bubble with a recalled notice. Every text change
 * goes through SetBubbleText, which resizes the bubble and calls Relayout to restack and scroll
 * all bubbles. Close can interrupt this at any point. Every wait runs four times faster while the
 * left mouse button is held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// 初回ねこまんまイベント後、ソード先生からプレイヤー宛に届くメッセージを開くモーダル。<br/>
/// 先生のチャット画面を模した UI に、文章を1行ずつ
/// 入力するように流す（誤入力はバックスペースで消して打ち直す体で、創作台帳の書き換え演出と同じ作法）。
/// 演出用マーク — <c>{消:…}</c> = その場で消して打ち直す／<c>{間}</c> = 短い沈黙／<c>{取消}</c> = 消す側の送信取り消し。<br/>
/// 名前は <see cref="HomeMessageNotice"/>（通知チップ）と対になる。
/// </summary>
public class HomeMessageWindow : MonoBehaviour
{
    private static readonly Vector2 PanelSize = new Vector2(880f, 640f);
    private const float Padding = 28f;
    private const float HeaderHeight = 84f;
    private const float FooterHeight = 96f;
    private const float BubbleMaxWidth = 640f;
    private const float BubblePadding = 16f;
    private const float BubbleGap = 14f;
    private const float BodyFontSize = 27f;
    private const float DraftAlpha = 0.45f;   // 入力中／消去中に淡く見せる下書き表示
    private const float FastScale = 4f;       // クリック長押しで早送り（創作台帳と同じ作法）
    private const float EraseHold = 0.7f;     // 打ち直し前に消す箇所を見せる間
    private const float RecallDelay = 1.4f;   // 直した言葉を読ませてから取り消す

    private static readonly Color FallbackPanel = new Color(0.08f, 0.09f, 0.10f, 0.97f);
    private static readonly Color FallbackAccent = new Color(1f, 0.72f, 0.25f, 1f);
    private static readonly Color FallbackText = new Color(0.95f, 0.93f, 0.90f, 1f);
    private static readonly Color FallbackSub = new Color(0.62f, 0.62f, 0.60f, 1f);
    private static readonly Color FallbackBubble = new Color(0.17f, 0.18f, 0.20f, 1f);

    /// <summary>
    /// One sorting order lies between the notice chip and the higher modal band, so this window
    /// covers the chip.
    /// </summary>
    private const int SortingOrder = 386;  // 通知(384)やモーダル帯(400〜)より上
    private const string ErasePrefix = "{消:";
    private const string PauseMark = "{間}";
    private const string RecallMark = "{取消}";
    private const float TypingBlinkPeriod = 1.1f;  // 「…入力中」の明滅の1周期（秒）

    private UiTheme theme;
    private TMP_FontAsset font;
    private GameObject root;
    private TMP_Text nameLabel;
    private TMP_Text typingLabel;
    private RectTransform content;
    /// <summary>
    /// Display order of the bubbles, top to bottom; Relayout stacks them in exactly this order.
    /// </summary>
    private readonly List<GameObject> bubbles = new List<GameObject>();
    private float contentHeight;
    private Action onClosed;
    /// <summary>
    /// Holds the running playback so Close can stop it; it is null once playback has finished.
    /// </summary>
    private Coroutine routine;
    /// <summary>
    /// Gates the blink in Update, so typingLabel's alpha is only animated while the label is shown.
    /// </summary>
    private bool typingVisible;

    /// <summary>
    /// False until Build has assigned root, and false whenever the canvas is hidden.
    /// </summary>
    public bool IsOpen => root != null && root.activeSelf;

    /// <summary>
    /// ホーム UI の末尾に1つ作る（親Transformはホーム画面と共有されるcanvasRoot）。
    /// テーマとフォントはホーム側と揃えて渡す。初期は非表示。
    /// </summary>
    public static HomeMessageWindow Create(Transform parent, UiTheme theme, TMP_FontAsset font)
    {
        HomeMessageWindow window = new GameObject("HomeMessageWindow").AddComponent<HomeMessageWindow>();
        window.transform.SetParent(parent, false);
        window.theme = theme;
        // An explicit font wins; otherwise the theme's font is used. With neither, CreateText
        // keeps the TMP default font.
        window.font = font != null ? font : (theme != null ? theme.Font : null);
        window.Build();
        window.root.SetActive(false);
        return window;
    }

    /// <summary>
    /// 開く。閉じると呼ばれるコールバックで、ここでフラグを落として
    /// 台帳／ホームへ戻すのが呼び出し側の作法。
    /// </summary>
    public void Open(UnitData unit, HomeChatterTalk talk, HomeLifeData life, Action closed)
    {
        onClosed = closed;
        nameLabel.text = Loc.GetDisplayName(unit);
        // Bubbles from an earlier opening are removed before the canvas is shown, so each Open
        // replays from an empty view.
        ClearBubbles();

        root.SetActive(true);
        routine = StartCoroutine(PlayRoutine(unit, talk, life));
    }

    private void Close()
    {
        if (routine != null)
        {
            // The coroutine runs on this always-active component, not on the hidden canvas.
            // Without stopping it, typing would continue after the window closes.
            StopCoroutine(routine);
            routine = null;
        }
        root.SetActive(false);
        Action callback = onClosed;
        // The field is cleared before invoking the callback. If the callback reopens the window,
        // the new callback set by Open is kept.
        onClosed = null;
        callback?.Invoke();
    }

    private void Update()
    {
        if (!typingVisible || typingLabel == null)
        {
            return;
        }
        // 「…入力中」をゆっくり明滅させ、先生が文面を仕上げている気配を出す。
        float phase = 0.5f + (0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / TypingBlinkPeriod));
        // The label's alpha swings between 0.35 and 1 over a 1.1 s period.
        typingLabel.alpha = Mathf.Lerp(0.35f, 1f, phase);
    }

    private IEnumerator PlayRoutine(UnitData unit, HomeChatterTalk talk, HomeLifeData life)
    {
        string typing = Loc.Get("home_message.typing", Loc.GetDisplayName(unit));
        for (int i = 0; i < talk.Lines.Length; i++)
        {
            // 文面を作る（間置き）。直前の沈黙とは分けて、これは送るまでの時間。
            SetTyping(true, typing);
            yield return Wait(i == 0 ? life.MessageLineGap * 0.6f : life.MessageLineGap);

            // 先生の発言1回ぶんが1つの尾付きの吹き出しになる。
            string rendered = Loc.GetStory(talk.Lines[i].TextKey);
            // A recall mark anywhere in the line flags the whole bubble, and the mark itself is
            // stripped so it is never typed.
            bool recall = rendered.Contains(RecallMark);
            rendered = rendered.Replace(RecallMark, string.Empty);
            TMP_Text bubble = AddBubble();
            SetBubbleDraft(bubble, true);

            // One buffer spans all segments of the line. An erase segment removes exactly as many
            // characters from its end as it just appended.
            StringBuilder shown = new StringBuilder();
            foreach ((string text, bool erase, bool pause) in Parse(rendered))
            {
                if (pause)
                {
                    yield return Wait(life.MessagePause);
                    continue;
                }
                foreach (char ch in text)
                {
                    shown.Append(ch);
                    SetBubbleText(bubble, shown.ToString());
                    // The delay per character is the reciprocal of the type speed; at a speed of
                    // 20, each character takes 0.05 s.
                    yield return Wait(1f / life.MessageTypeSpeed);
                }
                if (erase)
                {
                    // いったん消す箇所を見せてから、同じ速さで消し込む。
                    yield return Wait(EraseHold);
                    // Example: an erase segment "abc" types a, b, c, holds 0.7 s, then deletes 3
                    // characters at the delete speed, leaving the text as it was before it.
                    for (int j = 0; j < text.Length; j++)
                    {
                        shown.Length--;
                        SetBubbleText(bubble, shown.ToString());
                        yield return Wait(1f / life.MessageDeleteSpeed);
                    }
                }
            }

            // 送り終えた言葉は色を戻して読ませる。
            SetTyping(false, typing);
            SetBubbleDraft(bubble, false);

            if (recall)
            {
                // やっぱり無し：少し間を置いてから、そのメッセージを取り消す（痕跡だけ残す）。
                yield return Wait(RecallDelay);
                SetBubbleRecalled(bubble);
            }
        }
        // Also hides the label when the talk has no lines and the loop never runs.
        SetTyping(false, typing);
        // Marks playback finished, so a later Close has nothing to stop.
        routine = null;
    }

    /// <summary>
    /// 原稿テキストをセグメント列（入力文字／消し文字／沈黙）に戻す。
    /// </summary>
    private static List<(string text, bool erase, bool pause)> Parse(string source)
    {
        // Example: "A{間}B{消:C}D" yields ("A", plain), (empty, pause), ("B", plain), ("C", erase),
        // ("D", plain). An empty source yields an empty list.
        var segments = new List<(string, bool, bool)>();
        int cursor = 0;
        while (cursor < source.Length)
        {
            int erase = source.IndexOf(ErasePrefix, cursor, StringComparison.Ordinal);
            int pause = source.IndexOf(PauseMark, cursor, StringComparison.Ordinal);
            // Picks whichever mark starts earlier, or -1 when neither is found. The two marks
            // differ in their second character, so they never start at the same index.
            int next = erase < 0 ? pause : (pause < 0 ? erase : Mathf.Min(erase, pause));
            if (next < 0)
            {
                // Everything after the last mark is emitted as plain text.
                segments.Add((source.Substring(cursor), false, false));
                break;
            }
            if (next > cursor)
            {
                segments.Add((source.Substring(cursor, next - cursor), false, false));
            }
            if (next == pause)
            {
                // A pause carries no text; PlayRoutine only waits on it.
                segments.Add((string.Empty, false, true));
                cursor = next + PauseMark.Length;
                continue;
            }
            // The first closing brace after the prefix ends the erase segment, so the erase text
            // cannot contain a closing brace.
            int end = source.IndexOf('}', next);
            if (end < 0)
            {
                // An erase prefix with no closing brace is kept as literal plain text, prefix
                // included, up to the end.
                segments.Add((source.Substring(next), false, false));
                break;
            }
            segments.Add((source.Substring(next + ErasePrefix.Length, end - next - ErasePrefix.Length),
                true, false));
            cursor = end + 1;
        }
        return segments;
    }

    /// <summary>
    /// 早送り対応のウェイト（創作台帳と同じ作法：長押しで FastScale 倍速）。
    /// </summary>
    private static IEnumerator Wait(float seconds)
    {
        float remaining = seconds;
        while (remaining > 0f)
        {
            Mouse mouse = Mouse.current;
            bool fast = mouse != null && mouse.leftButton.isPressed;
            // Holding the button drains time four times faster: a 0.7 s hold passes in about 0.175
            // s. Unscaled delta keeps waits moving when the time scale is 0, and a missing mouse
            // means normal speed.
            remaining -= Time.unscaledDeltaTime * (fast ? FastScale : 1f);
            // Each pass yields one frame, so any positive wait lasts at least one frame. A zero or
            // negative wait returns at once.
            yield return null;
        }
    }

    private void SetTyping(bool visible, string text)
    {
        typingVisible = visible;
        typingLabel.text = text;
        // The text is set even when hiding; Update only animates alpha while the flag is set.
        typingLabel.gameObject.SetActive(visible);
    }

    private TMP_Text AddBubble()
    {
        Image box = UiRuntimeKit.CreateImage("Bubble", content, theme != null ? theme.PanelSprite : null,
            theme != null ? theme.PanelLightColor : FallbackBubble, false);
        box.type = Image.Type.Sliced;
        RectTransform boxRect = box.rectTransform;
        // Bubbles hang from the content's top-left corner; Relayout sets their vertical position.
        boxRect.anchorMin = boxRect.anchorMax = new Vector2(0f, 1f);
        boxRect.pivot = new Vector2(0f, 1f);

        TMP_Text text = CreateText("Text", box.transform, BodyFontSize,
            theme != null ? theme.TextColor : FallbackText, TextAlignmentOptions.TopLeft);
        text.textWrappingMode = TextWrappingModes.Normal;
        RectTransform textRect = text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(BubblePadding, BubblePadding);
        // The text fills the bubble minus 16 on every side, matching the padding added back in
        // SetBubbleText.
        textRect.offsetMax = new Vector2(-BubblePadding, -BubblePadding);

        // The bubble is listed before its first sizing, so the Relayout triggered next already
        // places it.
        bubbles.Add(box.gameObject);
        SetBubbleText(text, string.Empty);
        return text;
    }

    private void SetBubbleText(TMP_Text text, string value)
    {
        // An empty value is replaced by a single space before measuring, so the size comes from
        // one space rather than an empty string.
        text.text = value.Length > 0 ? value : " ";
        // Measured at the maximum wrap width of 640 - 32 = 608, so long text wraps and grows in
        // height instead of width.
        Vector2 preferred = text.GetPreferredValues(text.text, BubbleMaxWidth - (BubblePadding * 2f), 0f);
        RectTransform boxRect = (RectTransform)text.transform.parent;
        // Width is capped at 640. A 200-wide line gives 200 + 32 + 4 = 236, and height is the
        // measured height plus 32.
        boxRect.sizeDelta = new Vector2(Mathf.Min(BubbleMaxWidth, preferred.x + (BubblePadding * 2f) + 4f),
            preferred.y + (BubblePadding * 2f));
        Relayout();
    }

    private void SetBubbleDraft(TMP_Text text, bool draft)
    {
        // The CanvasGroup is added on first use and reused afterwards. Its alpha dims the
        // background and the text together.
        CanvasGroup group = text.transform.parent.GetComponent<CanvasGroup>();
        if (group == null)
        {
            group = text.transform.parent.gameObject.AddComponent<CanvasGroup>();
        }
        group.alpha = draft ? DraftAlpha : 1f;
    }

    private void SetBubbleRecalled(TMP_Text text)
    {
        text.fontStyle = FontStyles.Italic;
        text.color = theme != null ? theme.SubTextColor : FallbackSub;
        Image box = text.transform.parent.GetComponent<Image>();
        if (box != null)
        {
            // Only the background alpha is lowered to 0.35; its colour stays. The CanvasGroup was
            // already set back to full alpha before a recall.
            box.color = UiRuntimeKit.WithAlpha(box.color, 0.35f);
        }
        // Resizing through SetBubbleText lets the bubble shrink or grow to fit the shorter notice
        // and restacks the bubbles below.
        SetBubbleText(text, Loc.Get("home_message.recalled"));
    }

    /// <summary>
    /// 吹き出しを上から順に並べ直す（追加・書き換え・取り消しのたびに呼ぶ）。
    /// </summary>
    private void Relayout()
    {
        float cursor = 0f;
        foreach (GameObject box in bubbles)
        {
            RectTransform rect = (RectTransform)box.transform;
            rect.anchoredPosition = new Vector2(0f, -cursor);
            // Example: heights 60 and 100 give positions 0 and -74, and a total of 60 + 14 + 100 +
            // 14 = 188, trailing gap included.
            cursor += rect.sizeDelta.y + BubbleGap;
        }
        contentHeight = cursor;

        // 入りきらない分は下へ送り、新しい発言が見えるようにする。
        float viewport = ((RectTransform)content.parent).rect.height;
        content.anchoredPosition = new Vector2(0f, Mathf.Max(0f, contentHeight - viewport));
    }

    private void ClearBubbles()
    {
        foreach (GameObject box in bubbles)
        {
            // Destroy only takes effect later in the frame, but the list is cleared at once, so
            // Relayout never sees these bubbles.
            Destroy(box);
        }
        bubbles.Clear();
        contentHeight = 0f;
        if (content != null)
        {
            content.anchoredPosition = Vector2.zero;
        }
    }

    private void Build()
    {
        Color accent = theme != null ? theme.AccentColor : FallbackAccent;

        GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());
        root = canvasObject;

        // 背景帯（押しても何も起きない）。
        Image shade = UiRuntimeKit.CreateImage("Shade", canvasObject.transform, null, new Color(0f, 0f, 0f, 0.50f), true);
        UiRuntimeKit.Stretch(shade.rectTransform, 0f);

        Image panel = UiRuntimeKit.CreateImage("Panel", canvasObject.transform, null,
            theme != null ? theme.InstrumentPanelColor : FallbackPanel, true);
        UiRuntimeKit.StyleInstrumentPanel(panel, theme, true, -1f);
        panel.rectTransform.sizeDelta = PanelSize;
        Transform panelTransform = panel.transform;

        TMP_Text tag = CreateText("Tag", panelTransform, 20f, accent, TextAlignmentOptions.MidlineLeft);
        tag.text = Loc.Get("home_message.header");
        UiRuntimeKit.StyleInstrumentTag(tag, theme);
        // Header rows: the tag starts at y -28 and the name spans -54 to -98. The divider sits at
        // -112, and the body begins below it at -128.
        Place(tag.rectTransform, new Vector2(Padding, -28f), new Vector2(PanelSize.x - (Padding * 2f), 26f));

        nameLabel = CreateText("Name", panelTransform, 34f,
            theme != null ? theme.TextColor : FallbackText, TextAlignmentOptions.MidlineLeft);
        nameLabel.fontStyle = FontStyles.Bold;
        Place(nameLabel.rectTransform, new Vector2(Padding, -54f), new Vector2(PanelSize.x - (Padding * 2f), 44f));

        UiRuntimeKit.CreateLine("Divider", panelTransform, new Vector2(Padding, -(HeaderHeight + 28f)),
            new Vector2(PanelSize.x - (Padding * 2f), 1f),
            UiRuntimeKit.WithAlpha(accent, 0.40f)).raycastTarget = false;

        // 吹き出しの領域（フッター以外）。RectMask2D でいくら下へ送っても領域外へはみ出さない。
        GameObject bodyObject = new GameObject("Body", typeof(RectTransform), typeof(RectMask2D));
        bodyObject.transform.SetParent(panelTransform, false);
        RectTransform body = (RectTransform)bodyObject.transform;
        body.anchorMin = Vector2.zero;
        body.anchorMax = Vector2.one;
        // The bottom 96 units are left for the footer, where the typing label spans y 40 to 72 and
        // the close button spans 28 to 84.
        body.offsetMin = new Vector2(Padding, FooterHeight);
        body.offsetMax = new Vector2(-Padding, -(HeaderHeight + 44f));

        GameObject contentObject = new GameObject("Content", typeof(RectTransform));
        contentObject.transform.SetParent(body, false);
        content = (RectTransform)contentObject.transform;
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        // Anchored across the body's width with zero size delta, so its width equals the body's
        // and bubbles hang from its top edge.
        content.sizeDelta = Vector2.zero;

        typingLabel = CreateText("Typing", panelTransform, 22f, accent, TextAlignmentOptions.MidlineLeft);
        RectTransform typingRect = typingLabel.rectTransform;
        typingRect.anchorMin = typingRect.anchorMax = new Vector2(0f, 0f);
        typingRect.pivot = new Vector2(0f, 0f);
        typingRect.anchoredPosition = new Vector2(Padding, 40f);
        // 60 % of the panel width (528), which leaves the right side to the close button.
        typingRect.sizeDelta = new Vector2(PanelSize.x * 0.6f, 32f);
        typingLabel.gameObject.SetActive(false);

        // 閉じる（いつでも閉じられる。進行の邪魔をしない）。
        Image close = UiRuntimeKit.CreateImage("CloseButton", panelTransform, null,
            theme != null ? theme.PanelLightColor : FallbackBubble, true);
        Button closeButton = close.gameObject.AddComponent<Button>();
        closeButton.targetGraphic = close;
        close.gameObject.AddComponent<UiClickSound>();
        UiRuntimeKit.StyleButton(closeButton, close, theme);
        RectTransform closeRect = close.rectTransform;
        closeRect.anchorMin = new Vector2(1f, 0f);
        closeRect.anchorMax = new Vector2(1f, 0f);
        closeRect.pivot = new Vector2(1f, 0f);
        closeRect.anchoredPosition = new Vector2(-Padding, Padding);
        closeRect.sizeDelta = new Vector2(200f, 56f);
        TMP_Text closeText = CreateText("Label", close.transform, 26f,
            theme != null ? theme.TextColor : FallbackText, TextAlignmentOptions.Center);
        closeText.text = Loc.Get("home_message.close");
        closeText.fontStyle = FontStyles.Bold;
        UiRuntimeKit.Stretch(closeText.rectTransform, 0f);
        closeText.transform.SetAsLastSibling();  // 背景より上に出す
        // The button stays active during playback, so Close can cut it short at any character.
        closeButton.onClick.AddListener(Close);
    }

    /// <summary>
    /// Unlike the chip's helper, it sets no wrapping or overflow mode here; AddBubble turns
    /// wrapping on for bubble text itself.
    /// </summary>
    private TMP_Text CreateText(string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Same top-left pinning as the chip: offsets are measured from the panel's top-left corner,
    /// with negative y going downward.
    /// </summary>
    private static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
