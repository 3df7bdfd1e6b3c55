/*
 * Asset holding the synthesis rows and the catalog used to look up parts. Find returns a row by
 * material rarity. TryGetRecipe joins that row with a catalog lookup for the same line one rarity
 * higher, giving the part made and its cost.
 */
using System.Collections.Generic;
using UnityEngine;

// ================================================================
// パーツ合成の表
// ================================================================
[CreateAssetMenu(menuName = "Defense/Part Synthesis Table", fileName = "PartSynthesis")]
public class PartSynthesisTable : ScriptableObject
{
    [Tooltip("パーツを探すカタログ")]
    [SerializeField] private ItemCatalog catalog;

    [Tooltip("材料のレアリティごとの、使う数。数はすべて【仮置き】")]
    [SerializeField]
    private PartSynthesisRecipe[] recipes =
    {
        new PartSynthesisRecipe(ItemRarity.Common, 3),
        new PartSynthesisRecipe(ItemRarity.Uncommon, 3),
        new PartSynthesisRecipe(ItemRarity.Rare, 3),
        new PartSynthesisRecipe(ItemRarity.Epic, 3),
    };

    /// <summary>パーツを探すカタログ</summary>
    public ItemCatalog Catalog => catalog;
    /// <summary>合成の表のすべての行</summary>
    public IReadOnlyList<PartSynthesisRecipe> Recipes => recipes;

    /// <summary>材料のレアリティの行を探す（無ければ null）</summary>
    public PartSynthesisRecipe Find(ItemRarity material)
    {
        // A linear search: null entries are skipped, and with duplicate rarities the first row
        // wins.
        if (recipes == null)
        {
            return null;
        }
        foreach (PartSynthesisRecipe recipe in recipes)
        {
            if (recipe != null && recipe.Material == material)
            {
                return recipe;
            }
        }
        return null;
    }

    /// <summary>
    /// 材料のパーツ1個を合成するとき、作れるパーツと使う数
    /// （ラインは材料と同じ、レアリティだけ1つ上。最高レアリティ、または対応するパーツが無いと作れません）
    /// </summary>
    public bool TryGetRecipe(UpgradePartData material, out UpgradePartData result, out int cost)
    {
        result = null;
        cost = 0;
        // Rarity order is relied on: Legendary, the top rarity, has nothing to merge into.
        if (material == null || catalog == null || material.Rarity >= ItemRarity.Legendary)
        {
            return false;
        }

        PartSynthesisRecipe recipe = Find(material.Rarity);
        if (recipe == null)
        {
            return false;
        }

        // The result is the next enum rarity on the same line; for example, an Attack part of
        // rarity Rare looks up Attack at Rare + 1.
        result = catalog.FindPart(material.Line, material.Rarity + 1);
        cost = recipe.Cost;
        // When the catalog lacks that part this returns false, even though cost is already set.
        return result != null;
    }
}
