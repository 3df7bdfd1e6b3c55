/*
 * Describes one black-market box: the text key for its name, its price in unsecured loot and the
 * lowest rarity of the single part or weapon inside. The values are set in the Inspector or the
 * constructor and are only read afterward.
 */
using System;
using UnityEngine;

[Serializable]
public class BlackMarketBox
{
    [Tooltip("箱の名前(文字の表 UI のキー)")]
    [SerializeField] private string nameKey = "event.market.box_small";

    [Tooltip("値段(未確保の物資で払う)")]
    [SerializeField] [Min(0)] private int cost = 200;

    [Tooltip("中身(パーツか武器を1個)の、いちばん低いレアリティ")]
    [SerializeField] private ItemRarity minRarity = ItemRarity.Uncommon;

    public BlackMarketBox(string nameKey, int cost, ItemRarity minRarity)
    {
        this.nameKey = nameKey;
        this.cost = cost;
        this.minRarity = minRarity;
    }



    public string NameKey
    {
        get { return nameKey; }
    }

    public int Cost
    {
        get { return cost; }
    }

    public ItemRarity MinRarity
    {
        get { return minRarity; }
    }
}
