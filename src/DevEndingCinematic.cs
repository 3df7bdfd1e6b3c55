/// <summary>
/// 開発用:エンドの映像を使わず、会話(ノベル画面)で流すかの切り替え(常にオフ)
/// </summary>
public static class DevEndingCinematic
{
    /// <summary>映像の代わりに会話で流すか(常にfalse)</summary>
    public static bool UseNovelInstead => false;
}
