/*
 * Builds and maintains the strip of placement cards. It creates one card per placeable unit at
 * Start, adds boss cards as bosses unlock, and keeps a separate remove card. Game events and
 * language changes only set a dirty flag, so LateUpdate runs at most one Refresh per frame, which
 * adds any new boss cards and updates each card's cost, selection, affordability and field count.
 * Card clicks and the remove hotkey call into PlacementController, and the bar learns the
 * resulting mode only through OnPlacementModeChanged. Hovering a card shows a stats tooltip, which
 * each refresh redraws while the mouse stays on the card.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// ユニットカード帯：PlacementController が許可している持ち駒を並べる
// 見本：クローンを作って並べる(使う数は実行中に決まるため)
public class UnitCardBar : MonoBehaviour
{
    [Header("参照")]
    [SerializeField] private PlacementController placementController;
    [Tooltip("仲間にしたボスの一覧を持っているクラス")]
    [SerializeField] private BossUnlockManager bossUnlockManager;

    [Header("カード")]
    [Tooltip("カードを並べる親(HorizontalLayoutGroup を付けておく)")]
    [SerializeField] private Transform cardContainer;
    [Tooltip("ユニットとボスのカードの見本(非表示にしておく)")]
    [SerializeField] private UnitCardView cardTemplate;
    [Tooltip("撤去のカード(【BD-2】カードの列の左端の、別の置き場所にある)")]
    [SerializeField] private UnitCardView removeCard;
    [Tooltip("【BD-3】撤去のカードの左上の、キーの札の文字(Remove Hotkey の名前を入れる)")]
    [SerializeField] private TMP_Text removeKeyText;
    [Header("【BD-3】撤去のキー")]
    [Tooltip("撤去のボタンと同じ働きをするキー。撤去を選んでいる時にもう一度押すと、やめる。None でキーを使わない。仮置き:F(WASD・Q・E・R はカメラ、Z・X・C・V はアビリティが使っているため)")]
    [SerializeField] private Key removeHotkey = Key.F;
    [Tooltip("色を取る UiTheme")]
    [SerializeField] private UiTheme theme;

    private readonly List<UnitCardView> unitCards = new List<UnitCardView>();
    private readonly List<UnitCardView> bossCards = new List<UnitCardView>();

    private int checkedBossCount;
    private PlacementMode mode;
    private UnitData selectedUnit;
    private bool isDirty = true;

    // 置くのはクリックではなくドラッグになり、どのユニットで始めたかを置く場所へ渡すのにいる
    public RectTransform GetUnitCardRect(int index)
    {
        // The index counts shown cards only. BuildUnitCards skips some PlaceableUnits entries, so
        // it can differ from the index passed to SelectUnitByIndex.
        if (index < 0 || index >= unitCards.Count || unitCards[index] == null)
        {
            return null;
        }

        return (RectTransform)unitCards[index].transform;
    }

    private void OnEnable()
    {
        GameEvents.OnPlacementModeChanged += HandlePlacementModeChanged;
        GameEvents.OnFundsChanged += HandleFundsChanged;
        GameEvents.OnBossUnlocked += HandleBossUnlocked;
        GameEvents.OnUnitSpawned += HandleUnitChanged;
        GameEvents.OnUnitDied += HandleUnitChanged;
        GameEvents.OnUnitRemoved += HandleUnitChanged;
        Loc.OnLanguageChanged += HandleLanguageChanged;
        // Marks dirty on enable so that events missed while the bar was disabled are caught up on
        // the next LateUpdate.
        isDirty = true;
    }

    private void OnDisable()
    {
        // Removes exactly the handlers added in OnEnable so the static events stop calling this
        // bar once it is disabled.
        GameEvents.OnPlacementModeChanged -= HandlePlacementModeChanged;
        GameEvents.OnFundsChanged -= HandleFundsChanged;
        GameEvents.OnBossUnlocked -= HandleBossUnlocked;
        GameEvents.OnUnitSpawned -= HandleUnitChanged;
        GameEvents.OnUnitDied -= HandleUnitChanged;
        GameEvents.OnUnitRemoved -= HandleUnitChanged;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    private void Start()
    {
        if (cardTemplate != null)
        {
            // Keeps the template itself off screen; CreateCard activates each clone.
            cardTemplate.gameObject.SetActive(false);
        }

        // 見本の文字を使い回す。テーマで決めた字にしておいて、新しく作らない
        TMP_FontAsset font = theme != null && theme.Font != null ? theme.Font : FindFont();
        tooltip = UnitTooltip.Create(transform, theme, font);

        // 帯にマウスを置いたら、ユニットの性能と行動圏を見せる。無ければ付ける
        FieldUnitHover hover = GetComponent<FieldUnitHover>();
        if (hover == null)
        {
            hover = gameObject.AddComponent<FieldUnitHover>();
        }
        hover.Setup(transform, theme, font);
        // Unit cards are built only once here; later refreshes add boss cards but never rebuild
        // the unit list.
        BuildUnitCards();

        // 部隊の設定を使っているなら、その中身をログに出す
        GameBalanceConfig config = GameEvents.CurrentConfig;
        if (config != null && SquadService.UsesSquad(config.ForceConfig))
        {
            Debug.Log("[部隊] " + SquadService.Describe(config.ForceConfig), this);
        }

        if (removeCard != null && placementController != null)
        {
            // Clicking the remove card calls the same SelectRemoveMode that the hotkey uses.
            removeCard.SetupRemove(theme, placementController.SelectRemoveMode);
        }

        if (removeKeyText != null)
        {
            bool hasHotkey = removeHotkey != Key.None;
            removeKeyText.text = hasHotkey ? removeHotkey.ToString() : string.Empty;
            // Hides the label's parent badge too, so no empty key tag shows when the hotkey is
            // None.
            removeKeyText.transform.parent.gameObject.SetActive(hasHotkey);
        }

        isDirty = true;
    }

    private void Update()
    {
        // The hotkey is ignored while the game is paused (timeScale 0) or when a needed reference
        // is missing.
        if (Time.timeScale <= 0f || removeHotkey == Key.None
            || placementController == null || removeCard == null)
        {
            return;
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || !keyboard[removeHotkey].wasPressedThisFrame)
        {
            return;
        }

        // Acts as a toggle: pressing again while in Remove mode clears the selection. The mode is
        // the one from the last mode-changed event.
        if (mode == PlacementMode.Remove)
        {
            placementController.ClearSelection();
            return;
        }

        placementController.SelectRemoveMode();
    }

    private void HandlePlacementModeChanged(PlacementMode newMode, UnitData unit)
    {
        mode = newMode;
        selectedUnit = unit;
        // Like the other handlers, this only records state and marks dirty; the cards update in
        // LateUpdate.
        isDirty = true;
    }

    private void HandleFundsChanged(int funds)
    {
        isDirty = true;
    }

    private void HandleBossUnlocked(BossData boss)
    {
        isDirty = true;
    }

    // 置く上限は場の数で決まっているため、出た時と死んだ時に手持ちを引き直す
    private void HandleUnitChanged(Unit unit)
    {
        isDirty = true;
    }

    private TMP_FontAsset FindFont()
    {
        TMP_Text text = (cardContainer != null ? cardContainer : transform).GetComponentInChildren<TMP_Text>(true);
        return text != null ? text.font : null;
    }

    private UnitTooltip tooltip;
    private UnitCardView hoveredCard;

    // どれかの札にマウスが乗ったり外れたりしたら、札を見る
    private void HandleCardHover(UnitCardView card, bool entered)
    {
        // On exit, clears only if the exiting card is still the hovered one. An exit from an old
        // card that arrives after the enter on a new card then leaves the new tooltip in place.
        if (entered)
        {
            hoveredCard = card;
        }
        else if (hoveredCard == card)
        {
            hoveredCard = null;
        }

        RenderTooltip();
    }

    // 見ている札のユニットの性能を表す。撤去の札には何も出さない
    // 行動圏は帯の反応が出す
    private void RenderTooltip()
    {
        if (tooltip == null)
        {
            return;
        }

        UnitData unit = hoveredCard != null ? hoveredCard.Unit : null;
        // A card with no unit hides the tooltip instead of showing stats.
        if (unit == null)
        {
            tooltip.Hide();
            return;
        }

        GameBalanceConfig config = GameEvents.CurrentConfig;
        // Without a config the limit shown is 0.
        int limit = config != null ? SquadService.GetBattleLimit(unit, config) : 0;
        tooltip.Show(unit, PlacementPricing.GetCost(unit), UnitRegistry.CountOnField(unit), limit,
                     (RectTransform)hoveredCard.transform);
    }

    private void HandleLanguageChanged()
    {
        foreach (UnitCardView card in unitCards)
        {
            card.RefreshTexts();
        }

        foreach (UnitCardView card in bossCards)
        {
            card.RefreshTexts();
        }

        if (removeCard != null)
        {
            removeCard.RefreshTexts();
        }

        isDirty = true;
    }

    private void LateUpdate()
    {
        if (!isDirty)
        {
            return;
        }

        // Clears the flag before refreshing, so several events in one frame collapse into a single
        // Refresh.
        isDirty = false;
        Refresh();
    }

    private void BuildUnitCards()
    {
        if (placementController == null || cardTemplate == null || placementController.PlaceableUnits == null)
        {
            return;
        }

        IReadOnlyList<UnitData> units = placementController.PlaceableUnits;
        for (int index = 0; index < units.Count; index++)
        {
            if (units[index] == null)
            {
                continue;
            }

            // 隊の上限で1体も置けないユニットは、帯に出さない
            if (SquadService.GetBattleLimit(units[index], GameEvents.CurrentConfig) <= 0)
            {
                continue;
            }

            // The for-loop variable is shared by all iterations, so each click lambda needs its
            // own copy of the PlaceableUnits index.
            int capturedIndex = index;
            UnitCardView card = CreateCard("Card_" + units[index].Id);
            // どのカードでも、押したら置ける組へ切り替える
            card.Setup(units[index], false, theme, () => { placementController.SelectUnitByIndex(capturedIndex); });
            card.SetHoverHandler(HandleCardHover);
            unitCards.Add(card);
        }
    }

    private UnitCardView CreateCard(string objectName)
    {
        // Falls back to the template's own parent when no container is set.
        Transform parent = cardContainer != null ? cardContainer : cardTemplate.transform.parent;
        // Passing false keeps local values, so the layout group positions the clone.
        UnitCardView card = Instantiate(cardTemplate, parent, false);
        card.name = objectName;
        card.gameObject.SetActive(true);
        return card;
    }

    private void Refresh()
    {
        IReadOnlyList<BossData> bosses = bossUnlockManager != null ? bossUnlockManager.UnlockedBosses : null;
        int bossCount = bosses != null ? bosses.Count : 0;
        // checkedBossCount counts the unlocked-list entries already examined, skipped ones
        // included. For example, with 3 unlocked and 1 checked, entries 1 and 2 are handled now.
        // Nothing is added while cardTemplate is null.
        while (checkedBossCount < bossCount && cardTemplate != null)
        {
            // A fresh local on each pass, so the click lambda captures the unlocked-list index.
            // That index also names the card.
            int index = checkedBossCount;
            checkedBossCount++;

            // 隊の上限で1体も置けないボスは、帯に出さない
            if (SquadService.GetBattleLimit(bosses[index], GameEvents.CurrentConfig) <= 0)
            {
                continue;
            }

            UnitCardView card = CreateCard("Card_Boss_" + index);
            card.Setup(bosses[index], true, theme, () => { placementController.SelectUnlockedBossByIndex(index); });
            card.SetHoverHandler(HandleCardHover);
            bossCards.Add(card);
        }

        EconomyManager economy = EconomyManager.Instance;
        foreach (UnitCardView card in unitCards)
        {
            RefreshCard(card, economy);
        }

        foreach (UnitCardView card in bossCards)
        {
            RefreshCard(card, economy);
        }

        // 撤去の札は、その組になっているかだけを見せる
        if (removeCard != null)
        {
            // The remove card shows as selected only in Remove mode, always affordable and never
            // over the limit.
            removeCard.SetState(mode == PlacementMode.Remove, true, false);
        }

        // マウスが乗ったままなら、札の中身も引き直す
        if (hoveredCard != null)
        {
            // Redraws the open tooltip so its cost and field count match the values just
            // refreshed.
            RenderTooltip();
        }
    }

    private void RefreshCard(UnitCardView card, EconomyManager economy)
    {
        UnitData unit = card.Unit;
        if (unit == null)
        {
            return;
        }

        GameBalanceConfig config = GameEvents.CurrentConfig;
        int onField = UnitRegistry.CountOnField(unit);
        int limit = SquadService.GetBattleLimit(unit, config);
        // Example: 3 on the field with a limit of 3 is over the limit. Without a config the
        // computed limit is ignored and the card is never over the limit.
        bool overLimit = config != null && onField >= limit;

        int cost = PlacementPricing.GetCost(unit);
        card.SetCost(cost);
        card.SetState(IsSelected(unit), CanAfford(economy, cost), overLimit);

        // 設定がある時だけ「置いた数 / 場に出せる数」に変える
        if (config != null)
        {
            // Without a config, SetFieldCount is skipped and the card keeps whatever field count
            // it already shows.
            card.SetFieldCount(onField, limit);
        }
    }

    private bool IsSelected(UnitData unit)
    {
        // Matches by reference, and only in Place mode, so Remove mode highlights no unit card.
        return mode == PlacementMode.Place && unit != null && unit == selectedUnit;
    }

    private static bool CanAfford(EconomyManager economy, int cost)
    {
        // With no EconomyManager every cost counts as affordable.
        return economy == null || economy.CanAfford(cost);
    }
}
