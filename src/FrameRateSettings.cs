using UnityEngine;

/// <summary>
/// 1秒に描く絵の数の上限(フレームレート)の選択肢。
/// Resources の FrameRateSettings から読む。
/// </summary>
[CreateAssetMenu(menuName = "Defense/Frame Rate Settings", fileName = "FrameRateSettings")]
public class FrameRateSettings : ScriptableObject
{
    // =========================================================
    // 設定
    // =========================================================

    private const string ResourcePath = "FrameRateSettings";

    /// <summary>
    /// ドロップダウンの選択肢(上から順に並ぶ)。
    /// セーブには、この並びの番号が入る
    /// </summary>
    [Tooltip("ドロップダウンの選択肢(上から順に並ぶ)。セーブには、この並びの番号が入る")]
    [SerializeField]
    private FrameRateOption[] options = new FrameRateOption[]
    {
        // Saves store positions in this list, so reordering or inserting entries changes what
        // existing saves select.
        new FrameRateOption { labelKey = "framerate.30", frameRate = 30 },
        new FrameRateOption { labelKey = "framerate.60", frameRate = 60 },
        new FrameRateOption { labelKey = "framerate.120", frameRate = 120 },
        new FrameRateOption { labelKey = "framerate.144", frameRate = 144 },
        new FrameRateOption { labelKey = "framerate.unlimited", frameRate = 0 }
    };

    /// <summary>初めて遊ぶ時(と、この設定が無い古いセーブ)に使う選択肢の番号。4 = 上限なし(今までと同じ)</summary>
    [Tooltip("初めて遊ぶ時(と、この設定が無い古いセーブ)に使う選択肢の番号。4 = 上限なし(今までと同じ)")]
    [SerializeField]
    private int defaultOption = 4;

    /// <summary>
    /// Cached after the first successful load. While no asset is found, every Load call searches
    /// Resources again.
    /// </summary>
    private static FrameRateSettings loaded;
    private static readonly FrameRateOption Fallback = new FrameRateOption
    {
        labelKey = "framerate.unlimited",
        frameRate = 0
    };

    // =========================================================
    // 読み取り
    // =========================================================

    public int OptionCount
    {
        get { return options == null ? 0 : options.Length; }
    }

    /// <summary>
    /// Resources から読む(1回目で探して、2回目からは覚えた物を返す)。
    /// 無い時は null
    /// </summary>
    public static FrameRateSettings Load()
    {
        if (loaded == null)
        {
            loaded = Resources.Load<FrameRateSettings>(ResourcePath);
        }

        return loaded;
    }

    /// <summary>セーブに書かれた番号を、表の中の番号に直す(負の値は初期値)</summary>
    public int ResolveIndex(int savedOption)
    {
        if (OptionCount == 0)
        {
            return 0;
        }

        // A negative save (-1) means no choice was stored yet, so defaultOption is used. Both
        // paths are clamped into the list.
        return Mathf.Clamp(savedOption < 0 ? defaultOption : savedOption, 0, OptionCount - 1);
    }

    public FrameRateOption Get(int index)
    {
        if (OptionCount == 0)
        {
            return Fallback;
        }

        // An out-of-range index never throws. A null entry falls back to no limit.
        return options[Mathf.Clamp(index, 0, OptionCount - 1)] ?? Fallback;
    }
}
