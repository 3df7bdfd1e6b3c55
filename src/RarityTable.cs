/*
 * Holds, as an editable asset, one row per item rarity with its text key and colour, and looks
 * rows up by rarity. GetColor and GetDisplayName both go through Find and fall back to white or to
 * the enum's own name when no row matches or the key is blank.
 */
using System;
using UnityEngine;

[Serializable]
public class RarityInfo
{
    [SerializeField] private ItemRarity rarity;

    [Tooltip("名前を取り出す、文字の表のキー(例:item.rarity.rare)")]
    [SerializeField] private string nameKey;

    [Tooltip("このレアリティの文字や枠の色")]
    [SerializeField] private Color color = Color.white;

    /// <summary>この行が表すレアリティ</summary>
    public ItemRarity Rarity => rarity;
    /// <summary>文字の表のキー</summary>
    public string NameKey => nameKey;
    /// <summary>このレアリティを示す色</summary>
    public Color Color => color;
}


[CreateAssetMenu(menuName = "Defense/Rarity Table", fileName = "RarityTable")]
public class RarityTable : ScriptableObject
{
    [Tooltip("レアリティごとの名前と色。コモンからレジェンドまで、1つずつ入れる")]
    [SerializeField] private RarityInfo[] entries = Array.Empty<RarityInfo>();

    /// <summary>指定のレアリティの行を探す：ほかのクラスが直接たどらなくてすむように</summary>
    public RarityInfo Find(ItemRarity rarity)
    {
        if (entries == null)
        {
            return null;
        }

        // This is a linear scan in which the first matching row wins, so a duplicate row for the
        // same rarity is ignored. Null slots in the array are skipped.
        for (int i = 0; i < entries.Length; i++)
        {
            if (entries[i] != null && entries[i].Rarity == rarity)
            {
                return entries[i];
            }
        }

        return null;
    }

    /// <summary>レアリティの色を取り出す：見つからないときは白</summary>
    public Color GetColor(ItemRarity rarity)
    {
        RarityInfo info = Find(rarity);
        return info != null ? info.Color : Color.white;
    }

    /// <summary>レアリティの名前（現在の言語で）を取り出す：何も設定していないときはレアリティの名前</summary>
    public string GetDisplayName(ItemRarity rarity)
    {
        RarityInfo info = Find(rarity);
        // Example: if the row for a rarity is missing or its key is empty, the result is the enum
        // member's name instead of a localized string.
        return info != null && !string.IsNullOrEmpty(info.NameKey) ? Loc.Get(info.NameKey) : rarity.ToString();
    }
}
