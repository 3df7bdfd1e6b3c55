/*
 * Builds and drives the tutorial's dialogue overlay: a screen-space canvas holding a box
 * (portrait, speaker name, sub-label, body text, skip and next buttons) and a one-line objective
 * bar. Create must be used to make it, because it runs Build, which fills every part field that
 * the public methods later use. Callers push state in through the Show/Set/Hide methods. Each
 * change re-renders the text through Loc, refits the box height to the body, and moves the
 * objective bar to follow the box's bottom edge, or to the top centre when raised over popups.
 * Update reveals body text over unscaled time, and Enter or the next button first finishes the
 * reveal before raising NextPressed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// チュートリアルの通信パネル。画面の端に出る横長の箱:左に顔の四角、右に話している人の名前と会話の本文。目標の文は箱の下の細い箱に出す。
/// 全画面の幕を敷かず、ゲームの操作は止まらない。
/// どのセリフをいつ出すかは TutorialSetup が行い、ここでは呼ばれた通りに出すだけ。
/// 進行(次へ・Enter)の知らせは TutorialSetup 側が受け取る。
/// 自分で Canvas を作る。
/// </summary>
public class TutorialCommsPanel : MonoBehaviour
{
    /// <summary>「次へ」(Enter/Numpad Enter も)を押した時。</summary>
    public event System.Action NextPressed;

    /// <summary>「スキップ」を押した時。</summary>
    public event System.Action SkipPressed;

    /// <summary>
    /// 画面に置く箱の大きさ(1280x720 の設計解像度での px)。
    /// </summary>
    private static readonly Vector2 BoxSize = new Vector2(840f, 224f);

    /// <summary>置き位置(anchoredPosition・boxAnchor にそろえて使う)。</summary>
    private static readonly Vector2 BoxPosition = new Vector2(24f, -20f);

    /// <summary>
    /// The next button's height is also reserved below the body when FitBoxToText computes the box
    /// height.
    /// </summary>
    private static readonly Vector2 NextButtonSize = new Vector2(270f, 52f);
    private static readonly Vector2 SkipButtonSize = new Vector2(160f, 42f);

    /// <summary>手前へ出た時の目標の箱の置き位置(画面の上端の中央から)。</summary>
    private static readonly Vector2 TopObjectivePosition = new Vector2(0f, -40f);

    // ここから下は箱のレイアウト(設計解像度 1280x720 の px)。
    private const float PortraitSize = 176f;     // 箱の左にある顔の四角
    private const float Padding = 24f;           // 箱の中の余白
    private const float NameSize = 30f;          // 話している人の名前の文字の大きさ
    private const float BodySize = 29f;          // 会話の本文の文字の大きさ
    /// <summary>会話の書き出し位置(上から px)</summary>
    private const float BodyTop = 90f;
    private const float ButtonRowGap = 8f;       // 本文と次へボタンのあいだ
    /// <summary>
    /// Caps the body rect's height. Past this, the box stops growing and TMP auto-sizing shrinks
    /// the text instead.
    /// </summary>
    private const float MaxBodyHeight = 300f;    // 本文にとれる最大の高さ(この高さを超えたら文字を小さく詰める)
    private const float BodyMinSize = 22f;       // 長い本文を収める時にさげられる文字の大きさの下限
    private const float ButtonLabelMinSize = 16f; // ボタンの文字の大きさの下限

    // 目標の文
    private const float ObjectiveMinSize = 18f;  // 目標の文の文字の大きさの下限(1行に収める)
    private const float ObjectiveHeight = 56f;   // 目標の細い箱の高さ
    private const float ObjectiveGap = 10f;      // 通信パネルとの間[px]

    // 箱・目標バーの地のアルファ
    private const float BoxAlpha = 0.94f;

    // 並び順: 通常はポップアップより下、手前へ出す時はポップアップより上
    private const int NormalSortingOrder = 150;
    private const int OverPopupsSortingOrder = 205;

    private UiTheme theme;        // テーマ(入っていれば色・字を使う)
    private TMP_FontAsset font;   // 文字の字(テーマに入っていなければシーンの文字の字)

    // できた部品(Create で一度だけ組む)
    private GameObject box;             // 通信の箱
    private GameObject objectiveBar;    // 目標の細い箱
    private Image portraitImage;        // 顔の四角
    private TMP_Text portraitPlaceholder; // 顔がない時に出す名前の頭文字
    private TMP_Text nameText;          // 話している人の表示名
    private TMP_Text subText;           // 名前の下の注釈
    private TMP_Text bodyText;          // 会話の本文
    private TMP_Text nextLabel;         // 次へボタンの文字
    private Button nextButton;          // 次へボタン
    private TMP_Text skipLabel;         // スキップボタンの文字
    private TMP_Text objectiveText;     // 目標の文(1行)
    private Canvas canvas;              // この部品の Canvas

    // いまの置き方
    private bool isOverPopups;          // 手前へ出たか
    /// <summary>
    /// Kept apart from the constant so that leaving the over-popups state restores whatever order
    /// SetSortingOrder last set.
    /// </summary>
    private int normalSortingOrder = NormalSortingOrder; // いつもの並び順
    private Vector2 boxAnchor = new Vector2(0f, 0.5f);      // 箱の立ち方(既定: 左端のまんなか)
    private Vector2 boxPosition = BoxPosition;              // 箱の置き位置(anchoredPosition)
    /// <summary>
    /// Shared by PlaceBox and PlaceObjective. The objective bar's position is derived from this
    /// height, so it must be updated before PlaceObjective runs.
    /// </summary>
    private float boxHeight = BoxSize.y;                    // 箱の高さ(本文が長くなると伸びる)

    // いまの出し方
    private float charactersPerSecond;  // 1秒に出す文字の数(0=すぐ全部出す)
    /// <summary>
    /// A float, so fractional progress carries across frames. At 45 per second and 60 fps it gains
    /// 0.75 per frame, so a new character shows roughly every 1.33 frames.
    /// </summary>
    private float revealed;             // 文字をいくつ出したか(1秒に charactersPerSecond だけ足す)
    private bool isRevealing;           // 文字を順に出している最中か
    private UnitData shownSpeaker;      // いま出している人(null=進行役)
    private string shownTextKey;        // いま出している会話の言葉のかぎ
    /// <summary>
    /// RenderObjective treats both null and empty as "hide the bar".
    /// </summary>
    private string shownObjectiveKey;   // いま出している目標の言葉のかぎ(null なら目標の箱を出さない)
    private int objectiveDone;          // 達成した数
    private int objectiveTotal;         // 全部の数

    /// <summary>
    /// 通信パネルを動的に作る。呼ぶ時は TutorialSetup から。
    /// </summary>
    public static TutorialCommsPanel Create(UiTheme theme, float charactersPerSecond)
    {
        // Adding the component runs OnEnable at once, before Build, so the language subscription
        // exists before any parts do.
        GameObject go = new GameObject("TutorialCommsPanel");
        TutorialCommsPanel panel = go.AddComponent<TutorialCommsPanel>();
        panel.theme = theme;
        panel.charactersPerSecond = charactersPerSecond;
        panel.Build(); // 箱は会話がないうちは出さない
        // Build leaves both objects active, so they are hidden here until the first ShowLine or
        // SetObjective.
        panel.box.SetActive(false);
        panel.objectiveBar.SetActive(false);
        return panel;
    }

    private void OnEnable()
    {
        // Paired with OnDisable so that the static Loc event holds no handler for a disabled or
        // destroyed panel.
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    /// <summary>
    /// 会話を出す。speaker は人(null=進行役の声)。textKey は会話の言葉のかぎ。
    /// showNext=false なら次へボタンを出さない。
    /// </summary>
    public void ShowLine(UnitData speaker, string textKey, bool showNext = true)
    {
        shownSpeaker = speaker;
        shownTextKey = textKey;
        // Must be set before RenderLine, because FitBoxToText reads this button's activeSelf to
        // decide whether to reserve room for the button row.
        nextButton.gameObject.SetActive(showNext);
        RenderLine();
        revealed = 0f;
        isRevealing = charactersPerSecond > 0f;
        // Zero hides every character until Update raises the limit. int.MaxValue shows the whole
        // line when the speed is 0.
        bodyText.maxVisibleCharacters = isRevealing ? 0 : int.MaxValue;
        box.SetActive(true);
    }

    /// <summary>箱を閉じる。</summary>
    public void HideLine()
    {
        // The shown speaker and key are kept, so a later language change does not re-render a
        // hidden box (HandleLanguageChanged checks activeSelf).
        box.SetActive(false);
        isRevealing = false;
    }

    /// <summary>目標の文を出す。null なら目標の箱を閉じる。</summary>
    public void SetObjective(string key)
    {
        shownObjectiveKey = key;
        // Clearing the counts drops the "(done/total)" suffix until SetObjectiveProgress supplies
        // a total above zero.
        objectiveDone = 0;
        objectiveTotal = 0;
        RenderObjective();
    }

    /// <summary>目標の進み具合を出す。同じなら組み替えない。</summary>
    public void SetObjectiveProgress(int done, int total)
    {
        // Repeated calls with the same numbers rebuild nothing, so this can be called every frame.
        if (objectiveDone == done && objectiveTotal == total)
        {
            return;
        }
        objectiveDone = done;
        objectiveTotal = total;
        RenderObjective();
    }

    /// <summary>パネルをポップアップより手前へ出すか。手前へ出た時は目標の箱を画面の上端に置く。</summary>
    public void SetOverPopups(bool value)
    {
        // The canvas null check covers calls made before Build has run.
        if (isOverPopups == value || canvas == null)
        {
            return;
        }
        isOverPopups = value;
        // 205 versus the normal 150 moves the whole canvas above popups. The objective bar then
        // moves to the top of the screen.
        canvas.sortingOrder = value ? OverPopupsSortingOrder : normalSortingOrder;
        PlaceObjective();
    }

    /// <summary>箱の立ち方・置き位置を決める。箱の中身の組み方は変えない。</summary>
    public void SetPlacement(Vector2 anchor, Vector2 position)
    {
        boxAnchor = anchor;
        boxPosition = position;
        // Reuses the current boxHeight, so a box already grown to fit its text keeps that height
        // at the new spot.
        PlaceBox(box.transform as RectTransform, boxPosition, new Vector2(BoxSize.x, boxHeight));
        PlaceObjective();
    }

    /// <summary>通常の並び順を決める。手前へ出ていない時はすぐ当てる。</summary>
    public void SetSortingOrder(int order)
    {
        normalSortingOrder = order;
        // While raised over popups the new order is only remembered. SetOverPopups(false) applies
        // it later.
        if (canvas != null && !isOverPopups)
        {
            canvas.sortingOrder = order;
        }
    }

    /// <summary>会話も目標の箱も出さない(通常の並び順に戻す)。</summary>
    public void HideAll()
    {
        // SetOverPopups(false) runs last; its PlaceObjective call only repositions the bar that
        // SetObjective(null) has already hidden.
        HideLine();
        SetObjective(null);
        SetOverPopups(false);
    }

    private void Update()
    {
        // While the box is hidden, the reveal does not advance and Enter raises nothing.
        if (box == null || !box.activeSelf)
        {
            return;
        }
        if (isRevealing)
        {
            // Unscaled time keeps the reveal running while the time scale is 0. Example: at 45 per
            // second a 90-character line finishes after 2 s.
            revealed += charactersPerSecond * Time.unscaledDeltaTime; // 一時停止中(タイムスケール0)でも文字は出す
            // characterCount comes from TMP's last mesh update. While it is 0 (no layout yet, or
            // an empty body) the reveal does not finish here, so for an empty body isRevealing
            // stays true until the first next press ends it.
            int total = bodyText.textInfo != null ? bodyText.textInfo.characterCount : 0;
            if (total > 0 && revealed >= total)
            {
                FinishReveal();
            }
            else
            {
                bodyText.maxVisibleCharacters = Mathf.FloorToInt(revealed);
            }
        }
        Keyboard keyboard = Keyboard.current;
        // Enter is read whether or not the next button is shown, so a line shown with showNext
        // false can still be advanced from the keyboard.
        if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
        {
            PressNext();
        }
    }

    /// <summary>「次へ」の扱い(ボタン・Enter から): 出しかけの文を全部出してから 次の会話へ進む。</summary>
    private void PressNext()
    {
        // A press during the reveal only completes the text. A second press raises NextPressed.
        if (isRevealing)
        {
            FinishReveal();
            return;
        }
        NextPressed?.Invoke();
    }

    private void FinishReveal()
    {
        isRevealing = false;
        bodyText.maxVisibleCharacters = int.MaxValue;
    }

    private void HandleLanguageChanged()
    {
        // Only a visible box is redrawn. The objective is always re-rendered because
        // RenderObjective hides or shows the bar itself.
        if (box != null && box.activeSelf)
        {
            RenderLine();
        }
        RenderObjective();
    }

    // 名前・本文・ボタンの文字・顔を いまの言語で出し直す
    private void RenderLine()
    {
        nameText.text = Loc.GetCharacterName(shownSpeaker);
        subText.text = Loc.Get("sub.comms");
        bodyText.text = Loc.Get(shownTextKey);
        // Button labels are fetched again on every render so that they follow language changes
        // along with the line.
        nextLabel.text = Loc.Get("tutorial.comms.next");
        skipLabel.text = Loc.Get("tutorial.comms.skip");
        // 顔の四角: 顔がなければ名前の頭文字を出す
        Sprite sprite = shownSpeaker != null ? shownSpeaker.Portrait : null;
        portraitImage.sprite = sprite;
        portraitImage.enabled = sprite != null;
        // With no sprite, the placeholder shows the first UTF-16 unit of the localized name. An
        // empty name shows nothing.
        portraitPlaceholder.text = sprite == null && nameText.text.Length > 0 ? nameText.text.Substring(0, 1) : string.Empty;
        // Runs last because the box height depends on the final body text and the next button's
        // state.
        FitBoxToText();
    }

    /// <summary>
    /// 箱の高さを今の本文に合わせる。
    /// 本文が MaxBodyHeight を超える時は高さを MaxBodyHeight で止め、文字の大きさを BodyMinSize まで自動で下げて収める。
    /// 箱は BoxSize.y より低くはしない。
    /// </summary>
    private void FitBoxToText()
    {
        RectTransform rect = bodyText.rectTransform;
        float width = rect.sizeDelta.x;

        // 基本の大きさで必要な高さを測る
        bodyText.enableAutoSizing = false;
        bodyText.fontSize = BodySize;
        // Measured at the body's fixed width with unlimited height, rounded up, plus 4 px of
        // slack.
        float height = Mathf.Ceil(bodyText.GetPreferredValues(bodyText.text, width, float.PositiveInfinity).y) + 4f;

        // 高すぎる時は文字の大きさを下げて受け止める
        if (height > MaxBodyHeight)
        {
            height = MaxBodyHeight;
            bodyText.enableAutoSizing = true;
            bodyText.fontSizeMin = BodyMinSize;
            bodyText.fontSizeMax = BodySize;
        }
        rect.sizeDelta = new Vector2(width, height);

        // With the next button: 8 + 52 + 12 = 72 px below the body. Without it: just the 24 px
        // padding.
        float buttonHeight = nextButton.gameObject.activeSelf ? ButtonRowGap + NextButtonSize.y + 12f : Padding;
        // Example: a 100 px body with the button gives 90 + 100 + 72 = 262 px. A 40 px body gives
        // 202, which is raised to the 224 minimum.
        boxHeight = Mathf.Max(BoxSize.y, BodyTop + height + buttonHeight);
        PlaceBox(box.transform as RectTransform, boxPosition, new Vector2(BoxSize.x, boxHeight));
        PlaceObjective(); // 目標の箱は箱の下辺にそろっているので一緒に動かす
    }

    /// <summary>
    /// 目標の文を出す。全部の数があれば「(済んだ数/全部の数)」を後ろに付ける。
    /// </summary>
    private void RenderObjective()
    {
        bool show = !string.IsNullOrEmpty(shownObjectiveKey);
        objectiveBar.SetActive(show);
        if (show)
        {
            // Example with progress: label, two spaces, the objective, then "  (2/5)". With a
            // total of 0 there is no suffix.
            objectiveText.text = Loc.Get("tutorial.objective.label") + "  " + Loc.Get(shownObjectiveKey) + (objectiveTotal > 0 ? string.Format("  ({0}/{1})", objectiveDone, objectiveTotal) : string.Empty);
        }
    }

    private Color Themed(System.Func<UiTheme, Color> pick, Color fallback)
    {
        return theme != null ? pick(theme) : fallback;
    }

    private void Build()
    {
        // Font order: the theme's font, otherwise the font of any TMP_Text in the scene (inactive
        // ones included). If both are missing, CreateText leaves TMP's default font.
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            // テーマが入っていなければシーンの文字の字を借りる
            TMP_Text any = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            if (any != null)
            {
                font = any.font;
            }
        }

        // 自分の Canvas(画面に重ねて出す)
        GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // Passing false keeps the canvas's local layout instead of preserving its world position.
        canvasObject.transform.SetParent(transform, false);
        canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Build only runs from Create, when normalSortingOrder still equals this constant.
        canvas.sortingOrder = NormalSortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());

        Color textColor = Themed(t => t.TextColor, new Color(0.92f, 0.93f, 0.95f, 1f));
        Color accent = Themed(t => t.AccentColor, new Color(0.94f, 0.64f, 0.23f, 1f));

        // 通信の箱
        Image boxImage = UiRuntimeKit.CreateImage("CommsBox", canvasObject.transform, null, Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, BoxAlpha), new Color(0.075f, 0.082f, 0.095f, BoxAlpha)), true);
        box = boxImage.gameObject;
        PlaceBox(boxImage.rectTransform, boxPosition, BoxSize);
        UiRuntimeKit.StyleInstrumentPanel(boxImage, theme, true, BoxAlpha);

        // 箱の左端に色の線を引く
        Image accentImage = UiRuntimeKit.CreateImage("Accent", box.transform, null, accent, false);
        // Anchors span the box's full height at its left edge. A zero height delta therefore
        // matches the box exactly as it grows.
        accentImage.rectTransform.anchorMin = new Vector2(0f, 0f);
        accentImage.rectTransform.anchorMax = new Vector2(0f, 1f);
        accentImage.rectTransform.pivot = new Vector2(0f, 0.5f);
        accentImage.rectTransform.anchoredPosition = Vector2.zero;
        accentImage.rectTransform.sizeDelta = new Vector2(6f, 0f);

        // 顔の四角(箱の左)
        Image portraitBack = UiRuntimeKit.CreateImage("PortraitBack", box.transform, null, Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 1f)), false);
        // Anchored left-middle, so the portrait stays vertically centred when FitBoxToText makes
        // the box taller.
        SetCorner(portraitBack.rectTransform, new Vector2(0f, 0.5f), new Vector2(Padding, 0f), new Vector2(PortraitSize, PortraitSize));
        if (theme != null && theme.ButtonFrameSprite != null)
        {
            Image portraitFrame = UiRuntimeKit.CreateImage("Frame", portraitBack.transform, theme.ButtonFrameSprite, theme.EdgeColor, false);
            UiRuntimeKit.Stretch(portraitFrame.rectTransform, 0f);
        }
        portraitImage = UiRuntimeKit.CreateImage("Portrait", portraitBack.transform, null, Color.white, false);
        portraitImage.preserveAspect = true;
        UiRuntimeKit.Stretch(portraitImage.rectTransform, -4f);
        portraitPlaceholder = CreateText("Placeholder", portraitBack.transform, BodyTop, textColor, TextAlignmentOptions.Center);
        UiRuntimeKit.Stretch(portraitPlaceholder.rectTransform, 0f);

        // 24 + 176 + 24 = 224 px from the box's left edge.
        float textLeft = Padding + PortraitSize + 24f; // 会話の文字の左端(顔の四角とのあいだ24px)
        // Despite its name this is a width: 840 − 224 − 24 = 592 px, shared by the body and
        // (halved, 296 px) by the name and sub-label.
        float textRight = BoxSize.x - textLeft - Padding; // 文字の列の横幅
        // 表示名
        nameText = CreateText("Name", box.transform, NameSize, accent, TextAlignmentOptions.Left);
        nameText.fontStyle = FontStyles.Bold;
        SetCorner(nameText.rectTransform, new Vector2(0f, 1f), new Vector2(textLeft, -20f), new Vector2(textRight * 0.5f, 40f));
        // 名前の下の注釈
        subText = CreateText("Sub", box.transform, 20f, Color.white, TextAlignmentOptions.Left);
        UiRuntimeKit.StyleSubLabel(subText, theme, 42f);
        UiRuntimeKit.StyleInstrumentTag(subText, theme);
        SetCorner(subText.rectTransform, new Vector2(0f, 1f), new Vector2(textLeft, -60f), new Vector2(textRight * 0.5f, BodyMinSize));
        // 会話の本文
        bodyText = CreateText("Body", box.transform, BodySize, textColor, TextAlignmentOptions.TopLeft);
        bodyText.textWrappingMode = TextWrappingModes.Normal;
        bodyText.lineSpacing = -8f; // 行送りをふだんよりつめる
        // The 100 px height is only a start. FitBoxToText replaces it with the measured height on
        // every render.
        SetCorner(bodyText.rectTransform, new Vector2(0f, 1f), new Vector2(textLeft, -90f), new Vector2(textRight, 100f));

        // スキップ(右上)
        Button skipButton = CreateButton("SkipButton", box.transform, SkipButtonSize, BodyMinSize, out skipLabel, false);
        SetCorner(skipButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-12f, -12f), SkipButtonSize);
        // Clearing the selection means a later Enter is not also sent as a submit to this button,
        // on top of the Enter check in Update.
        skipButton.onClick.AddListener(() => { ClearSelection(); SkipPressed?.Invoke(); });

        // 次へ(右下)
        nextButton = CreateButton("NextButton", box.transform, NextButtonSize, 26f, out nextLabel, true);
        SetCorner(nextButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(-12f, 12f), NextButtonSize);
        nextButton.onClick.AddListener(() => { ClearSelection(); PressNext(); });

        // 目標の箱(通信の箱の下)
        Image objectiveImage = UiRuntimeKit.CreateImage("ObjectiveBar", canvasObject.transform, null, Themed(t => UiRuntimeKit.WithAlpha(t.PanelColor, BoxAlpha), new Color(0.075f, 0.082f, 0.095f, BoxAlpha)), false);
        objectiveBar = objectiveImage.gameObject;
        // Here boxHeight is still 224, so the bar starts under the default-sized box.
        PlaceObjective();
        UiRuntimeKit.StyleInstrumentPanel(objectiveImage, theme, false, BoxAlpha);
        // 箱の左に色の細い線
        Image objectiveAccent = UiRuntimeKit.CreateImage("Accent", objectiveBar.transform, null, accent, false);
        SetCorner(objectiveAccent.rectTransform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(6f, ObjectiveHeight));
        objectiveText = CreateText("Text", objectiveBar.transform, 26f, textColor, TextAlignmentOptions.Left);
        // Must follow the font size being set, because FitToOneLine takes the current size (26) as
        // the auto-size maximum.
        FitToOneLine(objectiveText, ObjectiveMinSize); // 1行(はみ出すなら文字を小さく)
        UiRuntimeKit.Stretch(objectiveText.rectTransform, 0f);
        // Insets the stretched text 24 px from each side of the bar.
        objectiveText.rectTransform.offsetMin = new Vector2(Padding, 0f);
        objectiveText.rectTransform.offsetMax = new Vector2(-24f, 0f);
    }

    private static void ClearSelection()
    {
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// 1行の文を箱に収める: 折り返さず、はみ出す時は minSize まで文字を小さくする。
    /// </summary>
    private static void FitToOneLine(TMP_Text text, float minSize)
    {
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.enableAutoSizing = true;
        text.fontSizeMin = minSize;
        // Uses whatever size the text already has as the upper bound, so callers set fontSize
        // first.
        text.fontSizeMax = text.fontSize;
    }

    private TMP_Text CreateText(string name, Transform parent, float size, Color color, TextAlignmentOptions alignment)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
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

    private Button CreateButton(string name, Transform parent, Vector2 size, float fontSize, out TMP_Text label, bool isAction = false)
    {
        Image back = UiRuntimeKit.CreateImage(name, parent, null, Themed(t => t.PanelLightColor, new Color(0.13f, 0.14f, 0.16f, 0.96f)), true);
        back.rectTransform.sizeDelta = size;

        Button button = back.gameObject.AddComponent<Button>();
        button.targetGraphic = back;
        // キー操作でボタンが選ばれないようにする
        Navigation nav = button.navigation;
        // With no navigation, arrow or submit keys cannot move a selection onto the button.
        nav.mode = Navigation.Mode.None;
        button.navigation = nav;

        label = CreateText("Label", back.transform, fontSize, Themed(t => t.TextColor, Color.white), TextAlignmentOptions.Center);
        label.fontStyle = FontStyles.Bold;
        FitToOneLine(label, ButtonLabelMinSize);
        UiRuntimeKit.Stretch(label.rectTransform, 0f);

        if (isAction)
        {
            UiRuntimeKit.StyleActionButton(button, back, label, theme);
        }
        else
        {
            UiRuntimeKit.StyleSlantButton(button, back, theme);
        }

        return button;
    }

    /// <summary>目標の箱の置きを決める: 通常は通信の箱の下辺の下に置く・手前へ出た時は画面の上端の中央に置く。</summary>
    private void PlaceObjective()
    {
        RectTransform rect = objectiveBar.transform as RectTransform;
        Vector2 size = new Vector2(BoxSize.x, ObjectiveHeight);
        if (isOverPopups)
        {
            SetCorner(rect, new Vector2(0.5f, 1f), TopObjectivePosition, size);
        }
        else
        {
            // 箱の高さは boxAnchor.y に応じて伸びるので、いまの下辺にそろえる
            float below = boxAnchor.y;
            float boxBottom = boxPosition.y - boxHeight * below;
            float objectiveY = boxBottom - ObjectiveGap - ObjectiveHeight * (1f - below);
            PlaceBox(rect, new Vector2(boxPosition.x, objectiveY), size);
        }
    }

    /// <summary>箱を boxAnchor に合わせて置く。</summary>
    private void PlaceBox(RectTransform rect, Vector2 position, Vector2 size)
    {
        // Anchor and pivot both equal boxAnchor, so the position is the offset of that point of
        // the box from the same point of the screen. The box therefore grows away from that point.
        rect.anchorMin = boxAnchor;
        rect.anchorMax = boxAnchor;
        rect.pivot = boxAnchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    /// <summary>anchor・pivot をそろえて置く。</summary>
    private static void SetCorner(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
    {
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
}
