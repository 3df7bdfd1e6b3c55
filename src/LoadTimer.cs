using System.Diagnostics;
using UnityEngine;

/// <summary>
/// 読み込みにかかった時間を測って、ログに出す係(開発用)。
/// Begin で測り始め、Mark のたびに「始めてからの秒数」と「前の印からの秒数」を出す。
/// 測っていない時の Mark は何もしない。
/// </summary>
public static class LoadTimer
{
    /// <summary>Real time, so a long blocking load counts in full even while a frame stalls.</summary>
    private static readonly Stopwatch watch = new Stopwatch();
    private static string label;
    private static double lastMarkSeconds;

    /// <summary>測っている最中なら true</summary>
    public static bool IsActive { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        watch.Reset();
        label = null;
        lastMarkSeconds = 0d;
        IsActive = false;
    }

    /// <summary>名前を付けて測り始める(測っている最中なら、始めからやり直す)</summary>
    public static void Begin(string name)
    {
        label = name;
        lastMarkSeconds = 0d;
        IsActive = true;
        watch.Restart();
        UnityEngine.Debug.Log($"[読み込み時間] 「{label}」を測り始めます。");
    }

    /// <summary>いまの時点に印を付けて、かかった時間をログに出す</summary>
    public static void Mark(string what)
    {
        if (!IsActive)
        {
            return;
        }

        double now = watch.Elapsed.TotalSeconds;
        double step = now - lastMarkSeconds;
        lastMarkSeconds = now;
        UnityEngine.Debug.Log($"[読み込み時間] 「{label}」 {now:F2}秒(前から +{step:F2}秒): {what}");
    }
}
