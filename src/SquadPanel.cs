/*
 * Builds one row per owned unit from a hidden template, then redraws the whole screen in Render:
 * each row, the used and remaining force texts, the gauge fill, a preview band over the gauge, and
 * the warning line. ShowPreview, HidePreview, ChangeCount and TryAdd are the public entry points,
 * and each one updates panel state and then calls Render. Counts, costs and capacity are read from
 * SquadService and ForceConfig on every render, so the panel only keeps display state: the row
 * pool, the hovered unit with its delta, and a timed limit notice. Update only expires that notice
 * and pulses the preview alpha.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 部隊編成画面の本体: 所有ユニットの一覧を作り、使用戦力・残り戦力のゲージを動かす。
/// </summary>
public class SquadPanel : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("管理可能戦力の設定(Assets/Data/ForceConfig)")]
    [SerializeField] private ForceConfig forceConfig;
    [Tooltip("色を取る UiTheme")]
    [SerializeField] private UiTheme theme;

    [Header("一覧")]
    [Tooltip("札を入れる親(Grid Layout Group 付き。スクロールの中身)")]
    [SerializeField] private Transform rowContainer;
    [Tooltip("札の見本(非表示にしておき、人数分だけ複製して使う)")]
    [SerializeField] private SquadRowView rowTemplate;

    [Header("戦力の表示")]
    [Tooltip("使用戦力 / 運用可能戦力(例:24 / 30)")]
    [SerializeField] private TMP_Text usedText;
    [Tooltip("残りの使える戦力(例:残り 6)")]
    [SerializeField] private TMP_Text remainingText;
    [Tooltip("ゲージの中身。横の長さ(右のアンカー)を、使用戦力の割合にする")]
    [SerializeField] private RectTransform gaugeFill;
    [Tooltip("ゲージの中身の画像(上限を超えたら赤くする)")]
    [SerializeField] private Image gaugeFillImage;
    [Tooltip("上限を超えた時・1人もいない時の警告の文字")]
    [SerializeField] private TMP_Text warningText;

    [Header("【SP-1】押す前の予告")]
    [Tooltip("ゲージの上に重ねる、増える分・減る分の区間。横の範囲(左右のアンカー)を、今の使用戦力から押した後の使用戦力までにする")]
    [SerializeField] private RectTransform previewFill;
    [Tooltip("予告の区間の画像(増える分は明るい色、上限を超える時は赤、減る分は暗い色。濃さを点滅させる)")]
    [SerializeField] private Image previewFillImage;
    [Tooltip("点滅の速さ(1秒に何往復するか)。【仮置き】1")]
    [SerializeField, Min(0f)] private float previewPulseSpeed = 1f;
    [Tooltip("点滅の一番薄い時の濃さ(0〜1)。【仮置き】0.35")]
    [SerializeField, Range(0f, 1f)] private float previewMinAlpha = 0.35f;
    [Tooltip("点滅の一番濃い時の濃さ(0〜1)。【仮置き】0.85")]
    [SerializeField, Range(0f, 1f)] private float previewMaxAlpha = 0.85f;
    [Tooltip("予告の区間の下に出す「+6」「-6」の札")]
    [SerializeField] private TMP_Text previewTag;

    [Header("【SQ-4】文字の並び")]
    [Tooltip("「使用戦力 …」と「残り …」の間のすき間(ピクセル)。使用戦力の文字の長さに合わせて、残りをすぐ右に置く")]
    [SerializeField, Min(0f)] private float remainingGap = 28f;
    [Tooltip("左の文字と、右の警告の文字の間に空けるすき間(ピクセル)")]
    [SerializeField, Min(0f)] private float warningGap = 32f;

    [Header("【SQ-4】配備枠が満杯の知らせ")]
    [Tooltip("上限で + を押した時に、警告の欄へ「満杯」の文を出しておく時間(秒)。【仮置き】2.5")]
    [SerializeField, Min(0f)] private float limitNoticeSeconds = 2.5f;

    [Header("ボタン")]
    [SerializeField] private Button backButton;

    /// <summary>
    /// Pool of row views; it grows when the roster is longer but never shrinks, and BuildRows hides
    /// any spare rows.
    /// </summary>
    private readonly List<SquadRowView> rows = new List<SquadRowView>();
    /// <summary>
    /// Unit whose full notice is shown until the unscaled time stored in limitNoticeUntil.
    /// </summary>
    private UnitData limitNoticeUnit;
    private float limitNoticeUntil;

    // 警告の欄の配置(起動時の横幅と、使用戦力の文字の開始位置)
    private float warningBaseWidth;
    /// <summary>
    /// Read once in Awake and used by LayoutTopTexts as the left edge from which the remaining text
    /// is placed.
    /// </summary>
    private float usedLeft;

    // 押す前の予告の状態
    private UnitData previewUnit;
    /// <summary>
    /// Together with previewUnit, this identifies the hovered button, and HidePreview clears the
    /// preview only when both values match.
    /// </summary>
    private int previewDelta;
    /// <summary>
    /// Base preview color; Update scales only its alpha for the pulse.
    /// </summary>
    private Color previewColor;
    private bool previewVisible;

    private void Awake()
    {
        // チュートリアルの指差し先
        if (usedText != null && gaugeFill != null)
        {
            TutorialAnchor.MarkArea(
                usedText.rectTransform, gaugeFill.parent as RectTransform, TutorialHighlightTarget.SquadGauge, "GuideGaugeArea", 0f);
        }
        TutorialAnchor.Mark(warningText, TutorialHighlightTarget.SquadWarning);

        if (warningText != null)
        {
            // Stored before LayoutTopTexts ever resizes the warning, so it stays the upper limit
            // for the warning width.
            warningBaseWidth = warningText.rectTransform.sizeDelta.x;
        }
        if (usedText != null)
        {
            usedLeft = usedText.rectTransform.anchoredPosition.x;
        }
    }

    private void OnEnable()
    {
        // The matching unsubscribe in OnDisable keeps the handler from being added again each time
        // the panel is reopened.
        Loc.OnLanguageChanged += Render;

        if (backButton != null)
        {
            backButton.onClick.AddListener(HandleBackClicked);
        }

        // BuildRows must run before Render, because Render only draws the rows already in the
        // pool.
        BuildRows();
        Render();
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= Render;

        if (backButton != null)
        {
            backButton.onClick.RemoveListener(HandleBackClicked);
        }

        // Cleared so that a stale hover preview or full notice does not show the next time the
        // panel is enabled.
        previewUnit = null;
        limitNoticeUnit = null;
    }

    private void Update()
    {
        // 満杯の知らせの時間
        if (limitNoticeUnit != null && Time.unscaledTime >= limitNoticeUntil)
        {
            limitNoticeUnit = null;
            Render();
        }

        // 予告の区間の点滅(不透明度だけを動かすので Render は要らない)
        if (!previewVisible || previewFillImage == null)
        {
            return;
        }
        // t moves between 0 and 1; at a speed of 1 it makes one full cycle per second, and at 0.25
        // s the sine is 1, so t is 1 and the alpha reaches its highest value.
        float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * previewPulseSpeed * Mathf.PI * 2f);
        Color c = previewColor;
        // The final alpha is the base alpha times a value between the lowest and highest pulse
        // alpha, so a base alpha of 1 pulses between 0.35 and 0.85.
        c.a = previewColor.a * Mathf.Lerp(previewMinAlpha, previewMaxAlpha, t);
        previewFillImage.color = c;
    }

    /// <summary>
    /// 予告: 押すと人数がどこまで増減するか。
    /// 札から呼ぶ。押す前に戦力の区間がどこまで動くかを見せて判断させる。
    /// </summary>
    public void ShowPreview(UnitData unit, int delta)
    {
        previewUnit = unit;
        previewDelta = delta;
        Render();
    }

    /// <summary>予告の消去。</summary>
    public void HidePreview(UnitData unit, int delta)
    {
        // An exit from a button that is no longer the current preview is ignored, so it cannot
        // erase the preview of a button entered after it.
        if (previewUnit != unit || previewDelta != delta)
        {
            return;
        }
        previewUnit = null;
        Render();
    }

    public void ChangeCount(UnitData unit, int delta)
    {
        if (forceConfig == null || unit == null)
        {
            return;
        }

        int current = SquadService.GetCount(forceConfig, unit);
        // Adds delta to the stored count with no per-type max check here; TryAdd is the path that
        // checks the max before adding.
        SquadService.SetCount(forceConfig, unit, current + delta);

        Render();
    }

    public bool TryAdd(UnitData unit)
    {
        if (forceConfig == null || unit == null)
        {
            return false;
        }

        // 上限に達していたら、SE を鳴らして「満杯」の知らせを出す
        if (SquadService.GetCount(forceConfig, unit) >= forceConfig.GetMaxPerType(unit))
        {
            GameEvents.RaiseSoundRequested(SoundId.Error);
            limitNoticeUnit = unit;
            limitNoticeUntil = Time.unscaledTime + limitNoticeSeconds;
            Render();
            return false;
        }

        GameEvents.RaiseSoundRequested(SoundId.Click);
        // ChangeCount renders, so no separate Render call is needed on this path.
        ChangeCount(unit, 1);
        return true;
    }

    // ---- 内部処理 ----

    private void BuildRows()
    {
        if (forceConfig == null || rowContainer == null || rowTemplate == null)
        {
            Debug.LogError("[部隊編成] Force Config / Row Container / Row Template のどれかが未設定です。", this);
            return;
        }

        // The template stays hidden so it does not appear as an extra row.
        rowTemplate.gameObject.SetActive(false);
        List<UnitData> roster = forceConfig.BuildOwnedRoster();

        // Only the missing rows are created: with 3 pooled rows and 5 owned units, two more are
        // made, named SquadRow_3 and SquadRow_4.
        while (rows.Count < roster.Count)
        {
            SquadRowView row = Instantiate(rowTemplate, rowContainer, false);
            row.name = "SquadRow_" + rows.Count;
            rows.Add(row);
        }

        for (int i = 0; i < rows.Count; i++)
        {
            // Rows past the roster length are turned off rather than destroyed, so they can be
            // reused later.
            bool active = i < roster.Count;
            rows[i].gameObject.SetActive(active);
            if (active)
            {
                rows[i].Setup(roster[i], this);
            }
        }
    }

    private void Render()
    {
        if (forceConfig == null)
        {
            return;
        }

        Color accent = theme != null ? theme.AccentColor : Color.yellow;
        Color disabled = theme != null ? theme.DisabledColor : Color.gray;

        foreach (SquadRowView row in rows)
        {
            // Spare inactive rows and rows without a unit are skipped.
            if (!row.gameObject.activeSelf || row.Unit == null)
            {
                continue;
            }
            row.Render(
                forceConfig.GetCost(row.Unit),
                SquadService.GetCount(forceConfig, row.Unit),
                forceConfig.GetMaxPerType(row.Unit),
                accent,
                disabled);
        }

        // 戦力ゲージ
        int used = SquadService.GetUsed(forceConfig);
        int capacity = SquadService.GetCapacity(forceConfig);
        bool overCapacity = used > capacity;
        bool noSquad = SquadService.GetTotalCount(forceConfig) <= 0;

        // 押す前の予告(いまカーソルが乗っている札の + / −)
        int previewChange = GetPreviewChange();
        bool previewing = previewChange != 0;
        int previewed = used + previewChange;
        bool afterOver = previewed > capacity;
        Color danger = theme != null ? theme.DangerColor : Color.red;
        // While previewing, the text color follows the state after the press; otherwise it follows
        // the current state.
        bool textDanger = previewing ? afterOver : overCapacity;

        if (usedText != null)
        {
            usedText.text = previewing
                ? Loc.Get("squad.used_preview", used, previewed, capacity)
                : Loc.Get("squad.used", used, capacity);
            usedText.color = textDanger
                ? danger
                : (theme != null ? theme.TextColor : Color.white);
        }
        if (remainingText != null)
        {
            remainingText.text = previewing
                ? Loc.Get("squad.remaining_preview", capacity - used, capacity - previewed)
                : Loc.Get("squad.remaining", capacity - used);
            remainingText.color = textDanger
                ? danger
                : (theme != null ? theme.SubTextColor : Color.gray);
        }

        // 左の文字の長さに合わせて「残り …」を置き、「残り …」のあとに警告を置く
        LayoutTopTexts();

        // 今の使用戦力の割合。押す前の予告でも変えない
        float ratio = ToRatio(used, capacity);
        if (gaugeFill != null)
        {
            gaugeFill.anchorMax = new Vector2(ratio, 1f);
        }
        if (gaugeFillImage != null)
        {
            gaugeFillImage.color = overCapacity ? danger : accent;
        }

        // 押す前の予告: 今の値から増減後までの区間をゲージに重ねる
        RenderPreview(previewing, previewChange, ratio, ToRatio(previewed, capacity), afterOver, danger);

        if (warningText != null)
        {
            // 上限で + を押した時の知らせが最優先。いま + にカーソルが乗っている札が
            // 満杯なら、押す前でも先出しする
            UnitData limitUnit = limitNoticeUnit != null ? limitNoticeUnit : GetHoveredFullUnit();
            if (limitUnit != null)
            {
                warningText.gameObject.SetActive(true);
                warningText.text = Loc.Get("squad.limit_full",
                    Loc.GetDisplayName(limitUnit), forceConfig.GetMaxPerType(limitUnit));
                // Red is used while the timed notice after a press is showing, and the accent
                // color is used for the notice shown on hover before a press.
                warningText.color = limitNoticeUnit != null ? danger : accent;
                // Returning here skips the over-capacity and empty warnings.
                return;
            }

            // 押したら上限を超える時は、押す前から超過を知らせる
            bool previewOver = previewing && previewChange > 0 && previewed > capacity && !overCapacity;
            // When none of the three cases holds, the text below is still set but stays hidden.
            warningText.gameObject.SetActive(overCapacity || noSquad || previewOver);
            if (previewOver)
            {
                warningText.text = Loc.Get("squad.warning_preview_over", previewed - capacity);
            }
            else
            {
                warningText.text = overCapacity
                    ? Loc.Get("squad.warning_over", used - capacity)
                    : Loc.Get("squad.warning_empty");
            }
            warningText.color = danger;
        }
    }

    /// <summary>いま + にカーソルが乗っている札が上限なら、その型(満杯の知らせを出す対象)。</summary>
    private UnitData GetHoveredFullUnit()
    {
        if (previewUnit == null || previewDelta <= 0)
        {
            return null;
        }
        // Returns the unit only when its count has reached or passed its per-type max.
        return SquadService.GetCount(forceConfig, previewUnit) < forceConfig.GetMaxPerType(previewUnit)
            ? null
            : previewUnit;
    }

    /// <summary>
    /// 戦力の表示と警告の文字の配置。
    /// 「使用戦力 …」のすぐ右へ「残り …」を置き、その右から右端までを警告の幅にする
    /// (起動時の警告の幅を超えない)。
    /// </summary>
    private void LayoutTopTexts()
    {
        if (usedText == null || remainingText == null)
        {
            return;
        }

        // 左の文字の幅
        RectTransform usedRect = usedText.rectTransform;
        // The preferred width is rounded up to whole pixels and padded by 4.
        float usedWidth = Mathf.Ceil(usedText.GetPreferredValues(usedText.text).x) + 4f;
        usedRect.sizeDelta = new Vector2(usedWidth, usedRect.sizeDelta.y);

        // 「残り …」は左の文字の右端のすぐあとへ
        RectTransform remainingRect = remainingText.rectTransform;
        // For example, a usedLeft of 0, a width of 120 and a gap of 28 put the remaining text at x
        // = 148.
        float remainingLeft = usedLeft + usedWidth + remainingGap;
        remainingRect.anchoredPosition = new Vector2(remainingLeft, remainingRect.anchoredPosition.y);
        float remainingWidth = Mathf.Ceil(remainingText.GetPreferredValues(remainingText.text).x) + 4f;
        remainingRect.sizeDelta = new Vector2(remainingWidth, remainingRect.sizeDelta.y);

        if (warningText == null || !(warningText.rectTransform.parent is RectTransform parent))
        {
            return;
        }

        // 警告は「残り …」のあとから右端まで
        RectTransform rect = warningText.rectTransform;
        float warningLeft = remainingLeft + remainingWidth + warningGap;
        // For example, a parent width of 800, a warning x of 0 and a left edge of 400 give 400,
        // which is then limited by the start-up width, so 300 if that width was 300.
        float warningWidth = parent.rect.width + rect.anchoredPosition.x - warningLeft;
        rect.sizeDelta = new Vector2(Mathf.Clamp(warningWidth, 0f, warningBaseWidth), rect.sizeDelta.y);
    }

    /// <summary>
    /// 押した時に実際に変わる戦力の増減(端で止まるので、0 ということもある)。
    /// 実際に変わる人数に、1 人あたりの戦力を掛けて求める。
    /// </summary>
    private int GetPreviewChange()
    {
        if (previewUnit == null || previewDelta == 0)
        {
            return 0;
        }

        int value = SquadService.GetCount(forceConfig, previewUnit);
        // For example, a count of 4, a max of 5, a delta of +1 and a cost of 6 give next = 5 and a
        // change of 6; at a count of 5, next stays 5 and the change is 0.
        int next = Mathf.Clamp(value + previewDelta, 0, forceConfig.GetMaxPerType(previewUnit));
        return (next - value) * forceConfig.GetCost(previewUnit);
    }

    private void RenderPreview(
        bool previewing, int change,
        float fromRatio, float toRatio, bool afterOver, Color bad)
    {
        previewVisible = previewing;

        // 区間(今の値から押した後の値まで)
        if (previewFill != null)
        {
            previewFill.gameObject.SetActive(previewing);
            if (previewing)
            {
                // Min and Max let a decrease draw correctly: going from 0.8 to 0.6 gives a band
                // from 0.6 to 0.8.
                previewFill.anchorMin = new Vector2(Mathf.Min(fromRatio, toRatio), 0f);
                previewFill.anchorMax = new Vector2(Mathf.Max(fromRatio, toRatio), 1f);
            }
        }

        // 増える分は明るい色・上限を超えたら赤・減る分は暗い色。色は UiTheme から取り、無ければ既定の色
        Color add = theme != null ? theme.AccentColor : Color.yellow;
        Color remove = theme != null ? theme.BackdropColor : Color.black;
        // A change of zero or less uses the remove color; at zero the band is hidden anyway.
        previewColor = change > 0 ? (afterOver ? bad : add) : remove;
        if (previewFillImage != null)
        {
            previewFillImage.color = previewColor;
        }

        // 「+6」「-6」の札。区間の中ほどに出す
        if (previewTag == null)
        {
            return;
        }
        previewTag.gameObject.SetActive(previewing);
        if (!previewing)
        {
            return;
        }
        // The tag is anchored at the middle of the band, which is 0.7 for a band from 0.6 to 0.8.
        float center = (fromRatio + toRatio) * 0.5f;
        RectTransform tagRect = previewTag.rectTransform;
        tagRect.anchorMin = new Vector2(center, 0f);
        tagRect.anchorMax = new Vector2(center, 0f);
        // The remove text is given -change, so a change of -6 is passed as 6.
        previewTag.text = change > 0 ? Loc.Get("squad.preview_add", change) : Loc.Get("squad.preview_remove", -change);
        previewTag.color = change > 0
            ? (afterOver ? bad : add)
            : (theme != null ? theme.SubTextColor : Color.gray);
    }

    private static float ToRatio(int value, int capacity)
    {
        // With no capacity, the gauge is full if anything is used and empty otherwise, which also
        // avoids dividing by zero.
        if (capacity <= 0)
        {
            return value > 0 ? 1f : 0f;
        }
        // The ratio is clamped, so 36 of 30 fills the gauge to 1, and the over-capacity state is
        // shown by color instead.
        return Mathf.Clamp01(value / (float)capacity);
    }

    private void HandleBackClicked()
    {
        // The back button only raises this event; the panel itself does not close here.
        GameEvents.RaiseHomeBackRequested();
    }
}
