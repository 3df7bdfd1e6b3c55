/*
 * Serializable inventory slot that pairs a fixed item id with a count; the count's setter clamps
 * negatives to zero, and a new entry starts at zero.
 */
using System;
using UnityEngine;

/// <summary>
/// 所持品の1種類(アイテムの id と個数)。個数は0より下にならない。
/// </summary>
[Serializable]
public class ItemStackEntry
{
    [SerializeField] private string itemId;
    [SerializeField] private int count;

    public string ItemId => itemId;

    public int Count
    {
        get => count;
        set => count = Mathf.Max(0, value);
    }

    public ItemStackEntry(string itemId)
    {
        this.itemId = itemId;
    }
}
