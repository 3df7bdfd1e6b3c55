/*
 * Builds one clickable view per non-null ability from a hidden template at Start. After that, each
 * Update sends every view the controller's remaining cooldown, its availability, whether the cost
 * can be paid, and whether that ability is the one being targeted. A click does not fire the
 * ability; it passes the ability's index to AbilityInput. The targeting event shows the hint
 * banner and suppresses the hover tooltip, and a language change re-renders button names, the hint
 * and the tooltip. The buttons and abilityIndices lists are filled together, and Update reads them
 * at the same position.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// アビリティのボタン(AbilityButtonView)を並べて出す係。
/// テンプレート(複製の元、非表示にしておく見本)から1ボタンずつ複製し、
/// 毎フレーム、残りクールタイムと使えるかを受け取って見た目にする。
///
/// ボタンを押すとアビリティを直接撃たず、AbilityInput に「番号の予約」を頼む。
///
/// 対象を選んでいる途中だけ、案内の帯(場所を選んでください)を出し、
/// そのボタンの光る縁(SelectedFrame)を光らせる。
/// </summary>
public class AbilityBar : MonoBehaviour
{
    [Header("参照")]
    [SerializeField] private AbilityController controller;
    /// <summary>
    /// May be left empty. Clicks then do nothing, hotkey labels are empty strings, and no button is
    /// ever drawn as targeted.
    /// </summary>
    [SerializeField] private AbilityInput input;

    [Header("ボタン")]
    [Tooltip("ボタンを並べる親(HorizontalLayoutGroup を付けておく)")]
    [SerializeField] private Transform buttonContainer;
    [Tooltip("ボタンの見本(非表示にしておく)")]
    [SerializeField] private AbilityButtonView buttonTemplate;

    [Header("案内")]
    [Tooltip("場所を選んでいる途中だけ出す、案内の帯")]
    [SerializeField] private GameObject hintPanel;
    [SerializeField] private TMP_Text hintText;

    // 複製したボタン。
    private readonly List<AbilityButtonView> buttons = new List<AbilityButtonView>();
    // 各ボタンが受け持つアビリティの番号(buttons と同じ並び)。
    private readonly List<int> abilityIndices = new List<int>();

    /// <summary>
    /// Last ability reported by the targeting event, or null. Both the hint text and the tooltip
    /// check it.
    /// </summary>
    private AbilityData targetingAbility;
    private AbilityTooltip tooltip;
    /// <summary>
    /// Button under the pointer, or null. Only an exit from this same view clears it, so an exit
    /// from another button arriving late does not hide the current card.
    /// </summary>
    private AbilityButtonView hoveredButton;

    /// <summary>
    /// ボタンの四角(チュートリアルの光らせ先)。
    /// </summary>
    public RectTransform GetButtonRect(int index)
    {
        // The index is a position in the button list, not an ability index; the two differ when
        // null abilities were skipped. With abilities [A, null, C], button 1 is C.
        if (index < 0 || index >= buttons.Count || buttons[index] == null)
        {
            return null;
        }

        return buttons[index].transform as RectTransform;
    }

    private void OnEnable()
    {
        GameEvents.OnAbilityTargetingChanged += HandleTargetingChanged;
        Loc.OnLanguageChanged += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        // Unsubscribes the same handlers added in OnEnable, so a disabled bar stops reacting to
        // targeting and language events.
        GameEvents.OnAbilityTargetingChanged -= HandleTargetingChanged;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    private void Start()
    {
        if (buttonTemplate != null)
        {
            // Because the template is inactive, each clone also starts inactive and is switched on
            // one by one while building.
            buttonTemplate.gameObject.SetActive(false);
        }

        BuildButtons();
        // Passing null puts the bar in the idle state: the hint panel is hidden and the tooltip is
        // hidden.
        HandleTargetingChanged(null);
    }

    private void Update()
    {
        if (controller == null)
        {
            return;
        }

        bool available = controller.IsAvailable;
        // -1 matches no ability index, so without input no selected frame is lit.
        int targetingIndex = input != null ? input.TargetingIndex : -1;

        for (int i = 0; i < buttons.Count; i++)
        {
            int abilityIndex = abilityIndices[i];
            // abilityIndices maps the button position back to the controller's ability index.
            buttons[i].SetState(controller.GetRemainingCooldown(abilityIndex), available, abilityIndex == targetingIndex, controller.CanAfford(abilityIndex));
        }
    }

    private void BuildButtons()
    {
        if (controller == null || buttonTemplate == null)
        {
            Debug.LogWarning("[アビリティ] AbilityBar の Controller か Button Template が未設定なので、ボタンを作れません。", this);
            return;
        }

        // Without a container, clones are placed beside the template under its parent.
        Transform parent = buttonContainer != null ? buttonContainer : buttonTemplate.transform.parent;

        for (int i = 0; i < controller.AbilityCount; i++)
        {
            AbilityData ability = controller.GetAbility(i);
            if (ability == null)
            {
                // No button is made, so later buttons sit one position lower than their ability
                // index.
                continue;
            }

            // A per-iteration copy. Without it, every click lambda would capture the single shared
            // loop variable and all of them would request AbilityCount.
            int index = i;

            AbilityButtonView button = Instantiate(buttonTemplate, parent, false);
            button.name = "Ability_" + ability.Id;
            button.gameObject.SetActive(true);

            string keyLabel = input != null ? input.GetHotkeyLabel(index) : string.Empty;
            button.Setup(ability, keyLabel, () => HandleButtonClicked(index));
            button.SetHoverHandler(HandleButtonHover);
            buttons.Add(button);
            abilityIndices.Add(index);
        }

        // 説明カードの大きさ・文字の色は、デザインの見た目の設定(UiTheme)から読む。
        StoryCatalog catalog = StoryCatalog.Get();
        UiTheme theme = catalog != null ? catalog.UiTheme : null;

        // The font comes from the theme first, then from the first TMP_Text under the parent
        // (inactive ones included, so the template counts), otherwise null.
        TMP_FontAsset font = theme != null && theme.Font != null ? theme.Font : FindFont(parent);
        // Made once after the buttons. If BuildButtons returns early, tooltip stays null and
        // RenderTooltip does nothing.
        tooltip = AbilityTooltip.Create(transform, theme, font);
    }

    private static TMP_FontAsset FindFont(Transform parent)
    {
        TMP_Text anyText = parent.GetComponentInChildren<TMP_Text>(true);
        return anyText != null ? anyText.font : null;
    }

    private void HandleButtonHover(AbilityButtonView view, bool entered)
    {
        if (entered)
        {
            hoveredButton = view;
        }
        else if (hoveredButton == view)
        {
            hoveredButton = null;
        }

        RenderTooltip();
    }

    /// <summary>
    /// 説明カードを出し分ける(触れているボタンがあって、狙いの操作中でない時だけ出す)。
    /// </summary>
    private void RenderTooltip()
    {
        if (tooltip == null)
        {
            return;
        }

        // Hidden while an ability is being targeted, even if the pointer is still over a button.
        if (hoveredButton == null || targetingAbility != null)
        {
            tooltip.Hide();
            return;
        }

        tooltip.Show(hoveredButton.Ability, hoveredButton.KeyLabel, hoveredButton.transform as RectTransform);
    }

    /// <summary>
    /// ボタンを押した: 操作係(AbilityInput)に「このアビリティの番号」を予約させる。
    /// </summary>
    private void HandleButtonClicked(int index)
    {
        if (input != null)
        {
            input.RequestAbility(index);
        }
    }

    /// <summary>
    /// 操作係から、「対象を選んでいるアビリティ(いなければ null)」が伝わってくる。
    /// </summary>
    private void HandleTargetingChanged(AbilityData ability)
    {
        targetingAbility = ability;

        // 対象を選んでいる途中だけ、案内の帯を出す。
        if (hintPanel != null)
        {
            // Only the panel is toggled here. When targeting ends, RenderHint leaves the old text
            // in place behind the hidden panel.
            hintPanel.SetActive(ability != null);
        }

        RenderHint();
        RenderTooltip();
    }

    private void HandleLanguageChanged()
    {
        foreach (AbilityButtonView button in buttons)
        {
            button.RefreshTexts();
        }

        RenderHint();
        RenderTooltip();
    }

    /// <summary>
    /// 案内の帯の文字を作る: 「[アビリティの名前]の場所を選んでください」。
    /// </summary>
    private void RenderHint()
    {
        if (hintText == null || targetingAbility == null)
        {
            return;
        }

        // Falls back to the raw Id when the ability has no NameKey.
        string abilityName = string.IsNullOrEmpty(targetingAbility.NameKey)
            ? targetingAbility.Id
            : Loc.Get(targetingAbility.NameKey);

        hintText.text = Loc.Get("ability.hint_target", abilityName);
    }
}
