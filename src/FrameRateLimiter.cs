using UnityEngine;

/// <summary>
/// 1秒に描く絵の数の上限を当てる係。
/// 上限はオプションで選んだ物(セーブの FrameRateOption)。会話の間だけは、会話の上限が
/// それより低ければ、そちらを使う。
/// </summary>
public static class FrameRateLimiter
{
    /// <summary>会話の間の上限(0 = 無し)</summary>
    private static int storyLimit;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        storyLimit = 0;
    }

    /// <summary>
    /// セーブの選択と会話の上限から、いまの上限を当てる。画質を変えた後にも呼ぶ
    /// (画質の段階が自分の垂直同期の設定を持ち込むため)
    /// </summary>
    public static void Apply()
    {
        int limit = GetSelectedLimit();
        // The story limit only ever lowers the frame rate: with no limit or a higher one selected,
        // the story's value is used.
        if (storyLimit > 0 && (limit <= 0 || storyLimit < limit))
        {
            limit = storyLimit;
        }

        // targetFrameRate is ignored while vSync is on, so vSync is turned off here.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = limit > 0 ? limit : -1;
    }

    /// <summary>会話の間だけの上限を付ける(0 なら付けない)</summary>
    public static void SetStoryLimit(int limit)
    {
        storyLimit = Mathf.Max(0, limit);
        Apply();
    }

    /// <summary>会話の間だけの上限を外す</summary>
    public static void ClearStoryLimit()
    {
        storyLimit = 0;
        Apply();
    }

    /// <summary>オプションで選んだ上限(設定が無い時は 0 = 上限なし)</summary>
    private static int GetSelectedLimit()
    {
        FrameRateSettings settings = FrameRateSettings.Load();
        if (settings == null)
        {
            return 0;
        }

        return Mathf.Max(0, settings.Get(settings.ResolveIndex(SaveManager.Data.FrameRateOption)).frameRate);
    }
}
