/*
 * Draws one squad slot card: the empty or filled group, the portrait or name initial, the name, a
 * state line and an HP bar. Show takes the unit, the focus flag and whether removal is allowed. It
 * caches the flags, and it rewrites the portrait and name only when the unit differs from the one
 * last shown. ShowState writes the state text, but only when the text changes, and stretches the
 * HP bar. Pointer enter, pointer exit and OnDisable flip a hover flag, and RefreshButtons combines
 * it with the cached fill and remove flags to show or hide the change and remove buttons.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 鍛錬場の右に縦に並んだ4つの枠の1つ。UI の表示だけを作る。
/// 選んでいる枠だけ後ろの板を明るくし、空の枠は「+ 追加」を出す。入っている子には、マウスが乗っている間だけ
/// 「変える」「外す」のボタンを出す。
/// </summary>
public class TrainingRangeSlotView : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
{
    // ── ボタン ──────────────
    [Header("ボタン")]
    [Tooltip("札全体(空の時は追加、入っている時は「この枠を選ぶ」)")]
    [SerializeField] private Button cardButton;
    [SerializeField] private Button changeButton;
    [SerializeField] private Button removeButton;

    // ── 中身 ──────────────
    [Header("中身")]
    [Tooltip("子が入っている時だけ出す物をまとめた入れ物")]
    [SerializeField] private GameObject filledGroup;

    [Tooltip("空の時だけ出す物(「+ 追加」)")]
    [SerializeField] private GameObject emptyGroup;

    [SerializeField] private Image portrait;

    [Tooltip("顔の絵が無い時に出す、名前の1文字目")]
    [SerializeField] private TMP_Text portraitInitial;

    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text stateText;

    [Tooltip("HP の帯の中身(右端の位置を割合で動かす)")]
    [SerializeField] private RectTransform hpFill;

    // ── 選んでいる時の見た目 ──────────────
    [Header("選んでいる時の見た目")]
    [SerializeField] private Image background;

    [Tooltip("選んでいる時だけ濃くする縁")]
    [SerializeField] private Image focusFrame;

    [SerializeField] private Color normalColor = new Color(0.10f, 0.10f, 0.11f, 1f);
    [SerializeField] private Color focusedColor = new Color(0.16f, 0.14f, 0.10f, 1f);

    [Tooltip("選んでいない時の縁の濃さ(0〜1)")]
    [SerializeField, Range(0f, 1f)] private float normalFrameAlpha = 0.2f;

    [Tooltip("選んでいる時の縁の濃さ(0〜1)")]
    [SerializeField, Range(0f, 1f)] private float focusedFrameAlpha = 0.95f;

    [Tooltip("ふだんの状態の文字の色")]
    [SerializeField] private Color stateColor = new Color(0.62f, 0.64f, 0.67f, 1f);

    [Tooltip("倒れている・演出中の時の文字の色")]
    [SerializeField] private Color stateAlertColor = new Color(0.85f, 0.35f, 0.30f, 1f);

    /// <summary>
    /// Starts null, so a first Show with a null unit returns at the unit comparison without
    /// touching portrait or name.
    /// </summary>
    private UnitData shownUnit;
    private string lastState;
    /// <summary>
    /// Cached because pointer events carry no unit, yet RefreshButtons still has to know whether
    /// the slot is filled and removable.
    /// </summary>
    private bool shownFilled;
    private bool shownCanRemove;
    private bool hovered;

    // ── プロパティ ──────────────
    public Button CardButton => cardButton;
    public Button ChangeButton => changeButton;
    public Button RemoveButton => removeButton;

    // ── イベント ──────────────

    /// <summary>マウスが板の上に入ったら、子がいる枠だけ変える・外すの印を出す。</summary>
    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        hovered = true;
        RefreshButtons();
    }

    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        hovered = false;
        RefreshButtons();
    }

    /// <summary>
    /// 板が隠れた時にマウスが乗ったままの印を残さないようにする。
    /// </summary>
    private void OnDisable()
    {
        // Clearing the flag hides both buttons, so they stay hidden when the card comes back until
        // the pointer enters again.
        hovered = false;
        RefreshButtons();
    }

    // ── 公開メソッド ────────────

    /// <summary>
    /// 中身(空か、人)と選んでいるかを書く。canRemove が true の時だけ「外す」の印を出す。
    /// </summary>
    public void Show(UnitData unit, bool focused, bool canRemove)
    {
        bool filled = unit != null;
        // The helper calls SetActive only when the state actually differs.
        SetActive(filledGroup, filled);
        SetActive(emptyGroup, !filled);
        shownFilled = filled;
        shownCanRemove = canRemove;
        RefreshButtons();

        if (background != null)
        {
            // Focus styling needs a filled slot, so a focused empty slot still gets normalColor
            // and normalFrameAlpha.
            background.color = filled && focused ? focusedColor : normalColor;
        }
        if (focusFrame != null)
        {
            // Only the alpha is replaced, which keeps the frame's RGB as set on the Image.
            Color frame = focusFrame.color;
            frame.a = filled && focused ? focusedFrameAlpha : normalFrameAlpha;
            focusFrame.color = frame;
        }

        // Background, frame and buttons above are updated on every call; only the portrait and
        // name work below is skipped for the same unit.
        if (unit == shownUnit)
        {
            return;
        }
        shownUnit = unit;
        // Forces the next ShowState to write text and color even if the new unit's state string
        // matches the old one.
        lastState = null;

        Sprite face = unit != null ? unit.Portrait : null;
        if (portrait != null)
        {
            portrait.sprite = face;
            portrait.enabled = face != null;
        }
        string name = unit != null ? Loc.GetDisplayName(unit) : string.Empty;
        if (portraitInitial != null)
        {
            // 絵が無い時の代わりに、名前の1文字目を大きく出す。
            portraitInitial.text = face == null && !string.IsNullOrEmpty(name) ? name.Substring(0, 1) : string.Empty;
        }
        if (nameText != null)
        {
            nameText.text = name;
        }
    }

    /// <summary>
    /// 状態(「動ける」「倒れた」「演出中」)と HP の帯の長さを書く。
    /// </summary>
    public void ShowState(string state, bool alert, float hpRatio)
    {
        // The color is written only together with the text, that is, when the string changes.
        if (stateText != null && state != lastState)
        {
            lastState = state;
            stateText.text = state;
            stateText.color = alert ? stateAlertColor : stateColor;
        }
        if (hpFill != null)
        {
            // For example, 0.75 puts anchorMax.x at 0.75, and with zero offsets the fill covers
            // the left three quarters of its parent. Values such as 1.3 become 1, and negative
            // values become 0.
            float clamped = Mathf.Clamp01(hpRatio);
            // Approximately skips rewriting the rect when the width is unchanged, which happens on
            // most timed refreshes.
            if (!Mathf.Approximately(hpFill.anchorMax.x, clamped))
            {
                hpFill.anchorMin = Vector2.zero;
                hpFill.anchorMax = new Vector2(clamped, 1f);
                hpFill.offsetMin = Vector2.zero;
                hpFill.offsetMax = Vector2.zero;
            }
        }
    }

    // ── プライベートメソッド ────────────

    /// <summary>マウスが乗っている枠だけ、変える・外すの印を出す(誰もいない枠には何も出さない)。</summary>
    private void RefreshButtons()
    {
        if (removeButton != null)
        {
            // Remove needs hover, a filled slot and permission to remove; change needs only hover
            // and a filled slot.
            removeButton.gameObject.SetActive(hovered && shownFilled && shownCanRemove);
        }
        if (changeButton != null)
        {
            changeButton.gameObject.SetActive(hovered && shownFilled);
        }
    }

    private static void SetActive(GameObject target, bool active)
    {
        if (target != null && target.activeSelf != active)
        {
            target.SetActive(active);
        }
    }
}
