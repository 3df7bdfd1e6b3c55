/// <summary>
/// 撤去(手に戻す)の値段と、失ったタワーの値段の計算の窓口。
/// 値段の根は *支払った時の配備値段*(タワーが覚える PaidPlacementCost)。
/// 支払った時の値段を持たないタワーは、データの標準配備値段に戻る。
/// </summary>
public static class RemovalPricing
{
    /// <summary>
    /// 指定タワーを手に戻した時に受け取る額。
    /// 根は支払った時の配備値段 — 支払った時の値段を持たないタワーは
    /// データの標準配備値段を使う。
    /// </summary>
    public static int GetRefund(Unit unit)
    {
        var econ = EconomyManager.Instance;
        if (unit == null || unit.Data == null || econ == null)
        {
            return 0;
        }

        // A positive PaidPlacementCost is used as the base. Zero or less falls back to the data's
        // standard placement cost, and the refund amount itself comes from
        // EconomyManager.CalculateRefund.
        int paid = unit.PaidPlacementCost;
        return econ.CalculateRefund(paid > 0 ? paid : unit.Data.PlacementCost);
    }

    /// <summary>
    /// 失ったタワーの処理に使う固定値段(設定が無ければ 0)。
    /// </summary>
    public static int GetFallenCost()
    {
        GameBalanceConfig config = GameEvents.CurrentConfig;
        // If there is no current balance config, the cost is 0.
        return config != null ? config.FallenRemovalCost : 0;
    }
}
