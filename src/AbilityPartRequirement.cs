/*
 * Serializable upgrade-table row naming the part rarity and how many parts an upgrade needs,
 * tagged with FromLevel, the lowest target level it applies to.
 */
using System;
using UnityEngine;

// アビリティを指定した段階に上げるのに要るパーツ
[Serializable]
public class AbilityPartRequirement
{
    [Tooltip("上げた先のレベルがこれ以上なら、この行を使う")]
    [SerializeField, Min(2)] private int fromLevel = 3;

    [Tooltip("必要なパーツのレアリティ")]
    [SerializeField] private ItemRarity rarity = ItemRarity.Uncommon;

    [Tooltip("必要な数【仮置き】")]
    [SerializeField, Min(1)] private int count = 1;

    public AbilityPartRequirement(int fromLevel, ItemRarity rarity, int count)
    {
        this.fromLevel = fromLevel;
        this.rarity = rarity;
        this.count = count;
    }

    public int FromLevel => fromLevel;
    public ItemRarity Rarity => rarity;
    public int Count => count;
}
