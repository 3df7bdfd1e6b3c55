using UnityEngine;

/// <summary>
/// ユニットのプレハブを、置き場(Resources/UnitModels/&lt;名前&gt;)から読む。
/// UnitData・BossData・OutfitData の Model Key が、ここで言う名前。
/// </summary>
public static class UnitModelLoader
{
    // プレハブの置き場(Resources の中)
    public const string Folder = "UnitModels/";

    /// <summary>
    /// 名前のプレハブを読む。名前が空、または置き場に無ければ null。
    /// </summary>
    public static Unit Load(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        Unit prefab = Resources.Load<Unit>(Folder + key);
        if (prefab == null)
        {
            Debug.LogWarning($"[UnitModelLoader] Resources/{Folder}{key} にユニットのプレハブがありません。");
        }
        return prefab;
    }
}
