/*
 * Turns left-clicks on defense bases into placing the selected unit or removing one, while other
 * UI sets the selection through the public Select methods. Each frame Update first ages the
 * message timer, then passes a click on only if something is selected, the battle is still going,
 * time is running, no ability is aiming and the pointer is not over UI. ClickPriority picks the
 * base under the click. Placing checks the battle limit and funds, puts the unit in the free slot
 * whose anchor is nearest the pointer on screen, then pays and records the price on the unit.
 * Removing refunds a living unit or charges for a fallen one, and messages and sounds go out
 * through GameEvents.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// 戦闘中の配置と撤去の入口。
///
/// カード帯(UnitCardBar)・ボスのボタン(BossButtonList)で置くユニットか撤去を選び、
/// 基地のスロットをクリックすると、置く(資金を払う)・撤去する(資金が戻る)。
/// - 置く:値段は PlacementPricing(場にいる数で上がる)。払った額はユニットが覚える(撤去で戻る額の元)
/// - 撤去:生きているユニットは RemovalPricing の額が戻る。倒れた体は決まった額を払って片付ける
/// - 右クリックで選択をやめる
/// 選んでいるものが変わるたびに GameEvents.RaisePlacementModeChanged で知らせる。
/// </summary>
public class PlacementController : MonoBehaviour
{
    [Header("置けるユニット")]
    [Tooltip("カード帯に並べる、置けるユニット(並びの順)。仲間にしたボスはここに入れず、Boss Unlock Manager から引く")]
    [SerializeField] private UnitData[] placeableUnits;

    [Tooltip("仲間にしたボスの一覧を持っているクラス")]
    [SerializeField] private BossUnlockManager bossUnlockManager;

    [Header("クリック")]
    [Tooltip("クリックの光線を出すカメラ。空なら Main Camera")]
    [SerializeField] private Camera targetCamera;

    [Tooltip("クリックの光線の長さ(m)")]
    [SerializeField, Min(1f)] private float rayDistance = 500f;

    [Header("メッセージ")]
    [Tooltip("資金が足りない・上限などを伝える、配置のメッセージ欄")]
    [SerializeField] private TMP_Text messageText;

    [Tooltip("メッセージを出しておく時間(秒)。【仮置き】3")]
    [SerializeField, Min(0.1f)] private float messageDuration = 3f;

    /// <summary>
    /// mode and selectedUnit are set together only in Select; selectedUnit is null in Remove and
    /// None.
    /// </summary>
    private PlacementMode mode = PlacementMode.None;
    private UnitData selectedUnit;
    /// <summary>
    /// Set when the battle ends; nothing in this class sets it back.
    /// </summary>
    private bool isEnded;
    private float messageTimer;
    private bool isAbilityTargeting;
    /// <summary>
    /// -1 matches no real frame, so no click is refused before any targeting has ended.
    /// </summary>
    private int abilityTargetingEndFrame = -1;

    /// <summary>カード帯に並べる、置けるユニット(ボスは含まない)。</summary>
    public IReadOnlyList<UnitData> PlaceableUnits => placeableUnits;

    private void OnEnable()
    {
        // Subscribed only while enabled, so a disabled controller ignores game end, messages and
        // targeting.
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnPlacementMessage += HandlePlacementMessage;
        GameEvents.OnAbilityTargetingChanged += HandleAbilityTargetingChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnPlacementMessage -= HandlePlacementMessage;
        GameEvents.OnAbilityTargetingChanged -= HandleAbilityTargetingChanged;
    }

    // いちばん新しいメッセージを、しばらく出しておく
    private void HandlePlacementMessage(string message)
    {
        if (messageText == null)
        {
            return;
        }
        messageText.text = message;
        messageText.gameObject.SetActive(true);
        // A new message replaces the old text and starts the full duration again.
        messageTimer = messageDuration;
    }

    private void HandleAbilityTargetingChanged(AbilityData ability)
    {
        if (ability == null && isAbilityTargeting)
        {
            // The click that ends an ability's targeting is not also taken as a placement click.
            abilityTargetingEndFrame = Time.frameCount;
        }
        isAbilityTargeting = ability != null;
    }

    // ---- 選ぶ ----

    /// <summary>置けるユニットの並びの番号で、置くユニットを選ぶ。</summary>
    public void SelectUnitByIndex(int index)
    {
        // Out-of-range indexes and empty entries are ignored, and the current selection stays as
        // it is.
        if (placeableUnits == null || index < 0 || index >= placeableUnits.Length || placeableUnits[index] == null)
        {
            return;
        }
        Select(PlacementMode.Place, placeableUnits[index]);
    }

    /// <summary>解放済みのボスの一覧の番号で、置くボスを選ぶ。</summary>
    public void SelectUnlockedBossByIndex(int index)
    {
        IReadOnlyList<BossData> bosses = bossUnlockManager != null ? bossUnlockManager.UnlockedBosses : null;
        if (bosses == null || index < 0 || index >= bosses.Count || bosses[index] == null)
        {
            return;
        }
        // A BossData is passed where a UnitData is expected, so bosses go through the same
        // placement path as ordinary units.
        Select(PlacementMode.Place, bosses[index]);
    }

    /// <summary>撤去を選ぶ。</summary>
    public void SelectRemoveMode()
    {
        Select(PlacementMode.Remove, null);
    }

    /// <summary>選択をやめる(置くのも撤去もしない)。</summary>
    public void ClearSelection()
    {
        Select(PlacementMode.None, null);
    }

    private void Select(PlacementMode newMode, UnitData unit)
    {
        // Nothing can be chosen after the battle is decided, but clearing is still announced.
        if (isEnded && newMode != PlacementMode.None)
        {
            return;
        }

        mode = newMode;
        selectedUnit = unit;
        // This is raised even when the mode and unit are the same as before.
        GameEvents.RaisePlacementModeChanged(mode, selectedUnit);
    }

    private void HandleGameEnded(bool isVictory)
    {
        // 勝敗が決まったら、それ以上は置かない・撤去しない
        isEnded = true;
        // Clearing only when something is selected avoids a second announcement for an empty
        // selection.
        if (mode != PlacementMode.None)
        {
            ClearSelection();
        }
    }

    // ---- クリック ----

    private void Update()
    {
        // The message is timed in real seconds, so it also goes away while paused.
        if (messageTimer > 0f)
        {
            messageTimer -= Time.unscaledDeltaTime;
            if (messageTimer <= 0f && messageText != null)
            {
                messageText.gameObject.SetActive(false);
            }
        }

        // While paused (timeScale of 0 or less), clicks do nothing.
        if (mode == PlacementMode.None || isEnded || Time.timeScale <= 0f)
        {
            return;
        }

        // Mouse.current is null when there is no mouse device, and then clicks cannot be read.
        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        // Right-click cancels even over UI, because this runs before the UI check.
        if (mouse.rightButton.wasPressedThisFrame)
        {
            ClearSelection();
            return;
        }

        if (!mouse.leftButton.wasPressedThisFrame)
        {
            return;
        }

        // Refuse while an ability is aiming, and also on the frame its targeting ended, since that
        // same click can still reach this check.
        if (isAbilityTargeting || abilityTargetingEndFrame == Time.frameCount)
        {
            return;
        }

        // ボタンの上でクリックしたのは、置く場所の指定ではない
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            return;
        }

        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }
        if (targetCamera == null)
        {
            return;
        }

        Vector2 pointer = mouse.position.ReadValue();
        // A null base means the ray hit no base within rayDistance, so the click does nothing.
        DefenseBase target = ClickPriority.FindBase(targetCamera.ScreenPointToRay(pointer), rayDistance);
        if (target == null)
        {
            return;
        }

        if (mode == PlacementMode.Place)
        {
            TryPlace(target, pointer);
        }
        else if (mode == PlacementMode.Remove)
        {
            TryRemove(target, pointer);
        }
    }

    // 選んでいるユニットを、クリックした所にいちばん近い空きスロットへ置く
    private void TryPlace(DefenseBase target, Vector2 pointer)
    {
        UnitData unit = selectedUnit;
        if (unit == null || target.IsOccupied)
        {
            return;
        }

        // false asks for free slots only.
        int slot = FindNearestSlot(target, pointer, false);
        if (slot < 0)
        {
            return;
        }

        // Same rule as the card bar: full at equality, and without a config the limit is not
        // applied.
        GameBalanceConfig config = GameEvents.CurrentConfig;
        // With a limit of 3 and 3 of this unit already on the field, the placement is refused.
        int limit = SquadService.GetBattleLimit(unit, config);
        if (config != null && UnitRegistry.CountOnField(unit) >= limit)
        {
            ShowMessage(Loc.Get("squad.limit_full", Loc.GetDisplayName(unit), limit), SoundId.Error);
            return;
        }

        // The price is read before placing, because the new unit itself raises the count.
        int cost = PlacementPricing.GetCost(unit);
        EconomyManager economy = EconomyManager.Instance;
        // Without an EconomyManager nothing is checked or spent, so the unit is placed for free.
        if (economy != null && !economy.CanAfford(cost))
        {
            ShowMessage(Loc.Get("msg.not_enough", cost, economy.Funds), SoundId.Error);
            return;
        }

        Unit placed = target.PlaceUnitAt(unit, slot);
        // When nothing was placed, nothing has been spent yet.
        if (placed == null)
        {
            return;
        }

        // Affordability was checked above, so the payment goes through.
        if (economy != null)
        {
            economy.TrySpend(cost);
        }
        // The price actually paid, including the step-up from units already on the field, is
        // stored rather than the base cost.
        placed.RecordPaidPlacementCost(cost);
        GameEvents.RaiseSoundRequested(SoundId.Place);
        GameEvents.RaiseUnitPurchased(placed, cost);
    }

    // クリックした所にいちばん近い、ユニットのいるスロットを撤去する
    private void TryRemove(DefenseBase target, Vector2 pointer)
    {
        if (target.IsOccupied)
        {
            return;
        }

        // true asks for slots that hold a body, living or fallen.
        int slot = FindNearestSlot(target, pointer, true);
        if (slot < 0)
        {
            return;
        }

        // The slot was chosen only if it holds a unit, so unit is not null here.
        Unit unit = target.GetSlotUnit(slot);
        EconomyManager economy = EconomyManager.Instance;
        if (!unit.IsDead)
        {
            // The refund is read before removal, while the unit still knows what was paid.
            int refund = RemovalPricing.GetRefund(unit);
            // When the removal fails, no refund is given.
            if (!target.TryRemoveUnitAt(slot, out UnitData removed))
            {
                return;
            }
            if (economy != null)
            {
                economy.Add(refund);
            }
            Debug.Log($"[配置] {removed.Id} を撤去しました(+{refund})", this);
            GameEvents.RaiseSoundRequested(SoundId.Remove);
            return;
        }

        // 倒れた体は、決まった額を払って片付ける
        int cost = RemovalPricing.GetFallenCost();
        if (economy != null && !economy.CanAfford(cost))
        {
            ShowMessage(Loc.Get("msg.not_enough", cost, economy.Funds), SoundId.Error);
            return;
        }
        if (!target.TryRemoveFallenUnitAt(slot, out _))
        {
            return;
        }
        // A zero cost skips the spend call.
        if (economy != null && cost > 0)
        {
            economy.TrySpend(cost);
        }
        GameEvents.RaiseSoundRequested(SoundId.Remove);
    }

    /// <summary>
    /// 画面の上で pointer にいちばん近いスロット。occupied なら体のいるスロット、そうでなければ空きスロットから選ぶ。
    /// 無ければ -1。
    /// </summary>
    private int FindNearestSlot(DefenseBase target, Vector2 pointer, bool occupied)
    {
        int best = -1;
        float bestSqrDistance = float.MaxValue;
        IReadOnlyList<Transform> anchors = target.SlotAnchors;
        // Slots are read by the same index in SlotAnchors, so the anchors list is expected to
        // cover SlotCount.
        for (int index = 0; index < target.SlotCount; index++)
        {
            bool usable = occupied ? target.GetSlotUnit(index) != null : target.IsSlotFree(index);
            if (!usable || anchors[index] == null)
            {
                continue;
            }

            Vector3 screen = targetCamera.WorldToScreenPoint(anchors[index].position);
            // A z of 0 or less is behind the camera, where the screen point would be mirrored.
            if (screen.z <= 0f)
            {
                continue;
            }

            // Squared distances compare the same way as distances without a square root; the
            // strict less-than keeps the lower slot index on a tie.
            float sqrDistance = (new Vector2(screen.x, screen.y) - pointer).sqrMagnitude;
            if (sqrDistance < bestSqrDistance)
            {
                bestSqrDistance = sqrDistance;
                best = index;
            }
        }
        return best;
    }

    private static void ShowMessage(string message, SoundId sound)
    {
        // 配置のメッセージ欄で伝える
        GameEvents.RaisePlacementMessage(message);
        // The error sound plays even when there is no message field to show the text.
        GameEvents.RaiseSoundRequested(sound);
    }
}
