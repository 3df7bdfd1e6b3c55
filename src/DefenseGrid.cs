/*
 * Keeps the defence lines in order, front line first, and answers questions about them: which line
 * is the front-most one not yet breached, whether every line is breached, and which base sits at a
 * given line and slot. Every query and the repair pass skip null slots in the array.
 * RepairAllBases reads its amount from GameEvents.CurrentConfig, so that config must be set before
 * the call; without it the method logs an error and repairs nothing.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 防衛ライン(3本。空母拠点は4本)をまとめる。最前線から順に見る
/// </summary>
public class DefenseGrid : MonoBehaviour
{
    [Tooltip("防衛ライン(学園・工場・氷稜は3本、空母は4本)。先頭が第1ライン(最前線)、末尾が最奥")]
    [SerializeField]
    private DefenseLine[] lines = new DefenseLine[3];

    public IReadOnlyList<DefenseLine> Lines => lines;

    /// <summary>まだ突破されていないラインのうち、最前線の物(すべて突破済みならnull)</summary>
    public DefenseLine GetFrontUnbreachedLine()
    {
        // The scan follows array order, so index 0 counts as the front. A null entry is passed
        // over rather than stopping the search.
        foreach (DefenseLine line in lines)
        {
            if (line != null && !line.IsBreached)
            {
                return line;
            }
        }

        // Returned when every non-null line is breached, and also when the array is empty or all
        // null. In both of those cases IsAllLinesBreached reads true.
        return null;
    }

    /// <summary>全ラインが抜かれたか</summary>
    public bool IsAllLinesBreached => GetFrontUnbreachedLine() == null;

    /// <summary>
    /// ラインと、ライン内の何本目かの指定で基地を引く。
    /// 何本目は0始まりで、範囲外や該当なしの時はnull
    /// </summary>
    public DefenseBase GetBase(int lineIndex, int baseIndex)
    {
        if (lineIndex < 0 || lineIndex >= lines.Length || lines[lineIndex] == null)
        {
            return null;
        }

        IReadOnlyList<DefenseBase> bases = lines[lineIndex].Bases;
        // Example: GetBase(1, 2) returns the third base of the second line, while a baseIndex of 3
        // on a three-base line gives null. The entry itself can also be null if that slot was left
        // empty.
        return baseIndex >= 0 && baseIndex < bases.Count ? bases[baseIndex] : null;
    }

    /// <summary>
    /// 全ラインの全基地を、設定の BaseRepairPerWave だけ整備する
    /// </summary>
    public void RepairAllBases()
    {
        GameBalanceConfig config = GameEvents.CurrentConfig;
        if (config == null)
        {
            Debug.LogError("[DefenseGrid] GameBalanceConfig が渡されていません。", this);
            return;
        }

        foreach (DefenseLine line in lines)
        {
            if (line == null)
            {
                continue;
            }

            foreach (DefenseBase defenseBase in line.Bases)
            {
                if (defenseBase != null)
                {
                    // Every non-null base gets the same config amount on each call; any limit on
                    // the result is up to DefenseBase.Repair.
                    defenseBase.Repair(config.BaseRepairPerWave);
                }
            }
        }
    }
}
