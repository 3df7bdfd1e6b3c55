/*
 * Shows a closing credits screen on its own overlay canvas, which Create builds once and keeps
 * hidden until Play. Play rebuilds the scrolling column for the given ending, sets the thanks and
 * closing lines, picks a faint portrait and, if a clip exists, raises a music override. Update
 * then drives three back-to-back phases from one unscaled elapsed counter: the climbing column,
 * the held thanks line and the rising last line, while the portrait fades over the whole run.
 * Finish clears the stored callback before invoking it and drops the music override. Only the
 * black back is left until a hide two frames later.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// どのエンドでも、映像の後に流す短い締めのエンドロール。
///
/// 流れ。
/// - ロゴ・娘たち・記録・制作が、下から上へ流れ切る(StoryCatalog の EndRollScrollTime 秒)。
/// - プレイヤーへの感謝の文を、止めて見せる(EndRollThanksTime 秒。出る・消える時間を含む)。
/// - 最後のひとことが浮き上がって、消える(EndRollLastHoldTime 秒)。
/// - 後ろには、好感度がいちばん高い子の顔をうっすら出す。曲は StoryCatalog の EndRollMusic。
/// - Esc を押し続けると飛ばせる(エンドの映像を閉じた操作で、すぐ飛ばないように長押し)。
/// ここは見た目だけ。エンドの記録や保存は、終わりを知らせた先(StoryHomeDirector)がする。
/// </summary>
public class EndRoll : MonoBehaviour
{
    /// <summary>BAD END の札(410)より下、ノベル画面(400)より上</summary>
    private const int SortingOrder = 405;
    /// <summary>画面の高さの半分(キャンバスの基準の大きさ 1920×1080 の時)</summary>
    private const float HalfScreen = 540f;
    /// <summary>
    /// This is the width of the scrolling column and of the centred text boxes; every roll line
    /// stretches across it.
    /// </summary>
    private const float ColumnWidth = 1200f;
    private const float LogoSize = 72f;
    private const float LogoSpacing = 18f;
    private const float HeadingSize = 26f;
    private const float LineSize = 34f;
    private const float ThanksSize = 40f;
    private const float LastSize = 44f;
    /// <summary>1行の高さは、文字の大きさのこの倍</summary>
    private const float LineHeightScale = 1.5f;
    /// <summary>まとまり(ロゴ・娘たち・記録・制作)の間の空き</summary>
    private const float SectionGap = 140f;
    /// <summary>最後のひとことが浮き上がる距離</summary>
    private const float LastRise = 40f;
    /// <summary>
    /// These colours are used only when the catalog has no UiTheme.
    /// </summary>
    private static readonly Color FallbackText = new Color(0.92f, 0.93f, 0.95f, 1f);
    private static readonly Color FallbackSub = new Color(0.56f, 0.59f, 0.64f, 1f);
    private static readonly Color FallbackAccent = new Color(0.94f, 0.64f, 0.23f, 1f);

    private StoryCatalog catalog;
    private TMP_FontAsset font;
    private GameObject root;
    private Image portrait;
    private RectTransform roll;
    private CanvasGroup rollGroup;
    private TMP_Text thanksText;
    private TMP_Text lastText;
    private Color textColor;
    private Color subColor;
    private Color accentColor;

    /// <summary>
    /// rollHeight is the total height laid out by FillRoll; ApplyRollPosition needs it to know
    /// where the climb ends.
    /// </summary>
    private float rollHeight;
    private float elapsed;
    /// <summary>
    /// skipHeld counts the seconds Esc has been held without a break, and goes back to 0 on any
    /// frame the key is up.
    /// </summary>
    private float skipHeld;
    /// <summary>
    /// musicChanged is true only while this roll has an override raised, so Finish and OnDestroy
    /// clear it at most once between them.
    /// </summary>
    private bool musicChanged;
    /// <summary>
    /// finished also serves as the playing flag through IsPlaying.
    /// </summary>
    private System.Action finished;

    /// <summary>流している最中なら true</summary>
    public bool IsPlaying => finished != null;

    /// <summary>エンドロールを作り、隠した状態で返す</summary>
    public static EndRoll Create(StoryCatalog catalog)
    {
        EndRoll endRoll = new GameObject("EndRoll").AddComponent<EndRoll>();
        endRoll.catalog = catalog;
        // Build must run before the root is hidden, since root is the canvas that Build creates.
        endRoll.Build();
        endRoll.root.SetActive(false);
        return endRoll;
    }

    /// <summary>
    /// そのエンドのエンドロールを流し、流し終えたら(飛ばした時も)onFinished を呼ぶ
    /// </summary>
    public void Play(StoryEnding ending, System.Action onFinished)
    {
        // A second Play while rolling is ignored, and its onFinished is never called.
        if (IsPlaying) return;
        finished = onFinished;
        elapsed = 0f;
        skipHeld = 0f;

        FillRoll(ending);
        // The lowercase enum name forms the text keys for this ending.
        string key = ending.ToString().ToLowerInvariant();
        thanksText.text = Loc.Get("endroll.thanks");
        // A per-ending closing line when the table has one, otherwise the shared one.
        lastText.text = Loc.Has("endroll.last." + key) ? Loc.Get("endroll.last." + key) : Loc.Get("endroll.last");
        ShowPortrait();

        // Every part starts invisible and the column starts below the screen before the root is
        // shown, so nothing from an earlier run flashes on the first frame.
        rollGroup.alpha = 0f;
        SetAlpha(thanksText, 0f);
        SetAlpha(lastText, 0f);
        ApplyRollPosition(0f);
        root.SetActive(true);

        // Without a clip the home music keeps playing.
        AudioClip music = catalog != null ? catalog.EndRollMusic : null;
        musicChanged = music != null;
        if (musicChanged)
        {
            GameEvents.RaiseBgmOverrideRequested(music, 1f, catalog.EndRollMusicVolume);
        }
        Debug.Log($"[ストーリー] エンドロールを流します({ending}・{Duration:F1}秒)。", this);
    }

    /// <summary>
    /// With no catalog the defaults give 18 + 10 + 5 = 33 s in all.
    /// </summary>
    private float ScrollTime => catalog != null ? catalog.EndRollScrollTime : 18f;
    private float ThanksTime => catalog != null ? catalog.EndRollThanksTime : 10f;
    private float LastHoldTime => catalog != null ? catalog.EndRollLastHoldTime : 5f;
    private float Duration => ScrollTime + ThanksTime + LastHoldTime;
    /// <summary>出る・消えるのにかける秒数(StoryCatalog の値の2倍)</summary>
    private float FadeTime => (catalog != null ? catalog.EndRollFadeTime : 0.6f) * 2f;
    private float SkipHoldTime => catalog != null ? catalog.EndRollSkipHoldTime : 1f;
    private float PortraitAlpha => catalog != null ? catalog.EndRollPortraitAlpha : 0.16f;

    private void Update()
    {
        if (!IsPlaying) return;
        // Unscaled time keeps the roll moving while Time.timeScale is 0.
        float dt = Time.unscaledDeltaTime;
        elapsed += dt;

        // The roll: fades in at the start and climbs from below the screen until it has passed
        // the top.
        float scrollTime = ScrollTime;
        ApplyRollPosition(Mathf.Clamp01(elapsed / scrollTime));
        // Example with 18 s and fade 1.2: full from 1.2 s to 16.8 s. Once elapsed passes
        // scrollTime the difference goes negative and clamps to 0.
        rollGroup.alpha = Mathf.Clamp01(Mathf.Min(elapsed, scrollTime - elapsed) / FadeTime);

        // The thanks line holds still, fading in and out inside its own span.
        float thanksStart = scrollTime;
        // The thanks span begins exactly at scrollTime, so it starts fading in just as the column
        // has faded out.
        SetAlpha(thanksText, SpanAlpha(elapsed - thanksStart, ThanksTime));

        // The last line rises a little while it fades in and out.
        float lastStart = thanksStart + ThanksTime;
        float lastElapsed = elapsed - lastStart;
        SetAlpha(lastText, SpanAlpha(lastElapsed, LastHoldTime));
        // Before its span lastElapsed is negative and clamps to 0, so the line waits at -20 and
        // rises to +20 over LastHoldTime.
        float rise = Mathf.Clamp01(lastElapsed / LastHoldTime);
        lastText.rectTransform.anchoredPosition = new Vector2(0f, Mathf.Lerp(-LastRise * 0.5f, LastRise * 0.5f, rise));

        // The face fades with the whole roll: in at the start, out at the very end.
        if (portrait.gameObject.activeSelf)
        {
            // This uses the same FadeTime as the other spans, but measured over the whole
            // Duration.
            portrait.color = new Color(1f, 1f, 1f, PortraitAlpha * SpanAlpha(elapsed, Duration));
        }

        // Skipping needs Esc held without a break for SkipHoldTime.
        Keyboard key = Keyboard.current;
        skipHeld = key != null && key.escapeKey.isPressed ? skipHeld + dt : 0f;

        // On a frame where both conditions hold, the finish is reported as skipped.
        if (elapsed >= Duration || skipHeld >= SkipHoldTime)
        {
            Finish(skipHeld >= SkipHoldTime);
        }
    }

    /// <summary>長さ span の間の濃さ。始めと終わりの FadeTime で出て消え、外では 0</summary>
    private float SpanAlpha(float time, float span)
    {
        // The value is also 0 exactly at 0 and at span, because min(time, span - time) is 0 there.
        if (time < 0f || time > span) return 0f;
        // Example: span 10 and fade 1.2 gives full strength from 1.2 s to 8.8 s.
        return Mathf.Clamp01(Mathf.Min(time, span - time) / FadeTime);
    }

    private static void SetAlpha(TMP_Text text, float alpha)
    {
        text.color = UiRuntimeKit.WithAlpha(text.color, alpha);
    }

    /// <summary>t = 0 で巻物の上端が画面の下端、t = 1 で巻物の下端が画面の上端</summary>
    private void ApplyRollPosition(float t)
    {
        // The column's pivot is its top edge and its anchor is the screen centre. So y = -540 puts
        // the top at the bottom of the screen, and y = 540 + rollHeight puts the bottom at the
        // top. With rollHeight 1000 it climbs from -540 to 1540.
        roll.anchoredPosition = new Vector2(0f, Mathf.Lerp(-HalfScreen, HalfScreen + rollHeight, t));
    }

    private void Finish(bool skipped)
    {
        // 先に渡す処理を外し、二重に呼ばれないようにしてから知らせる
        System.Action callback = finished;
        finished = null;
        if (musicChanged)
        {
            musicChanged = false;
            GameEvents.RaiseBgmOverrideCleared();
        }
        // Only the black back stays until the root is hidden.
        rollGroup.alpha = 0f;
        SetAlpha(thanksText, 0f);
        SetAlpha(lastText, 0f);
        portrait.gameObject.SetActive(false);
        Debug.Log(skipped ? "[ストーリー] エンドロールを飛ばしました。" : "[ストーリー] エンドロールを流し終えました。", this);
        // IsPlaying is already false here, so Update no longer runs the roll during or after the
        // callback.
        callback?.Invoke();
        // The coroutine runs on this component, so it keeps going after the callback unless this
        // object is destroyed.
        StartCoroutine(HideLater());
    }

    /// <summary>2フレーム待ってから隠す(次の画面が出るまで、黒い幕で覆っておく)</summary>
    private System.Collections.IEnumerator HideLater()
    {
        // Two yields put the hide two frames after Finish.
        yield return null;
        yield return null;
        // A roll started again in the meantime stays shown.
        if (!IsPlaying) root.SetActive(false);
    }

    private void OnDestroy()
    {
        // Gone mid-roll (scene change): the music override is not left behind.
        if (musicChanged)
        {
            musicChanged = false;
            GameEvents.RaiseBgmOverrideCleared();
        }
    }

    // =========================================================
    // 中身
    // =========================================================

    /// <summary>巻物の中身(ロゴ・娘たち・記録・制作)を、上から順に作り直す</summary>
    private void FillRoll(StoryEnding ending)
    {
        // The column is cleared on every Play, so the lines of a previous ending do not stack up.
        UiRuntimeKit.ClearChildren(roll);
        // y is measured downward from the top of the column and grows by each line's height and
        // each gap.
        float y = 0f;

        TMP_Text logo = AddLine(Loc.Get("endroll.logo"), LogoSize, textColor, ref y);
        logo.fontStyle = FontStyles.Bold;
        logo.characterSpacing = LogoSpacing;
        y += SectionGap;

        // 娘たち(仲間にした子。名簿が無ければ出さない)
        List<UnitData> cast = catalog != null && catalog.ForceConfig != null
            ? catalog.ForceConfig.BuildOwnedRoster()
            : new List<UnitData>();
        // When the roster is empty, the cast heading and its gap are left out entirely.
        if (cast.Count > 0)
        {
            AddHeading(Loc.Get("endroll.cast"), ref y);
            foreach (UnitData unit in cast)
            {
                if (unit != null) AddLine(Loc.GetCharacterName(unit), LineSize, textColor, ref y);
            }
            y += SectionGap;
        }

        // 記録(このエンドと、見たエンドの数。このエンドはまだ記録前なので、初めてなら足して数える)
        int total = System.Enum.GetValues(typeof(StoryEnding)).Length;
        // Example: 2 endings already seen and this one new gives 3.
        int seen = StoryProgress.SeenEndingCount + (StoryProgress.HasSeenEnding(ending) ? 0 : 1);
        AddHeading(Loc.Get("endroll.records"), ref y);
        AddLine(Loc.Get("ending." + ending.ToString().ToLowerInvariant()), LineSize, textColor, ref y);
        // The count shown never goes above the number of enum values.
        AddLine(Loc.Get("endroll.records.endings", Mathf.Min(seen, total), total), LineSize, subColor, ref y);
        y += SectionGap;

        // 制作(文字の表の1つの文に、改行で何行でも書ける)
        AddHeading(Loc.Get("endroll.staff"), ref y);
        // Each '\n' starts a new line, and an empty piece still takes a full line of height.
        foreach (string line in Loc.Get("endroll.staff.body").Split('\n'))
        {
            AddLine(line, LineSize, textColor, ref y);
        }

        // The final y becomes the column height, which ApplyRollPosition uses for the end of the
        // climb.
        rollHeight = y;
        roll.sizeDelta = new Vector2(ColumnWidth, rollHeight);
    }

    private void AddHeading(string text, ref float y)
    {
        TMP_Text heading = AddLine(text, HeadingSize, accentColor, ref y);
        heading.fontStyle = FontStyles.Bold;
        heading.characterSpacing = 8f;
        // Headings get an extra 12 units below them before the next line.
        y += 12f;
    }

    /// <summary>巻物の y(上端から下へ)に1行を置き、y を次の行へ進める</summary>
    private TMP_Text AddLine(string text, float size, Color color, ref float y)
    {
        float height = size * LineHeightScale;
        TMP_Text line = CreateText("Line", roll, size, color);
        line.text = text;
        RectTransform rect = line.rectTransform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.sizeDelta = new Vector2(0f, height);
        // Anchored to the top, a negative y moves the line down inside the column.
        rect.anchoredPosition = new Vector2(0f, -y);
        y += height;
        return line;
    }

    /// <summary>好感度がいちばん高い、仲間にした子の顔(同じ値なら名簿の先の子。濃さ 0 か、居なければ出さない)</summary>
    private void ShowPortrait()
    {
        UnitData best = null;
        int bestValue = int.MinValue;
        // With a portrait alpha of 0 the loop is skipped, best stays null and no portrait is
        // shown.
        if (PortraitAlpha > 0f && catalog != null && catalog.ForceConfig != null)
        {
            foreach (UnitData unit in catalog.ForceConfig.BuildOwnedRoster())
            {
                if (unit == null || unit.Portrait == null) continue;
                int value = AffectionService.Get(unit.Id);
                if (value > bestValue)
                {
                    best = unit;
                    bestValue = value;
                }
            }
        }

        portrait.gameObject.SetActive(best != null);
        if (best != null)
        {
            portrait.sprite = best.Portrait;
            // The portrait starts transparent; Update raises it through SpanAlpha.
            portrait.color = new Color(1f, 1f, 1f, 0f);
        }
    }

    // =========================================================
    // 作る
    // =========================================================

    private void Build()
    {
        UiTheme theme = catalog != null ? catalog.UiTheme : null;
        font = theme != null ? theme.Font : null;
        if (font == null)
        {
            // テーマに書体が無ければ、場にある文字の書体を借りる
            TMP_Text anyText = FindAnyObjectByType<TMP_Text>(FindObjectsInactive.Include);
            // If no text exists in the scene either, font stays null and CreateText keeps the
            // component's default font.
            if (anyText != null) font = anyText.font;
        }
        textColor = theme != null ? theme.TextColor : FallbackText;
        subColor = theme != null ? theme.SubTextColor : FallbackSub;
        accentColor = theme != null ? theme.AccentColor : FallbackAccent;

        // 画面全体を覆う、最前面のキャンバス
        GameObject canvasObject = new GameObject("Canvas",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 405 draws this canvas above the novel screen and below the BAD END card.
        canvas.sortingOrder = SortingOrder;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<CanvasScaler>());
        root = canvasObject;

        // The black back catches clicks, so nothing behind the roll can be pressed.
        UiRuntimeKit.Stretch(UiRuntimeKit.CreateImage("Back", root.transform, null, Color.black, true).rectTransform, 0f);

        // うっすら出す顔(縦横の比を保って、画面の高さいっぱい)
        portrait = UiRuntimeKit.CreateImage("Portrait", root.transform, null, new Color(1f, 1f, 1f, 0f), false);
        portrait.preserveAspect = true;
        UiRuntimeKit.Stretch(portrait.rectTransform, 0f);
        portrait.gameObject.SetActive(false);

        // 流れる巻物。上端を位置の基準にして、下から上へ動かす
        GameObject rollObject = new GameObject("Roll", typeof(RectTransform), typeof(CanvasGroup));
        rollObject.transform.SetParent(root.transform, false);
        rollGroup = rollObject.GetComponent<CanvasGroup>();
        // The column does not block raycasts; the black back is what catches clicks.
        rollGroup.blocksRaycasts = false;
        roll = (RectTransform)rollObject.transform;
        roll.anchorMin = new Vector2(0.5f, 0.5f);
        roll.anchorMax = new Vector2(0.5f, 0.5f);
        // With a top pivot, anchoredPosition sets the column's top edge, which ApplyRollPosition
        // relies on.
        roll.pivot = new Vector2(0.5f, 1f);
        roll.sizeDelta = new Vector2(ColumnWidth, 0f);

        // 感謝の文と最後のひとことは、画面の真ん中に止めて出す
        thanksText = CreateText("Thanks", root.transform, ThanksSize, textColor);
        thanksText.textWrappingMode = TextWrappingModes.Normal;
        // Thanks text wraps inside a 1200×400 box centred on the screen.
        PlaceCenter(thanksText.rectTransform, new Vector2(ColumnWidth, 400f));
        lastText = CreateText("Last", root.transform, LastSize, accentColor);
        lastText.fontStyle = FontStyles.Bold;
        lastText.textWrappingMode = TextWrappingModes.Normal;
        PlaceCenter(lastText.rectTransform, new Vector2(ColumnWidth, 200f));
    }

    private static void PlaceCenter(RectTransform rect, Vector2 size)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = Vector2.zero;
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
        // Lines do not wrap by default; only the thanks and last lines switch to Normal after
        // creation.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // No text takes clicks, so none of it blocks the black back.
        text.raycastTarget = false;
        return text;
    }
}
