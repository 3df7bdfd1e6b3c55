/*
 * Holds the player's funds as a single live instance. Start sets the opening amount from the
 * balance config, a per-stage override, and then either a tutorial amount or facility and
 * starting-wave bonuses. It then raises the funds event so listeners show the value. Spending,
 * adding and bounty payments change the funds through TrySpend and Add, and each change raises the
 * same event. GameEvents.CurrentConfig must be set before Start, or funds stay at 0 and refunds
 * return 0.
 */
using UnityEngine;

/// <summary>
/// 資金の管理と、敵を倒した時の報酬の支払い
/// </summary>
public class EconomyManager : MonoBehaviour
{
    // =========================================================
    // インスタンス
    // =========================================================

    public static EconomyManager Instance { get; private set; }

    /// <summary>
    /// Zero until Start has run.
    /// </summary>
    private int funds;

    public int Funds
    {
        get { return funds; }
    }

    // =========================================================
    // 起動
    // =========================================================

    private void Awake()
    {
        // A second manager destroys itself, leaving the first as Instance.
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning($"[{nameof(EconomyManager)}] すでに存在するため、このオブジェクトを削除します。", this);
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnEnable()
    {
        GameEvents.OnUnitDied += HandleUnitDied;
    }

    private void OnDisable()
    {
        GameEvents.OnUnitDied -= HandleUnitDied;
    }

    private void OnDestroy()
    {
        // Only the live instance clears the static, so destroying a duplicate does not wipe it.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Start()
    {
        // GameBalanceConfig は GameBootstrap が GameEvents に渡す
        GameBalanceConfig config = GameEvents.CurrentConfig;
        if (config == null)
        {
            Debug.LogError($"[{nameof(EconomyManager)}] {nameof(GameBalanceConfig)} が渡されていません。" +
                           "シーンに GameBootstrap があるか確認してください。", this);
            return;
        }

        StageData stage = StageSelection.Current;
        // The stage is given the config default and returns its own starting amount. Without a
        // stage, the default is used.
        funds = stage != null ? stage.GetStartingFunds(config.StartingFunds) : config.StartingFunds;

        // チュートリアルは決まった開始資金にする。それ以外は施設とウェーブの分を足す
        RunConfig run = RunState.IsActive ? RunState.Config : null;
        // A tutorial amount of 0 or less is ignored, and that run gets the usual bonuses instead.
        if (run != null && run.IsTutorial && run.TutorialStartingFunds > 0)
        {
            funds = run.TutorialStartingFunds;
        }
        else
        {
            int facilityFunds = FacilityService.GetBattleBonus(FacilityEffect.StartingFunds);
            if (facilityFunds > 0)
            {
                funds += facilityFunds;
                Debug.Log($"[資金] 培養槽の分 +{facilityFunds}", this);
            }

            int waveFunds = run != null ? RunStartWave.GetBonusFunds(run, RunState.StartWave) : 0;
            if (waveFunds > 0)
            {
                funds += waveFunds;
                Debug.Log($"[資金] ウェーブ{RunState.StartWave}から始めた分 +{waveFunds}", this);
            }
        }

        Debug.Log($"[資金] 開始資金 {funds}", this);
        GameEvents.RaiseFundsChanged(funds);
    }

    // =========================================================
    // 支払い
    // =========================================================

    public bool CanAfford(int cost)
    {
        return cost <= funds;
    }

    public bool TrySpend(int cost)
    {
        // Negative costs are refused. A cost of 0 succeeds and still raises the funds event.
        if (cost < 0 || cost > funds)
        {
            return false;
        }

        funds -= cost;
        Debug.Log($"[資金] -{cost} → {funds}", this);
        GameEvents.RaiseFundsChanged(funds);
        return true;
    }

    public void Add(int amount)
    {
        // Zero and negative amounts are ignored without raising the event.
        if (amount <= 0)
        {
            return;
        }

        funds += amount;
        Debug.Log($"[資金] +{amount} → {funds}", this);
        GameEvents.RaiseFundsChanged(funds);
    }

    public int CalculateRefund(int placementCost)
    {
        GameBalanceConfig config = GameEvents.CurrentConfig;
        if (config == null)
        {
            Debug.LogError($"[{nameof(EconomyManager)}] {nameof(GameBalanceConfig)} が渡されていません。", this);
            return 0;
        }

        // The small epsilon makes a product that lands just below a whole number through float
        // rounding floor to that number. Example: cost 150 at a rate of 0.5 gives 75.
        return Mathf.FloorToInt(placementCost * config.RefundRate + 0.0001f);
    }

    // =========================================================
    // 報奨金
    // =========================================================

    private void HandleUnitDied(Unit unit)
    {
        // Only the live instance pays, and only for enemy units with data.
        if (Instance != this || unit == null || unit.Faction != Faction.Enemy || unit.Data == null)
        {
            return;
        }

        int bounty = unit.Data.Bounty;

        // 仮置き: 投降で用心棒になった敵を倒すと、報奨金が上がる
        if (unit.Form == UnitForm.DefectedAlly)
        {
            GameBalanceConfig config = GameEvents.CurrentConfig;
            if (config != null)
            {
                // Example: a bounty of 10 with a bonus of 0.5 becomes 15.
                bounty = Mathf.RoundToInt(bounty * (1f + config.DefectedBountyBonus));
            }
        }

        // ランの強化による報奨金の乗率
        int paid = Mathf.RoundToInt(bounty * RunBuffs.BountyMultiplier);

        if (paid > 0)
        {
            // The payout event is only raised for a positive amount. Add also ignores anything
            // that is not positive.
            GameEvents.RaiseBountyPaid(unit.transform.position, paid);
        }

        Add(paid);
    }
}
