/*
 * Shows one ability button. Setup fixes the ability, hotkey label, cost and click callback.
 * SetState, called every frame by the owning bar, toggles the cooldown fill and seconds, the
 * unavailable overlay and the targeting frame. Pointer enter and exit, and being disabled while
 * hovered, are reported to a handler the bar installs, which decides on the tooltip. SetState
 * remembers whether the button was usable on the previous call, so the motion helper plays its
 * sweep only on the change to usable, and the seconds text is rebuilt only when the rounded-up
 * second changes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// アビリティ1個ぶんのボタン。アイコン・名前・キー・コスト・クールタイムの幕と秒数、
/// 使えない時の暗い幕、対象を選んでいる途中の光る縁を出し分ける。
/// クールタイムの秒数の文字は、整数秒が変わった時だけ作り直す。
/// </summary>
public class AbilityButtonView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// 説明カードを出すための、表示側からの合図。
    /// </summary>
    private Action<AbilityButtonView, bool> onHoverChanged;

    [Header("部品")]
    [SerializeField] private Button button;
    [Tooltip("アイコン")]
    [SerializeField] private Image icon;
    [SerializeField] private TMP_Text nameText;
    [Tooltip("キーの名前(Z など)")]
    [SerializeField] private TMP_Text keyText;
    [Tooltip("クールタイムの暗い幕(Image の Type を Filled・Radial 360 にしておく)")]
    [SerializeField] private Image cooldownFill;
    [Tooltip("クールタイムの残り秒数")]
    [SerializeField] private TMP_Text cooldownText;
    [Tooltip("使うのにかかる資金の数字(ユニットのカードのコストと同じ見た目)")]
    [SerializeField] private TMP_Text costText;
    [Tooltip("コストの文字の色(足りない時の赤)を決める見た目の設定")]
    [SerializeField] private UiTheme theme;
    [Tooltip("戦闘中でない時に重ねる、暗い幕")]
    [SerializeField] private Image unavailableOverlay;
    [Tooltip("場所を選んでいる途中だけ出す、光る縁")]
    [SerializeField] private Image selectedFrame;

    [Tooltip("【DK-3】浮き上がり・光の帯・出てくる動きを受け持つ係(空なら動かない)")]
    [SerializeField] private DockCardMotion motion;

    private AbilityData ability;
    private Action onClick;
    // キーの表示。なければ空文字。
    private string keyName = string.Empty;
    private bool isHovered;
    // 前のフレームで使える状態だったか(使えるようになった瞬間に光の帯を流すため)。
    private bool hasReadyState;
    private bool wasReady;
    // いま表示している残り秒数(出していなければ -1)。
    private int shownSeconds = -1;

    /// <summary>このボタンのアビリティ。</summary>
    public AbilityData Ability
    {
        get { return ability; }
    }

    /// <summary>キーの文字。</summary>
    public string KeyLabel
    {
        get { return keyName; }
    }

    /// <summary>
    /// 説明のカードを出すための、表示側からの合図を受け取る(持ち主は AbilityBar)。
    /// </summary>
    public void SetHoverHandler(Action<AbilityButtonView, bool> handler)
    {
        onHoverChanged = handler;
    }

    private void OnEnable()
    {
        if (button != null)
        {
            // Added in OnEnable and removed in OnDisable, so a disable/enable cycle does not
            // register the click twice.
            button.onClick.AddListener(HandleClick);
        }
    }

    private void OnDisable()
    {
        if (button != null)
        {
            button.onClick.RemoveListener(HandleClick);
        }

        // 畳まれた時に点いたままだと、説明カードが残ってしまうので伝える。
        if (isHovered)
        {
            isHovered = false;
            onHoverChanged?.Invoke(this, false);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isHovered = true;
        onHoverChanged?.Invoke(this, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isHovered = false;
        onHoverChanged?.Invoke(this, false);
    }

    /// <summary>
    /// ボタンの中身を組み立てる。
    /// </summary>
    public void Setup(AbilityData newAbility, string keyLabel, Action clicked)
    {
        ability = newAbility;
        onClick = clicked;
        // KeyLabel is normalised to an empty string, while keyText gets the raw label and is
        // hidden when it is null or empty.
        keyName = keyLabel ?? string.Empty;

        if (icon != null)
        {
            Sprite sprite = ability != null ? ability.Icon : null;

            icon.sprite = sprite;
            icon.gameObject.SetActive(sprite != null);

            if (ability != null)
            {
                icon.color = ability.EffectColor;
            }
        }

        if (keyText != null)
        {
            keyText.text = keyLabel;
            keyText.gameObject.SetActive(!string.IsNullOrEmpty(keyLabel));
        }

        if (costText != null)
        {
            costText.text = ability != null ? ability.UseCost.ToString() : string.Empty;
        }

        RefreshTexts();

        // まだクールタイムの記録がないので、いったん「使える」にしておく(次のフレームから本物になる)。
        SetState(0f, true, false);
    }

    public void RefreshTexts()
    {
        if (nameText == null || ability == null)
        {
            return;
        }

        string abilityName = string.IsNullOrEmpty(ability.NameKey) ? ability.Id : Loc.Get(ability.NameKey);
        // The label includes the level from AbilityLevelService; RefreshTexts recomputes both the
        // name and the level.
        nameText.text = Loc.Get("ability.name_level", abilityName, AbilityLevelService.GetLevel(ability));
    }

    /// <summary>
    /// 毎フレーム呼んでもよい(見た目は同じまま終わる)。
    /// </summary>
    public void SetState(float remaining, bool isAvailable, bool isTargeting, bool canAfford = true)
    {
        // 足りない時の赤は、使える・使えないのどちらでも出す。
        if (costText != null && theme != null)
        {
            // Only the cost color reflects affordability; the overlay below also darkens the
            // button when the cost can't be paid.
            costText.color = canAfford ? theme.TextColor : theme.DangerColor;
        }

        // 資金が足りない時は使えない扱いにする。
        isAvailable &= canAfford;

        // With no ability, total is 0, so onCooldown is false and the fill and seconds stay
        // hidden.
        float total = ability != null ? AbilityLevelService.GetStats(ability).Cooldown : 0f; // クールタイム(秒)の総時間
        bool onCooldown = remaining > 0f && total > 0f;

        if (cooldownFill != null)
        {
            SetActive(cooldownFill.gameObject, onCooldown);

            if (onCooldown)
            {
                // 暗い幕は、終わるまでの時間に応じて残り幅になる(Filled・Radial 360 → 時計で終わる)。
                cooldownFill.fillAmount = Mathf.Clamp01(remaining / total);
            }
        }

        // 残りの数は整数の秒のまま——秒が変わった時だけ文字を作る。
        if (cooldownText != null)
        {
            SetActive(cooldownText.gameObject, onCooldown);

            // CeilToInt shows 2.1 s as 3 and 0.3 s as 1. Off cooldown the value is -1, so the next
            // cooldown always rewrites the text.
            int seconds = onCooldown ? Mathf.CeilToInt(remaining) : -1;
            if (seconds != shownSeconds)
            {
                shownSeconds = seconds;
                if (onCooldown)
                {
                    cooldownText.text = seconds.ToString();
                }
            }
        }

        if (unavailableOverlay != null)
        {
            SetActive(unavailableOverlay.gameObject, !isAvailable);
        }

        if (selectedFrame != null)
        {
            SetActive(selectedFrame.gameObject, isTargeting);
        }

        // Usable only when in battle, affordable and off cooldown.
        bool canUse = isAvailable && !onCooldown;

        // 見た目の仕上げは係に任せる。対象を選んでいる間は浮かせ、
        // 使えるようになった瞬間に光の帯を流す。
        if (motion != null)
        {
            motion.SetLifted(isTargeting);
            // Example: on the last call the ability was on cooldown (wasReady false), and now
            // remaining is 0, so the sweep plays once.
            if (hasReadyState && !wasReady && canUse)
            {
                motion.PlaySweep();
            }
        }

        hasReadyState = true;
        wasReady = canUse;
    }

    private static void SetActive(GameObject target, bool active)
    {
        // Skips SetActive when nothing changes, since this runs every frame for each part.
        if (target.activeSelf != active)
        {
            target.SetActive(active);
        }
    }

    private void HandleClick()
    {
        onClick?.Invoke();
    }
}
