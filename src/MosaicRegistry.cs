/*
 * Keeps a static list of registered MosaicTarget instances and lets the capture camera gather draw
 * items from each of them. Destroyed targets are pruned while collecting and at play start. The
 * marking and refresh helpers forward to every live target, or only to those whose MaskData is the
 * given asset.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// モザイクを付けられるモデル(MosaicTarget)の一覧。
/// 撮影用カメラは、ここに登録されたモデルからマスクを描く部品を集める。
/// </summary>
public static class MosaicRegistry
{
    // モザイクを付けられるモデル(MosaicTarget)
    private static readonly List<MosaicTarget> targets = new List<MosaicTarget>();

    /// <summary>今この瞬間にモザイクを付けられるモデルの数</summary>
    public static int Count => targets.Count;

    public static void Register(MosaicTarget target)
    {
        // Null targets and targets already in the list are ignored, so each target appears at most
        // once.
        if (target != null && !targets.Contains(target))
        {
            targets.Add(target);
        }
    }

    public static void Unregister(MosaicTarget target)
    {
        targets.Remove(target);
    }

    /// <summary>
    /// 撮影用カメラが、マスクを描く部品の一覧を集める
    /// </summary>
    /// <param name="maskShader">部品をマスクの色で描く時のシェーダー</param>
    /// <param name="cameraCullingMask">撮影用カメラの描画層</param>
    /// <param name="output">描く組みを並べる一覧</param>
    public static void CollectDrawItems(Shader maskShader, int cameraCullingMask,
        List<MosaicDrawItem> output)
    {
        // 壊れたモデルは、一覧から外しておく
        for (int i = targets.Count - 1; i >= 0; i--)
        {
            MosaicTarget target = targets[i];
            // Unity's == null is true for destroyed objects; iterating backwards lets RemoveAt
            // drop them without skipping the next entry.
            if (target == null)
            {
                targets.RemoveAt(i);
                continue;
            }
            target.CollectDrawItems(maskShader, cameraCullingMask, output);
        }
    }

    /// <summary>そのデータを使っているモデルを、作り直すよう印を付ける</summary>
    public static void MarkDirtyUsing(MosaicMaskData data)
    {
        for (int i = 0; i < targets.Count; i++)
        {
            // Matches by reference to the same asset.
            if (targets[i] != null && targets[i].MaskData == data)
            {
                targets[i].MarkDirty();
            }
        }
    }

    /// <summary>そのデータを使っているモデルで、濃さを取り直す</summary>
    public static void RefreshWeightsUsing(MosaicMaskData data)
    {
        for (int i = 0; i < targets.Count; i++)
        {
            if (targets[i] != null && targets[i].MaskData == data)
            {
                targets[i].RefreshWeights();
            }
        }
    }

    /// <summary>登録されている全モデルを、作り直すよう印を付ける</summary>
    public static void MarkAllDirty()
    {
        for (int i = 0; i < targets.Count; i++)
        {
            if (targets[i] != null)
            {
                targets[i].MarkDirty();
            }
        }
    }

    /// <summary>
    /// Runs at play start before scenes load and drops entries destroyed in an earlier session,
    /// since the static list can outlive that session when domain reload is disabled.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetDestroyed()
    {
        targets.RemoveAll(target => target == null);
    }
}
