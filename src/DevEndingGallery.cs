/// <summary>
/// 開発用:エンディング観覧室で全エンディングを開けるかの切り替え(常にオフ)
/// </summary>
public static class DevEndingGallery
{
    /// <summary>
    /// AllEndings returns a constant false; nothing in this class reads this key.
    /// </summary>
    public const string PrefKey = "TowerGirls.DevEndingGalleryAll";

    /// <summary>全エンディングを開けるか(常にfalse)</summary>
    public static bool AllEndings => false;
}
