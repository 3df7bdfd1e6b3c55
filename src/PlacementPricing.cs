using UnityEngine;

/// <summary>
/// 置く時の値段の計算の窓口。
/// 値段 = データの配置コスト ×(1 + 割合 × 場にいる同じユニットの数)。
/// 数え方は置ける上限と同じ(UnitRegistry.CountOnField:倒れた姿と、敵化した元味方も数える)。
/// ボスにも同じ割合をかける。割合は GameBalanceConfig の Placement Cost Step Rate。
/// </summary>
public static class PlacementPricing
{
    /// <summary>
    /// いま、このユニットを1体置く時に払う額。設定が無ければ、データの配置コストのまま。
    /// </summary>
    public static int GetCost(UnitData unit)
    {
        if (unit == null)
        {
            return 0;
        }

        GameBalanceConfig config = GameEvents.CurrentConfig;
        float stepRate = config != null ? config.PlacementCostStepRate : 0f;
        int onField = UnitRegistry.CountOnField(unit);
        // Example: cost 100 with a rate of 0.2 and 3 on the field gives 100 × 1.6 = 160.
        return Mathf.RoundToInt(unit.PlacementCost * (1f + stepRate * onField));
    }
}
