/*
 * Builds and refreshes one entry in a unit list, and reports a click on it to the owning
 * UpgradeScreenController through Select. Setup stores the unit and owner, records the sibling
 * index as the card number, and may tint the tab from a PaperTheme. After that, all visuals come
 * from Render. Render runs after Setup, after SetSelected, on enable, on language change and on
 * meta point change. Every optional part is null-checked, so a prefab can leave any of them out.
 * Before Setup has given a unit, Render returns without drawing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 編成画面の左の一覧に並ぶ、ユニット 1 人分のボタン。
///
/// 押されると、持ち主の UpgradeScreenController にこのユニットを選んだことを伝える。
/// 名前・顔の絵・番号・鍵・評価のバッジの表示は Render() でまとめて更新する。
/// </summary>
public class UnitSelectButton : MonoBehaviour
{
    [Header("部品")]
    [SerializeField] private Button button;          // 左の一覧に並ぶ、名前付きの紙のボタン
    [SerializeField] private TMP_Text label;         // 紙の上の名前
    [Tooltip("色を変える背景。空なら Button の Target Graphic を使う")]
    [SerializeField] private Image background;

    [Header("【U-5】顔の絵(空でもよい)")]
    [Tooltip("顔の絵。未解放のボスは黒い影にする")]
    [SerializeField] private Image portrait;

    [Tooltip("顔の絵が無い時に出す、名前の1文字目")]
    [SerializeField] private TMP_Text placeholderText;

    [Tooltip("未解放のボスに出す鍵のアイコン")]
    [SerializeField] private GameObject lockIcon;

    [Tooltip("選ばれている時だけ出す、光る縁。これがある時は、背景の色は変えない")]
    [SerializeField] private GameObject selectedFrame;

    [Header("【UQ-3】名簿の付箋(空でもよい)")]
    [Tooltip("入れると、付箋の色を上から順に塗り分ける(背景の色を、一覧の並び順で決める)")]
    [SerializeField] private PaperTheme paperTheme;

    [Tooltip("選ばれている時に、横へずらす部分(付箋が飛び出して見える)")]
    [SerializeField] private RectTransform slideTarget;

    [Header("【RS-1】隊員カード(空でもよい)")]
    [Tooltip("カードの「No.001」の文字。番号は一覧の上から 1、2、3…(個人記録の番号と同じ)")]
    [SerializeField] private TMP_Text numberText;

    [Tooltip("まだ仲間になっていないボスに押す「機密」のハンコ。これがある時は、名前に「(未解放)」を付けない(ハンコで分かるので、名前を短くする)")]
    [SerializeField] private GameObject lockedStamp;

    [Header("色")]
    [Tooltip("選ばれていない時の色")]
    [SerializeField] private Color normalColor = new Color(1f, 1f, 1f, 0.6f);

    [Tooltip("選ばれている時の色")]
    [SerializeField] private Color selectedColor = new Color(1f, 0.85f, 0.4f, 1f);

    [Tooltip("未解放のボスの顔の絵の色(黒い影)")]
    [SerializeField] private Color lockedPortraitColor = new Color(0f, 0f, 0f, 0.9f);

    [Tooltip("選ばれている時に、横へずらす量。マイナスで左へ")]
    [SerializeField] private float selectedSlide = -16f;

    /// <summary>
    /// Stays null until Setup runs, so the Render call in OnEnable on a freshly spawned button
    /// draws nothing.
    /// </summary>
    private UnitData unit;
    private UpgradeScreenController owner;
    private bool isSelected;

    // 評価のバッジ。まだ作っていなければ Render() で作る。
    private GradeBadgeView gradeBadge;

    // 選ばれている時は、テープを最初の位置から横へずらす。
    private float slideBaseX;
    private bool hasSlideBase;

    // カードの「No.001」の番号。Setup() で一覧の並び順から決める。
    private int recordNumber;

    public UnitData Unit => unit;

    /// <summary>
    /// Awake runs before the first OnEnable, so the fallback background is already in place when
    /// Setup paints the tab colour and when Render applies the normal or selected colour.
    /// </summary>
    private void Awake()
    {
        // 背景が空なら、ボタンの Target Graphic を背景として使う
        if (background == null && button != null)
            background = button.targetGraphic as Image;
    }

    /// <summary>
    /// Each subscription here has a matching removal in OnDisable, so enabling the object again
    /// does not add a second handler.
    /// </summary>
    private void OnEnable()
    {
        // 言語が変わったら、名前を言語に合わせて表示し直す
        Loc.OnLanguageChanged += Render;

        // 評価の変更を反映する
        GameEvents.OnMetaPointsChanged += HandleMetaPointsChanged;

        if (button != null)
            button.onClick.AddListener(OnClicked);

        Render();
    }

    /// <summary>
    /// The two events are reached through their types rather than an instance, so these handlers
    /// stay attached until removed here.
    /// </summary>
    private void OnDisable()
    {
        Loc.OnLanguageChanged -= Render;
        GameEvents.OnMetaPointsChanged -= HandleMetaPointsChanged;

        if (button != null)
            button.onClick.RemoveListener(OnClicked);
    }

    // ポイントが変わったら描き直す。引数の points は使わない。
    private void HandleMetaPointsChanged(int points)
    {
        Render();
    }

    /// <summary>
    /// The caller should put the button at its place in the parent first, because both the card
    /// number and the tab colour are read from its sibling index at this moment.
    /// </summary>
    public void Setup(UnitData newUnit, UpgradeScreenController newOwner)
    {
        unit = newUnit;
        owner = newOwner;

        // 記録の番号は、一覧の中での並び順
        recordNumber = transform.GetSiblingIndex();

        // 付箋の色を、一覧の上から順に塗り分ける
        if (paperTheme != null && background != null)
            background.color = paperTheme.GetTabColor(transform.GetSiblingIndex() - 1);

        Render();
    }

    public void SetSelected(bool selected)
    {
        // Render reads the flag as soon as it is set, so the frame, slide or colour change shows
        // at once.
        isSelected = selected;
        Render();
    }

    private void OnClicked()
    {
        // A click that arrives before Setup has given a unit and owner is ignored.
        if (owner != null && unit != null)
            owner.Select(unit);
    }

    private void Render()
    {
        // Every later line assumes a unit, so an unset button stays as the prefab drew it.
        if (unit == null) return;

        // 名前(未解放のボスなら、名前の後ろに印を付ける)

        bool unlocked = MetaUpgradeService.IsUnlocked(unit);
        // The same localized name feeds both the label and the placeholder initial.
        string name = Loc.GetDisplayName(unit);

        // 鍵のハンコで「ロック中」は分かるので、名前に印を付けない
        if (label != null)
            label.text = (unlocked || lockedStamp != null) ? name : Loc.Get("upgrade.locked", name);

        // カードの「No.001」(個人記録の番号と同じ、一覧の上から数える)
        if (numberText != null)
            numberText.text = Loc.Get("record.number", recordNumber.ToString("000"));

        if (selectedFrame != null)
            selectedFrame.SetActive(isSelected);

        // When a slide target exists, it shows selection instead of the background colour, and the
        // tab colour from Setup is left as it was.
        if (slideTarget != null)
        {
            // 背景の色ではなく、付箋をはみ出させて選択を伝える。
            // 横位置は最初の位置を基準に決める。
            Vector2 pos = slideTarget.anchoredPosition;
            // The first anchored X is kept as the base, so repeated renders do not pile up the
            // offset. With a base of 10 and a slide of -16, selected sits at -6 and unselected
            // goes back to 10.
            if (!hasSlideBase)
            {
                slideBaseX = pos.x;
                hasSlideBase = true;
            }
            pos.x = slideBaseX + (isSelected ? selectedSlide : 0f);
            slideTarget.anchoredPosition = pos;
        }
        else if (background != null)
        {
            // This runs only when there is no slide target.
            background.color = isSelected ? selectedColor : normalColor;
        }

        // 未解放のボスは黒い影の顔の絵にし、鍵のアイコンを添える

        Sprite sprite = unit.Portrait;

        if (portrait != null)
        {
            portrait.sprite = sprite;
            portrait.color = unlocked ? Color.white : lockedPortraitColor;

            // 絵が無い時は顔の絵を隠し、代わりに名前の1文字目を出す
            portrait.gameObject.SetActive(sprite != null);
        }

        if (placeholderText != null)
        {
            placeholderText.gameObject.SetActive(sprite == null);
            // A locked unit always shows "?", so its name is not hinted. An unlocked unit with an
            // empty name also shows "?". Any other unlocked unit shows the first character of its
            // display name.
            placeholderText.text = !unlocked ? "?" : (string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1));
        }

        if (lockIcon != null)
            lockIcon.SetActive(!unlocked);

        // 「機密」のハンコは、鍵のアイコンと同じ時だけ出す
        if (lockedStamp != null)
            lockedStamp.SetActive(!unlocked);

        // 評価のバッジは、名前と同じフォントで重ねる
        if (gradeBadge == null)
            gradeBadge = GradeBadgeView.Attach((RectTransform)transform, label != null ? label.font : null);

        // The badge is created once and reused, and it is refreshed on every render so that point
        // changes show up.
        gradeBadge.Show(unit);
    }
}
