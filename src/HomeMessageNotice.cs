/*
 * Shows a small clickable notice chip on its own overlay canvas and runs a stored callback once
 * when it is clicked. Create builds the chip and hides it. Show sets the sender line and callback
 * and reveals it. SetVisible only toggles the chip while a callback is pending. Hide clears the
 * callback and conceals it. A click takes the callback, hides the chip, then invokes it. While the
 * chip is shown, Update pulses the glow frame's alpha on unscaled time.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ホームの着信通知。ソード先生からメール／メッセージが届いたときに現れ、
/// タップすると開封（開く）モーダルを起動する。<br/>
/// 発端は2つある：カジ部突入メール（<see cref="SetVisible"/> でボタンの有無に連動）
/// と、初回ねこまんまイベント後のプレイヤーへのメッセージ（<see cref="Show"/> で非表示状態から発光しながら出現）。
/// いずれも開封すると既読として消える。名前は <see cref="HomeMessageWindow"/>（開封モーダル）と対になる。
/// </summary>
public class HomeMessageNotice : MonoBehaviour
{
    /// <summary>
    /// The chip box is anchored and pivoted at its parent canvas's top-right corner, so this size
    /// is laid out from there. Its inner layout also derives from it: the bar is 84 - 24 = 60 tall
    /// and both text rows are 320 - 44 = 276 wide.
    /// </summary>
    private static readonly Vector2 Size = new Vector2(320f, 84f);
    /// <summary>
    /// This offset is measured from the canvas's top-right corner: 704 units left and 596 down,
    /// because the pivot is also top-right.
    /// </summary>
    private static readonly Vector2 Position = new Vector2(-704f, -596f);

    private static readonly Color FallbackPanel = new Color(0.10f, 0.11f, 0.12f, 0.95f);
    private static readonly Color FallbackAccent = new Color(1f, 0.72f, 0.25f, 1f);
    private static readonly Color FallbackText = new Color(0.95f, 0.93f, 0.9f, 1f);

    private const int SortingOrder = 384;  // HUD(192) よりは上、ジャーナル(400)・モーダル帯(400〜) よりは下
    private const float PulsePeriod = 1.4f;  // 発光の1周期（秒）
    /// <summary>
    /// Floor of the pulse, so the glow alpha swings between 0.25 and 1 and never fully disappears.
    /// </summary>
    private const float GlowMinAlpha = 0.25f;

    private GameObject root;
    private Image glow;
    private TMP_Text senderLabel;
    private Color accent;
    /// <summary>
    /// Besides being the click handler, a non-null value marks the chip as pending. SetVisible
    /// refuses to reveal it once this is cleared.
    /// </summary>
    private Action onClick;

    /// <summary>
    /// ホーム UI の末尾に1つ作る（親Transformはホーム画面と共有されるcanvasRoot）。
    /// 通常の通知は送り主ごとに名前が変わるため、1行目に「メッセージ」、
    /// 2行目（<see cref="senderLabel"/>）に送り主名を出す2行構成。初期は非表示。
    /// </summary>
    public static HomeMessageNotice Create(Transform parent, UiTheme theme, TMP_FontAsset font)
    {
        HomeMessageNotice notice = new GameObject("HomeMessageNotice")
            .AddComponent<HomeMessageNotice>();
        notice.transform.SetParent(parent, false);
        notice.Build(theme, font);
        // Only the child canvas is hidden; the component's own GameObject stays active, so Update
        // keeps running and checks root.activeSelf each frame.
        notice.root.SetActive(false);
        return notice;
    }

    /// <summary>
    /// 案内メッセージを表示する。
    /// </summary>
    public void Show(string sender, Action clicked)
    {
        // The sender name is passed as the format argument of the localized line, which replaces
        // whatever sender was shown before.
        senderLabel.text = Loc.Get("home_message.from", sender);
        onClick = clicked;
        root.SetActive(true);
    }

    /// <summary>カジ部突入メールの表示・非表示。押せる状態のときだけ反映する。</summary>
    public void SetVisible(bool visible)
    {
        // When nothing is pending (never shown, or already clicked or hidden), visibility requests
        // are ignored, so an opened message does not come back.
        if (onClick != null)
        {
            // 未読が残っている間は、離れていてもこの通知で開けるようにしておく。
            root.SetActive(visible);
        }
    }

    /// <summary>閉じる／消えるときは非表示に戻す。押せる状態も解除する。</summary>
    public void Hide()
    {
        onClick = null;
        root.SetActive(false);
    }

    private void Update()
    {
        if (!root.activeSelf)
        {
            return;
        }
        // The sine is mapped from -1..1 to 0..1 with a 1.4 s period. At t = 0.35 s the phase is 1
        // and alpha is 1; at t = 1.05 s the phase is 0 and alpha is 0.25. Unscaled time keeps it
        // pulsing even when the time scale is 0.
        float phase = 0.5f + (0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / PulsePeriod));
        glow.color = UiRuntimeKit.WithAlpha(accent, Mathf.Lerp(GlowMinAlpha, 1f, phase));
    }

    private void HandleClick()
    {
        // The callback is copied first because Hide nulls onClick. Invoking it after hiding also
        // lets the callback call Show again without being undone.
        Action callback = onClick;
        Hide();
        callback?.Invoke();
    }

    private void Build(UiTheme theme, TMP_FontAsset font)
    {
        accent = theme != null ? theme.AccentColor : FallbackAccent;
        Color text = theme != null ? theme.TextColor : FallbackText;

        // A separate overlay canvas gives the chip its own sorting order, independent of the
        // parent it is attached to.
        GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());
        // root is the canvas, so every show or hide toggles the whole chip in one call.
        root = canvasObject;

        Image box = UiRuntimeKit.CreateImage("Box", canvasObject.transform, null,
            theme != null ? theme.InstrumentPanelColor : FallbackPanel, true);
        // Without a theme, the box falls back to the fallback panel colour set above.
        UiRuntimeKit.StyleInstrumentPanel(box, theme, true, -1f);
        RectTransform boxRect = box.rectTransform;
        boxRect.anchorMin = boxRect.anchorMax = new Vector2(1f, 1f);
        boxRect.pivot = new Vector2(1f, 1f);
        boxRect.anchoredPosition = Position;
        boxRect.sizeDelta = Size;

        // ボタン本体は送り元の入ったコンテナを直接使う。
        Button button = box.gameObject.AddComponent<Button>();
        button.targetGraphic = box;
        // The whole box is the hit area; every text element below has raycasting turned off, so
        // clicks on the labels land here.
        button.onClick.AddListener(HandleClick);
        box.gameObject.AddComponent<UiClickSound>();

        // 発光は背景の外側へ少しだけはみ出した淡い枠。前面には出さない。
        glow = UiRuntimeKit.CreateImage("Glow", box.transform, theme != null ? theme.FrameSprite : null, accent, false);
        // The glow is created before the bar and the labels, so those later siblings are drawn
        // over it.
        glow.type = Image.Type.Sliced;
        // The margin argument of 3 is what lets this frame reach slightly past the box edges.
        UiRuntimeKit.Stretch(glow.rectTransform, 3f);

        // 手紙アイコンの代わりのアクセント帯（ジャーナルの通知バッジと同じ作法）。
        UiRuntimeKit.CreateLine("Bar", box.transform, new Vector2(10f, -12f), new Vector2(6f, Size.y - 24f), accent);

        // The x offset of 30 keeps the text clear of the accent bar, which spans x 10 to 16.
        TMP_Text tag = CreateText("Tag", box.transform, font, 20f, accent);
        tag.text = Loc.Get("home_message.notice");
        UiRuntimeKit.StyleInstrumentTag(tag, theme);
        Place(tag.rectTransform, new Vector2(30f, -12f), new Vector2(Size.x - 44f, 28f));

        senderLabel = CreateText("Sender", box.transform, font, 26f, text);
        senderLabel.fontStyle = FontStyles.Bold;
        // The sender row sits 30 below the tag row's top (-42 vs -12) and is larger and bold.
        // Together the two rows end at y -76, inside the 84-tall box.
        Place(senderLabel.rectTransform, new Vector2(30f, -42f), new Vector2(Size.x - 44f, 34f));
    }

    /// <summary>
    /// Text is single-line and never wraps; a sender name longer than 276 units is cut with an
    /// ellipsis. Raycasting is off so it never blocks the button.
    /// </summary>
    private static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color)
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
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Pins a rect to its parent's top-left corner. Positions are then offsets from that corner,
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
