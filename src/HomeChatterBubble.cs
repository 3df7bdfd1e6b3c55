/*
 * Builds a speech bubble entirely in code and then animates it. Create adds the component to a new
 * GameObject, and Build makes the tail, the box, the accent stripe, and the name and body texts.
 * Show fills in the text, resizes the bubble through Layout, resets the reveal and raises the
 * target alpha. Update then fades the CanvasGroup toward that target in unscaled time, grows the
 * scale back to 1 and reveals the body text at the given speed. Hide only lowers the target, so
 * the bubble fades out, while HideImmediately also clears the alpha at once.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 雑談の吹き出し。話者の名前と本文を出す、小さな台詞窓
/// </summary>
public class HomeChatterBubble : MonoBehaviour
{
  private const float MaxTextWidth = 420;
  private const float MinWidth = 140;
  private const float PaddingX = 20;
  private const float PaddingTop = 10;
  private const float PaddingBottom = 14;
  private const float NameSize = 19;
  private const float NameHeight = 26;
  private const float BodySize = 25;
  private const float AccentWidth = 4;
  private const float TailSize = 16;
  private const float BoxAlpha = 0.9f;
  private const float FadeInTime = 0.15f;
  private const float FadeOutTime = 0.25f;
  private const float PopScale = 0.92f;

  private RectTransform root;
  private CanvasGroup group;
  private TMP_Text nameText;
  private TMP_Text bodyText;
  /// <summary>
  /// Fractional count of revealed characters, built up each frame. Update floors it into
  /// maxVisibleCharacters, so slow speeds still make progress across several frames.
  /// </summary>
  private float revealed;
  private float targetAlpha;
  private bool showing;
  private float charactersPerSecond = 28f;

  public RectTransform Rect => root;
  /// <summary>
  /// Compares the float count with the text length, and reports true when no body text exists yet.
  /// </summary>
  public bool IsRevealed => bodyText == null || revealed >= bodyText.text.Length;
  public bool IsVisible => group != null && group.alpha > 0.001f;

  public static HomeChatterBubble Create(RectTransform parent, UiTheme theme, TMP_FontAsset font)
  {
    var go = new GameObject("ChatterBubble", typeof(RectTransform), typeof(CanvasGroup));
    go.transform.SetParent(parent, false);
    var bubble = go.AddComponent<HomeChatterBubble>();
    bubble.Build(theme, font);
    return bubble;
  }

  private void Build(UiTheme theme, TMP_FontAsset font)
  {
    root = (RectTransform)transform;
    root.anchorMin = new Vector2(0.5f, 0.5f);
    root.anchorMax = new Vector2(0.5f, 0.5f);
    // A bottom-center pivot makes the position given to SetPosition the tail's tip, so the bubble
    // grows upward from it.
    root.pivot = new Vector2(0.5f, 0);

    group = GetComponent<CanvasGroup>();
    group.alpha = 0;
    // The bubble never takes clicks, and neither do its images and texts, which have raycastTarget
    // off.
    group.blocksRaycasts = false;
    group.interactable = false;

    // Fallback colors are used when no theme is passed.
    var boxColor = theme != null ? UiRuntimeKit.WithAlpha(theme.InstrumentPanelColor, BoxAlpha) : new Color(0.075f, 0.082f, 0.095f, BoxAlpha);
    var accent = theme != null ? theme.AccentColor : new Color(0.94f, 0.64f, 0.23f, 1);
    var textColor = theme != null ? theme.TextColor : new Color(0.92f, 0.93f, 0.95f, 1);

    var tail = CreateImage("Tail", root, boxColor);
    tail.rectTransform.anchorMin = new Vector2(0.5f, 0);
    tail.rectTransform.anchorMax = new Vector2(0.5f, 0);
    tail.rectTransform.sizeDelta = new Vector2(TailSize, TailSize);
    // The tail is a square turned 45 degrees and raised by 0.7 × 16 = 11.2. The box's bottom edge
    // is raised by the same amount below, so only the lower point shows beneath the box.
    tail.rectTransform.anchoredPosition = new Vector2(0, TailSize * 0.7f);
    tail.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);

    var box = CreateImage("Box", root, boxColor);
    box.rectTransform.anchorMin = Vector2.zero;
    box.rectTransform.anchorMax = Vector2.one;
    box.rectTransform.offsetMin = new Vector2(0, TailSize * 0.7f);
    box.rectTransform.offsetMax = Vector2.zero;

    var stripe = CreateImage("Accent", box.rectTransform, accent);
    stripe.rectTransform.anchorMin = Vector2.zero;
    stripe.rectTransform.anchorMax = new Vector2(0, 1);
    stripe.rectTransform.pivot = new Vector2(0, 0.5f);
    stripe.rectTransform.sizeDelta = new Vector2(AccentWidth, 0);
    stripe.rectTransform.anchoredPosition = Vector2.zero;

    nameText = CreateText("Name", box.rectTransform, font, NameSize, accent);
    nameText.fontStyle = FontStyles.Bold;
    bodyText = CreateText("Body", box.rectTransform, font, BodySize, textColor);
    bodyText.textWrappingMode = TextWrappingModes.Normal;
  }

  /// <summary>
  /// speed は話者の文字速度(1秒の文字数)
  /// </summary>
  public void Show(string speakerName, string text, float speed)
  {
    charactersPerSecond = Mathf.Max(1, speed);
    nameText.text = speakerName ?? string.Empty;
    bodyText.text = text ?? string.Empty;
    bodyText.maxVisibleCharacters = 0;
    revealed = 0;
    Layout();
    // The pop scale applies only when the bubble was hidden or fully faded. Swapping text in an
    // already visible bubble therefore does not shrink it again.
    if (!showing || group.alpha <= 0.001f)
    {
      root.localScale = Vector3.one * PopScale;
    }
    showing = true;
    targetAlpha = 1;
  }

  public void Hide()
  {
    showing = false;
    targetAlpha = 0;
  }

  public void HideImmediately()
  {
    Hide();
    if (group != null) group.alpha = 0;
  }

  public void SetPosition(Vector2 position)
  {
    root.anchoredPosition = position;
  }

  private void Layout()
  {
    // Measures the body at the widest allowed width to find its natural width, widens that to fit
    // the name, and clamps the result to 100–420. It then measures again at that width to get the
    // wrapped height. Example: body 60 and name 80 give textWidth 100 and a box width of 140.
    var preferred = bodyText.GetPreferredValues(bodyText.text, MaxTextWidth, 0);
    var nameWidth = nameText.GetPreferredValues(nameText.text).x;
    var textWidth = Mathf.Clamp(Mathf.Max(preferred.x, nameWidth), MinWidth - PaddingX * 2, MaxTextWidth);
    preferred = bodyText.GetPreferredValues(bodyText.text, textWidth, 0);

    var width = textWidth + PaddingX * 2;
    // The box height is 10 + 26 + the body height + 14, and the root adds 11.2 more for the tail.
    var height = PaddingTop + NameHeight + preferred.y + PaddingBottom;
    root.sizeDelta = new Vector2(width, height + TailSize * 0.7f);

    Place(nameText.rectTransform, new Vector2(PaddingX, -PaddingTop), new Vector2(textWidth, NameHeight));
    // The body gets 4 extra units of height as slack over the measured value.
    Place(bodyText.rectTransform, new Vector2(PaddingX, -(PaddingTop + NameHeight)), new Vector2(textWidth, preferred.y + 4));
  }

  private void Update()
  {
    if (group == null) return;
    var deltaTime = Time.unscaledDeltaTime;
    // This is the time for a full fade, so 0 to 1 takes 0.15 s and 1 to 0 takes 0.25 s.
    var speed = targetAlpha > group.alpha ? FadeInTime : FadeOutTime;
    group.alpha = Mathf.MoveTowards(group.alpha, targetAlpha, deltaTime / speed);
    // The scale covers the 0.08 gap in 0.15 s in either direction, so it still settles at 1 while
    // fading out.
    root.localScale = Vector3.one * Mathf.MoveTowards(root.localScale.x, 1, deltaTime * (1 - PopScale) / FadeInTime);

    // Reveal runs only while showing, so Hide freezes the text at its current length.
    if (showing && bodyText.maxVisibleCharacters < bodyText.text.Length)
    {
      revealed += charactersPerSecond * deltaTime;
      // Example: at 28 characters per second and a frame of 0.02 s, each frame adds 0.56, so a new
      // character appears about every second frame.
      bodyText.maxVisibleCharacters = Mathf.Min(bodyText.text.Length, Mathf.FloorToInt(revealed));
    }
  }

  private static Image CreateImage(string name, Transform parent, Color color)
  {
    var go = new GameObject(name, typeof(RectTransform), typeof(Image));
    go.transform.SetParent(parent, false);
    var image = go.GetComponent<Image>();
    image.color = color;
    image.raycastTarget = false;
    return image;
  }

  private static TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color)
  {
    var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
    go.transform.SetParent(parent, false);
    var text = go.GetComponent<TextMeshProUGUI>();
    if (font != null) text.font = font;
    text.fontSize = size;
    text.color = color;
    text.alignment = TextAlignmentOptions.TopLeft;
    text.raycastTarget = false;
    return text;
  }

  /// <summary>
  /// Anchors the rect to the box's top-left corner, so positions run downward with negative y.
  /// </summary>
  private static void Place(RectTransform rect, Vector2 position, Vector2 size)
  {
    rect.anchorMin = new Vector2(0, 1);
    rect.anchorMax = new Vector2(0, 1);
    rect.pivot = new Vector2(0, 1);
    rect.anchoredPosition = position;
    rect.sizeDelta = size;
  }
}
