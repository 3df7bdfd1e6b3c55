/// <summary>
/// 開発用:全キャラクターを開けるかの切り替え(常にオフ)
/// </summary>
public static class DevUnlock
{
    /// <summary>
    /// AllCharacters returns a constant false; nothing in this class reads this key.
    /// </summary>
    public const string PrefKey = "TowerGirls.DevUnlockAllCharacters";

    /// <summary>全キャラクターを開けるか(常にfalse)</summary>
    public static bool AllCharacters => false;
}
