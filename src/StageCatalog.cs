/*
 * A ScriptableObject asset that keeps the stages in play order together with extra bosses. It
 * answers lookups over them: a stage's position, the next stage, a stage by id, and one combined
 * boss list without duplicates.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ステージの一覧表。
/// 順番は上から遊ぶ順(先へ進むほど下)。
/// </summary>
[CreateAssetMenu(fileName = "StageCatalog", menuName = "Defense/Stage Catalog")]
public class StageCatalog : ScriptableObject
{
    [Tooltip("全ステージ。上から順に遊ぶ")]
    [SerializeField] private StageData[] stages = System.Array.Empty<StageData>();

    [Tooltip("【VR-3a】どのステージの最後にも出てこないボス(大群やウェーブの途中で出てくるボス)。強化画面と解放の一覧に、ステージのボスの後に並ぶ")]
    [SerializeField] private BossData[] extraBosses = System.Array.Empty<BossData>();

    public IReadOnlyList<StageData> Stages => stages;

    /// <summary>
    /// すべてのボス(各ステージの最終ウェーブのボス + 個別のボス)。重複は除く。
    /// ステージのボスを先に、個別のボスを後に並べる。
    /// </summary>
    public List<BossData> GetAllBosses()
    {
        var result = new List<BossData>();

        foreach (StageData stage in stages)
        {
            // Null stage entries and stages with no unlock boss add nothing.
            BossData unlockBoss = stage != null ? stage.UnlockBoss : null;
            // Bosses are compared by reference, so a boss unlocked by two stages, or also listed
            // as an extra, appears once, at its first position.
            if (unlockBoss != null && !result.Contains(unlockBoss))
            {
                result.Add(unlockBoss);
            }
        }

        if (extraBosses != null)
        {
            foreach (BossData extra in extraBosses)
            {
                if (extra != null && !result.Contains(extra))
                {
                    result.Add(extra);
                }
            }
        }

        return result;
    }

    /// <summary>上から何番目かを返す(見つからなければ -1)。</summary>
    public int IndexOf(StageData stage)
    {
        if (stage == null)
        {
            return -1;
        }
        // Matches by reference, so a different asset with the same Id is not found.
        for (int stageIndex = 0; stageIndex < stages.Length; stageIndex++)
        {
            if (stages[stageIndex] == stage)
            {
                return stageIndex;
            }
        }
        return -1;
    }

    /// <summary>次のステージを返す(終わりの時はnull)。</summary>
    public StageData GetNext(StageData stage)
    {
        int index = IndexOf(stage);
        // Example: with three stages, the one at index 2 is last and gets null. An unknown stage
        // gives -1, which also yields null.
        return index >= 0 && index + 1 < stages.Length ? stages[index + 1] : null;
    }

    /// <summary>ステージを Id で探す(見つからなければnull)。</summary>
    public StageData FindById(string stageId)
    {
        if (string.IsNullOrEmpty(stageId))
        {
            return null;
        }

        foreach (StageData stage in stages)
        {
            // Returns the first match, so a later stage with a duplicate Id is never returned.
            if (stage != null && stage.Id == stageId)
            {
                return stage;
            }
        }
        return null;
    }
}
