/*
 * Shows a full-screen black overlay with a red title and the failed stage name, fades it in and
 * out over a time the caller chooses, and lets the player close it early with a key or a left
 * click. Create builds the UI hidden. Play fills in the texts and starts the timer by storing the
 * callback, which also serves as the playing flag. Update runs on unscaled time, advances the fade
 * and a slight title growth, and calls Finish, which clears the flag, invokes the callback and
 * hides the canvas two frames later.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// 負けたときに出す「BAD END」の札
///
/// 方針。
/// - ここは見た目だけ。戦いの結果や記録には一切触れない。
/// - 黒い背景に赤いタイトル文字と失敗ステージの名前を出すだけで、音は足さない。
/// - 出現から 0.8 秒が過ぎた後は、キーかクリックで札を閉じられる。
/// - 出す時間は呼び出し側が決め、終わると渡された処理に知らせる。
/// </summary>
public class BadEndCard : MonoBehaviour
{
    /// <summary>
    /// This is the overlay canvas order, so the card draws above overlay canvases that have lower
    /// orders.
    /// </summary>
    private const int SortingOrder = 410;
    private const float TitleSize = 120f;
    private const float NameSize = 40f;
    /// <summary>タイトル文字の字間</summary>
    private const float TitleSpacing = 24f;
    private const float LineWidth = 640f;
    private const float FadeTime = 0.8f;
    /// <summary>出現直後に押しっぱなしの決定を巻き込んで閉じないよう、止める操作を受け付けない時間</summary>
    private const float SkipGuard = 0.8f;
    /// <summary>出している間に、タイトル文字が少しずつ大きくなる割合</summary>
    private const float TitleDrift = 0.04f;
    private static readonly Color FallbackRed = new Color(0.78f, 0.08f, 0.10f, 1f);
    private static readonly Color FallbackText = new Color(0.92f, 0.93f, 0.95f, 1f);

    private StoryCatalog catalog;
    private TMP_FontAsset font;
    private GameObject root;
    private CanvasGroup group;
    private TMP_Text titleText;
    private TMP_Text nameText;

    private float elapsed;
    private float duration;
    private System.Action finished;

    /// <summary>出している最中なら true</summary>
    public bool IsPlaying => finished != null;

    /// <summary>札を作り、隠した状態で返す</summary>
    public static BadEndCard Create(StoryCatalog catalog)
    {
        BadEndCard card = new GameObject("BadEndCard").AddComponent<BadEndCard>();
        card.catalog = catalog;
        card.Build();
        card.root.SetActive(false);
        return card;
    }

    /// <summary>
    /// 暗い背景とタイトル文字を出し、終わったら onFinished を呼ぶ
    /// </summary>
    /// <param name="endingName">失敗ステージの名前</param>
    /// <param name="seconds">出す秒数(1.6 秒より短ければ 1.6 秒)</param>
    /// <param name="onFinished">終わったとき、上の流れを進める処理</param>
    public void Play(string endingName, float seconds, System.Action onFinished)
    {
        // A second Play while one is running is ignored, and so is its callback.
        if (IsPlaying) return;
        finished = onFinished;
        // The 1.6-second floor is twice FadeTime, so the fade-in and the fade-out always have room
        // to finish.
        duration = Mathf.Max(seconds, 1.6f);
        elapsed = 0f;
        titleText.text = Loc.Get("badend.title");
        nameText.text = endingName;
        group.alpha = 0f;
        root.SetActive(true);
        Debug.Log($"[ストーリー] BAD END の札を出します({endingName}・{duration:F1}秒)。", this);
    }

    private void Update()
    {
        if (!IsPlaying) return;
        // Unscaled time keeps the card running and closable even when Time.timeScale is 0.
        elapsed += Time.unscaledDeltaTime;
        // Alpha rises from both ends over FadeTime. With a duration of 3, elapsed 0.4 gives 0.5,
        // elapsed 1.5 gives 1, and elapsed 2.6 gives 0.4 / 0.8 = 0.5.
        group.alpha = Mathf.Clamp01(Mathf.Min(elapsed, duration - elapsed) / FadeTime);

        // タイトル文字を、静かに少しだけ大きくする
        float t = Mathf.Clamp01(elapsed / duration);
        // With TitleDrift at 0.04, the title reaches 1.04 times its size when the full duration
        // runs.
        float scale = 1f + TitleDrift * t;
        titleText.rectTransform.localScale = new Vector3(scale, scale, 1f);

        // Closing by input needs elapsed past SkipGuard, so a press in the first 0.8 seconds does
        // nothing.
        if (elapsed >= duration || (elapsed > SkipGuard && WasSkipPressed()))
        {
            Finish();
        }
    }

    /// <summary>
    /// Escape, Space, Enter, numpad Enter and the left mouse button count, each only on the frame
    /// it is pressed. A missing keyboard or mouse is skipped.
    /// </summary>
    private static bool WasSkipPressed()
    {
        Keyboard key = Keyboard.current;
        if (key != null && (key.escapeKey.wasPressedThisFrame || key.spaceKey.wasPressedThisFrame
            || key.enterKey.wasPressedThisFrame || key.numpadEnterKey.wasPressedThisFrame))
        {
            return true;
        }
        Mouse mouse = Mouse.current;
        return mouse != null && mouse.leftButton.wasPressedThisFrame;
    }

    private void Finish()
    {
        // 先に渡す処理を外し、二重に呼ばれないようにしてから知らせる
        System.Action callback = finished;
        finished = null;
        group.alpha = 0f;
        Debug.Log("[ストーリー] BAD END の札を閉じました。", this);
        callback?.Invoke();
        // The root stays active with alpha 0 for two more frames before HideLater deactivates it.
        StartCoroutine(HideLater());
    }

    /// <summary>2フレーム待ってから札を隠す</summary>
    private System.Collections.IEnumerator HideLater()
    {
        yield return null;
        yield return null;
        root.SetActive(false);
    }

    private void Build()
    {
        // Without a catalog or theme, the colors fall back to FallbackRed and FallbackText and the
        // font is borrowed from any TMP text in the scene, inactive ones included. If no such text
        // exists, the new texts keep the font TextMeshPro gives them by default.
        UiTheme theme = catalog != null ? catalog.UiTheme : null;
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            // テーマに書体が無ければ、場にある文字の書体を借りる
            TMP_Text anyText = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (anyText != null) font = anyText.font;
        }
        Color dangerColor = theme != null ? theme.DangerColor : FallbackRed;
        Color textColor = theme != null ? theme.TextColor : FallbackText;

        // 画面全体を覆う、最前面のキャンバス
        GameObject canvasObject = new GameObject("Canvas",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());
        root = canvasObject;

        // 見える範囲全体を黒で塗る
        RectTransform backRect = UiRuntimeKit.CreateImage("Back", root.transform, null, Color.black, true).rectTransform;
        UiRuntimeKit.Stretch(backRect, 0f);

        GameObject columnObject = new GameObject("Column", typeof(RectTransform), typeof(CanvasGroup));
        columnObject.transform.SetParent(root.transform, false);
        group = columnObject.GetComponent<CanvasGroup>();
        // The column never blocks raycasts, so fading it does not change what receives clicks.
        group.blocksRaycasts = false;
        RectTransform column = (RectTransform)columnObject.transform;
        UiRuntimeKit.Stretch(column, 0f);

        // タイトル文字
        titleText = CreateText("Title", column, TitleSize, dangerColor);
        titleText.fontStyle = FontStyles.Bold;
        titleText.characterSpacing = TitleSpacing;
        Place(titleText.rectTransform, 50f, 180f);

        // タイトルと失敗ステージ名のあいだの細い線
        RectTransform lineRect = UiRuntimeKit.CreateImage("Line", column, null, dangerColor, false).rectTransform;
        lineRect.anchorMin = new Vector2(0.5f, 0.5f);
        lineRect.anchorMax = new Vector2(0.5f, 0.5f);
        lineRect.sizeDelta = new Vector2(LineWidth, 3f);
        lineRect.anchoredPosition = new Vector2(0f, -40f);

        // 失敗ステージの名前
        nameText = CreateText("Name", column, NameSize, textColor);
        Place(nameText.rectTransform, -100f, 80f);
    }

    private static void Place(RectTransform rect, float y, float height)
    {
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(0f, height);
        rect.anchoredPosition = new Vector2(0f, y);
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color)
    {
        GameObject textObject = new GameObject(name,
            typeof(RectTransform), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.Center;
        // Wrapping is off, so long stage names stay on one line.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        return text;
    }
}
