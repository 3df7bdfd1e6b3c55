/*
 * One serialized table row: a material rarity and how many of that part one synthesis uses. Rows
 * live in PartSynthesisTable's array, and the constructor fills that array's defaults.
 */
using System;
using UnityEngine;

// ================================================================
// パーツ合成の「表に書く材料の1行」
//
// ※ このデータは **ScriptableObject ではなく、[Serializable] class です**。
//    ScriptableObject の **中に** レコードとして並びます。
// ================================================================
[Serializable]
public class PartSynthesisRecipe
{
    [Tooltip("材料のパーツのレアリティ(できるのは、この1つ上のレアリティ)")]
    [SerializeField] private ItemRarity material = ItemRarity.Common;

    [Tooltip("1個作るのに使う材料の数【仮置き】")]
    [SerializeField, Min(1)] private int cost = 3;

    /// <summary>材料のレアリティ</summary>
    public ItemRarity Material => material;
    /// <summary>1個作るのに使う数</summary>
    public int Cost => cost;

    public PartSynthesisRecipe(ItemRarity material, int cost)
    {
        this.material = material;
        this.cost = cost;
    }
}
