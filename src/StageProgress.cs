/// <summary>
/// ステージのクリア状況と遊べるかどうかの判定。
/// 記録はセーブ(SaveManager)が持ち、並び順は StageCatalog から読む。
/// </summary>
public static class StageProgress
{
    /// <summary>ステージがクリア済みか(セーブを読む)。</summary>
    public static bool IsCleared(StageData stage)
    {
        return stage != null && SaveManager.Data.IsStageCleared(stage.Id);
    }

    /// <summary>このステージを今遊べるか(1つめは最初から遊べる。それ以外は自分か前のステージがクリア済みの時)。</summary>
    public static bool IsPlayable(StageCatalog catalog, StageData stage)
    {
        if (catalog == null || stage == null)
        {
            return false;
        }
        int order = catalog.IndexOf(stage);
        if (order < 0)
        {
            return false;
        }
        // Example: the third stage is playable once either it or the second stage is cleared. A
        // stage missing from the catalog is never playable.
        return order == 0 || IsCleared(stage) || IsCleared(catalog.Stages[order - 1]);
    }

    /// <summary>ステージのクリアを記録する。初めてのクリアなら true。</summary>
    public static bool MarkCleared(StageData stage)
    {
        // A null stage returns false without touching the save.
        return stage != null && SaveManager.MarkStageCleared(stage.Id);
    }
}
