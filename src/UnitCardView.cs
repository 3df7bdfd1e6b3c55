/*
 * Shows one card on the unit bar: Setup turns it into a unit card and SetupRemove into the remove
 * card, and both store the theme and click action, hook the button and fill in the name and
 * portrait through RefreshTexts. After setup the owner pushes numbers and state in with SetCost,
 * SetFieldCount and SetState, which show, hide or recolour parts and need the theme stored at
 * setup to colour anything. Clicks reach the owner's action through HandleClicked. Hover changes
 * go to the handler given by SetHoverHandler, and disabling the card also reports an exit.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// ユニットカード帯(UnitCardBar)に並ぶ、カード1枚。
/// 押すと、持ち主から渡された処理(置くユニットを選ぶ・撤去を選ぶ)を呼ぶ。
/// 名前・顔の絵・配置コスト・場に出ている数と、選ばれているか・払えるか・上限かを見せる。
/// 撤去のカードも同じ部品で、SetupRemove で作る(コストと数は出さない)。
/// </summary>
public class UnitCardView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("部品")]
    [SerializeField] private Button button;
    [Tooltip("色を変える背景。空なら Button の Target Graphic を使う")]
    [SerializeField] private Image background;
    [SerializeField] private TMP_Text nameText;
    [Tooltip("配置コストの文字")]
    [SerializeField] private TMP_Text costText;
    [Tooltip("「置いた数 / 場に出せる数」の文字(空でもよい)")]
    [SerializeField] private TMP_Text countText;

    [Header("顔の絵(空でもよい)")]
    [SerializeField] private Image portrait;
    [Tooltip("顔の絵が無い時に出す、名前の1文字目")]
    [SerializeField] private TMP_Text placeholderText;

    [Header("印(空でもよい)")]
    [Tooltip("選ばれている時だけ出す、光る縁")]
    [SerializeField] private GameObject selectedFrame;
    [Tooltip("ボスのカードだけに出す印")]
    [SerializeField] private GameObject bossBadge;
    [Tooltip("暗くする時に透明度を変える。空なら背景の色だけ変える")]
    [SerializeField] private CanvasGroup canvasGroup;

    [Header("撤去のカード")]
    [Tooltip("撤去のカードの名前の、文字の表(UI)のキー")]
    [SerializeField] private string removeNameKey = "card.remove";

    [Header("色")]
    [Tooltip("置けない時(資金が足りない・上限)の透明度")]
    [SerializeField, Range(0f, 1f)] private float disabledAlpha = 0.45f;

    /// <summary>
    /// Null for the remove card, and also for a unit card set up with a null unit, which then shows
    /// an empty name and a "?" placeholder.
    /// </summary>
    private UnitData unit;
    private bool isRemoveCard;
    /// <summary>
    /// Stays null until Setup or SetupRemove runs; while it is null, SetFieldCount and SetState
    /// skip every colour change and only set text, visibility and alpha.
    /// </summary>
    private UiTheme theme;
    private Action onClicked;
    private Action<UnitCardView, bool> hoverHandler;
    /// <summary>
    /// Set on enter and cleared by ClearHover, so each enter is matched by at most one false
    /// notice, whether it comes from a pointer exit or from OnDisable.
    /// </summary>
    private bool isHovered;

    /// <summary>このカードのユニット。撤去のカードなら null。</summary>
    public UnitData Unit => unit;

    /// <summary>ユニット(ボス)のカードにする。</summary>
    public void Setup(UnitData newUnit, bool isBoss, UiTheme newTheme, Action onClick)
    {
        unit = newUnit;
        isRemoveCard = false;
        theme = newTheme;
        onClicked = onClick;
        if (bossBadge != null)
        {
            bossBadge.SetActive(isBoss);
        }
        if (costText != null)
        {
            // Turned back on because the same card may have been a remove card before, which hides
            // the cost; countText is not restored here but by the next SetFieldCount.
            costText.gameObject.SetActive(true);
        }
        HookButton();
        RefreshTexts();
    }

    /// <summary>撤去のカードにする(ユニットは持たない)。</summary>
    public void SetupRemove(UiTheme newTheme, Action onClick)
    {
        unit = null;
        isRemoveCard = true;
        theme = newTheme;
        onClicked = onClick;
        if (bossBadge != null)
        {
            bossBadge.SetActive(false);
        }
        // The remove card has no cost and no count.
        if (costText != null)
        {
            costText.gameObject.SetActive(false);
        }
        if (countText != null)
        {
            countText.gameObject.SetActive(false);
        }
        HookButton();
        RefreshTexts();
    }

    /// <summary>マウスが乗った・外れた時に知らせる相手。</summary>
    public void SetHoverHandler(Action<UnitCardView, bool> handler)
    {
        hoverHandler = handler;
    }

    /// <summary>名前と顔の絵を、いまの言語で出し直す。</summary>
    public void RefreshTexts()
    {
        // The remove card takes its name from a fixed key, while a unit card with no unit gets an
        // empty string.
        string displayName = isRemoveCard
            ? Loc.Get(removeNameKey)
            : unit != null ? Loc.GetDisplayName(unit) : string.Empty;

        if (nameText != null)
        {
            nameText.text = displayName;
        }

        Sprite sprite = unit != null ? unit.Portrait : null;
        if (portrait != null)
        {
            portrait.sprite = sprite;
            portrait.enabled = sprite != null;
        }
        if (placeholderText != null)
        {
            // The remove card never shows the letter, even though it has no portrait. A unit named
            // "Rifle" with no portrait shows "R", and an empty name shows "?".
            bool showPlaceholder = sprite == null && !isRemoveCard;
            placeholderText.gameObject.SetActive(showPlaceholder);
            placeholderText.text = string.IsNullOrEmpty(displayName) ? "?" : displayName.Substring(0, 1);
        }
    }

    /// <summary>配置コストを出す。</summary>
    public void SetCost(int cost)
    {
        if (costText != null)
        {
            costText.text = cost.ToString();
        }
    }

    /// <summary>「置いた数 / 場に出せる数」を出す。上限に届いていたら危ない色にする。</summary>
    public void SetFieldCount(int onField, int limit)
    {
        if (countText == null)
        {
            return;
        }

        // Visibility depends only on the card kind, so on the remove card the count stays hidden
        // even though its text is still written below.
        countText.gameObject.SetActive(!isRemoveCard);
        string text = Loc.Get("card.count", onField, limit);
        // At or past the limit, for example 3 of 3 or 4 of 3, the text is wrapped in a TextMeshPro
        // colour tag holding the danger colour as six hex digits. A count of 2 of 3 keeps the
        // default colour.
        if (onField >= limit && theme != null)
        {
            text = "<color=#" + ColorUtility.ToHtmlStringRGB(theme.DangerColor) + ">" + text + "</color>";
        }
        countText.text = text;
    }

    /// <summary>
    /// 選ばれているか・払えるか・上限かを見せる。払えない時と上限の時は、暗くして押せなくする。
    /// </summary>
    public void SetState(bool selected, bool affordable, bool overLimit)
    {
        // Selection plays no part in this, so a selected card can still be greyed out and
        // unclickable when funds run short or the field is full.
        bool usable = affordable && !overLimit;

        if (button != null)
        {
            button.interactable = usable;
        }
        if (selectedFrame != null)
        {
            selectedFrame.SetActive(selected);
        }
        if (canvasGroup != null)
        {
            canvasGroup.alpha = usable ? 1f : disabledAlpha;
        }

        // The button's target graphic is used only when it is an Image; with any other graphic and
        // no background, no colour is set.
        Image target = background != null ? background : button != null ? button.targetGraphic as Image : null;
        if (target != null && theme != null)
        {
            // With no selected frame, the background colour alone shows the selection.
            target.color = selected && selectedFrame == null
                ? theme.SelectColor
                : usable ? theme.PanelColor : theme.DisabledColor;
        }

        if (costText != null && theme != null)
        {
            // Only a shortage of funds reddens the cost; a full field shows on the count instead.
            costText.color = affordable ? theme.TextColor : theme.DangerColor;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isHovered = true;
        hoverHandler?.Invoke(this, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        ClearHover();
    }

    /// <summary>
    /// A card hidden under the cursor never gets the exit, so the bar is told here instead.
    /// </summary>
    private void OnDisable()
    {
        ClearHover();
    }

    private void ClearHover()
    {
        // Without this guard, disabling a card the cursor was never on would send an exit the
        // owner never saw an enter for.
        if (!isHovered)
        {
            return;
        }
        isHovered = false;
        hoverHandler?.Invoke(this, false);
    }

    // Removed first, so a card set up twice (or cloned from a hooked template) calls once per
    // click.
    private void HookButton()
    {
        if (button == null)
        {
            return;
        }
        button.onClick.RemoveListener(HandleClicked);
        button.onClick.AddListener(HandleClicked);
    }

    private void HandleClicked()
    {
        // Null until Setup or SetupRemove, so a click before setup does nothing.
        onClicked?.Invoke();
    }
}
