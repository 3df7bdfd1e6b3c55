/*
 * Runs synthesis against save data: it checks the recipe and owned count, spends the materials,
 * adds one result part, saves and raises the inventory event. CanSynthesize runs the same checks
 * without changing anything; neither touches currency.
 */
using UnityEngine;

// ================================================================
// パーツ合成の「処理」
// ================================================================
public static class PartSynthesisService
{
    /// <summary>
    /// この材料で合成できるか
    /// （材料のパーツを、表で決められた数だけ持っているか。最高レアリティは作れません）
    /// </summary>
    public static bool CanSynthesize(PartSynthesisTable table, UpgradePartData material)
    {
        // Short-circuit order matters: TryGetRecipe rejects a null material before material.Id is
        // read.
        return table != null
            && table.TryGetRecipe(material, out _, out int cost)
            && SaveManager.Data.GetItemCount(material.Id) >= cost;
    }

    /// <summary>
    /// 合成する。成功したら true（つくったパーツは <paramref name="result"/>）。
    /// 材料・つくった数を持ち物に反映し、通貨は使わない
    /// </summary>
    public static bool TrySynthesize(PartSynthesisTable table, UpgradePartData material, out UpgradePartData result)
    {
        result = null;
        if (table == null || !table.TryGetRecipe(material, out UpgradePartData made, out int cost))
        {
            return false;
        }

        SaveData save = SaveManager.Data;

        // 材料の引き落とし
        if (!save.TrySpendItem(material.Id, cost))
        {
            // Nothing is added or saved when the materials cannot be spent.
            return false;
        }

        int total = save.AddItem(made.Id, 1);
        // Saves once, after both the spend and the add have been applied.
        SaveManager.Save();
        result = made;
        Debug.Log($"[合成] {material.Id} -{cost}(残り {save.GetItemCount(material.Id)})→ {made.Id} +1(持っている数 {total})");
        // Raised last, after saving, so listeners such as the panel read the updated counts.
        GameEvents.RaiseInventoryChanged();
        return true;
    }
}
