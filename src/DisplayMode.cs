/*
 * A settings asset lists the display modes shown as a row of buttons: one full-screen entry and
 * several fixed window sizes. Load reads it from Resources once and caches it. ResolveIndex turns
 * a saved number into a usable index, and Get returns that entry, or a shared full-screen fallback
 * when the list is empty or the slot is null. DisplayModeWatcher is a hidden object that lives
 * across scenes and checks Screen.fullScreen every frame. When the state changes to something
 * other than what DisplayModeApplier.ExpectedFullScreen holds, it passes the change to
 * HandleUserToggle. After RequestCenter it waits a few frames, then moves the window to the middle
 * of the work area, using TitleBarAllowance from the settings.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 表示のしかた(全画面・ウィンドウ・解像度)の設定。
/// Resources の DisplayModeSettings から読む。
/// </summary>
[CreateAssetMenu(menuName = "Defense/Display Mode Settings", fileName = "DisplayModeSettings")]
public class DisplayModeSettings : ScriptableObject
{
    // =========================================================
    // 設定
    // =========================================================

    private const string ResourcePath = "DisplayModeSettings";

    /// <summary>
    /// 區切りボタンの選択肢(左から順に並ぶ)。
    /// セーブには、この並びの番号が入る
    /// </summary>
    [Tooltip("区切りボタンの選択肢(左から順に並ぶ)。セーブには、この並びの番号が入る")]
    [SerializeField]
    private DisplayModeOption[] options = new DisplayModeOption[]
    {
        new DisplayModeOption
        {
            labelKey = "display.fullscreen",
            fullScreen = true
        },
        new DisplayModeOption
        {
            labelKey = "display.1280x720",
            width = 1280,
            height = 720
        },
        new DisplayModeOption
        {
            labelKey = "display.1600x900",
            width = 1600,
            height = 900
        },
        new DisplayModeOption
        {
            labelKey = "display.1920x1080",
            width = 1920,
            height = 1080
        },
        new DisplayModeOption
        {
            labelKey = "display.2560x1440",
            width = 2560,
            height = 1440
        }
    };

    /// <summary>初めて遊ぶ時(と、この設定が無い古いセーブ)に使う選択肢の番号。0 = 全画面(今までと同じ)</summary>
    [Tooltip("初めて遊ぶ時(と、この設定が無い古いセーブ)に使う選択肢の番号。0 = 全画面(今までと同じ)")]
    [SerializeField]
    private int defaultOption = 0;

    /// <summary>
    /// Alt+Enter で全画面からウィンドウにした時に使う大きさの番号
    /// (モニターに入らない時は、入る中で一番大きいもの)。
    /// 仮置き:3 = 1920×1080
    /// </summary>
    [Tooltip("Alt+Enter で全画面からウィンドウにした時に使う大きさの番号(モニターに入らない時は、入る中で一番大きいもの)。仮置き:3 = 1920×1080")]
    [SerializeField]
    private int defaultWindowOption = 3;

    /// <summary>
    /// Cache for Load. It is only filled when Resources finds the asset, so a failed lookup is
    /// tried again on the next call.
    /// </summary>
    private static DisplayModeSettings loaded;
    /// <summary>
    /// Get returns this same object whenever it has no real entry to give, so every caller receives
    /// one shared instance.
    /// </summary>
    private static readonly DisplayModeOption Fallback = new DisplayModeOption
    {
        labelKey = "display.fullscreen",
        fullScreen = true
    };

    // =========================================================
    // 読み取り
    // =========================================================

    public int OptionCount
    {
        // A null array counts as zero options. ResolveIndex then returns 0 and Get returns
        // Fallback.
        get { return options == null ? 0 : options.Length; }
    }

    /// <summary>
    /// Returned exactly as set in the asset. Unlike saved numbers, it is not clamped to the list
    /// here.
    /// </summary>
    public int DefaultWindowOption
    {
        get { return defaultWindowOption; }
    }

    /// <summary>
    /// ウィンドウの上の、題名の帯とふちの高さの見込み(px)。
    /// ウィンドウがモニターに入るかを決める時に、中身の高さに足す。仮置き
    /// </summary>
    [Tooltip("ウィンドウの上の、題名の帯とふちの高さの見込み(px)。ウィンドウがモニターに入るかを決める時に、中身の高さに足す。仮置き")]
    [SerializeField]
    [Min(0)]
    private int titleBarAllowance = 40;

    public int TitleBarAllowance
    {
        get { return titleBarAllowance; }
    }

    /// <summary>
    /// Resources から読む(1回目で探して、2回目からは覚えた物を返す)。
    /// 無い時は null
    /// </summary>
    public static DisplayModeSettings Load()
    {
        if (loaded == null)
        {
            loaded = Resources.Load<DisplayModeSettings>(ResourcePath);
        }

        return loaded;
    }

    /// <summary>セーブに書かれた番号を、表の中の番号に直す(負の値は初期値)</summary>
    public int ResolveIndex(int savedOption)
    {
        // An empty list still yields 0. Passing that 0 to Get gives Fallback, so the pair never
        // indexes the empty array.
        if (OptionCount == 0)
        {
            return 0;
        }

        // Negative saves fall back to defaultOption, and the result is then clamped. With the five
        // default entries, -1 becomes 0, 9 becomes 4 and 2 stays 2. A defaultOption outside the
        // list is clamped the same way.
        return Mathf.Clamp(savedOption < 0 ? defaultOption : savedOption, 0, OptionCount - 1);
    }

    public DisplayModeOption Get(int index)
    {
        if (OptionCount == 0)
        {
            return Fallback;
        }

        // An out-of-range index is clamped to the nearest end. A null slot is replaced by
        // Fallback.
        return options[Mathf.Clamp(index, 0, OptionCount - 1)] ?? Fallback;
    }

    /// <summary>
    /// 全画面の番号(見つからない時は -1)
    /// </summary>
    public int FullScreenIndex()
    {
        // Returns the first full-screen entry in list order and skips null slots. With the default
        // list this is 0.
        for (int i = 0; i < OptionCount; i++)
        {
            if (options[i] != null && options[i].fullScreen)
            {
                return i;
            }
        }

        return -1;
    }
}

/// <summary>
/// 全画面とウィンドウの切り替えを見張り、利用者の操作を DisplayModeApplier に伝える。
/// 求められた時は、窓を作業領域の真ん中に置き直す
/// </summary>
public class DisplayModeWatcher : MonoBehaviour
{
    /// <summary>
    /// 窓の飾りが切り替わるのを待ってから置き直すための、待つフレーム数
    /// </summary>
    private const int CenterDelayFrames = 3;

    /// <summary>
    /// Both statics are cleared by ResetStatics at subsystem registration, so a new play session
    /// starts with no watcher and no pending centering, even when statics survive between sessions.
    /// </summary>
    private static DisplayModeWatcher instance;
    private static int centerCountdown;

    /// <summary>
    /// The last full-screen state Update saw. Only a difference from it counts as a toggle.
    /// </summary>
    private bool lastFullScreen;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        instance = null;
        centerCountdown = 0;
    }

    /// <summary>
    /// 一度だけ作る(場面をまたいで残す)
    /// </summary>
    public static void Create()
    {
        // Unity's null check also treats a destroyed watcher as missing, so a destroyed instance
        // leads to a new one being made.
        if (instance != null)
        {
            return;
        }

        GameObject go = new GameObject("DisplayModeWatcher");
        // Hidden from the Hierarchy, and kept alive through scene loads by the next line.
        go.hideFlags = HideFlags.HideInHierarchy;
        DontDestroyOnLoad(go);

        instance = go.AddComponent<DisplayModeWatcher>();
    }

    /// <summary>
    /// 数フレーム後に、窓を作業領域の真ん中に置き直す
    /// </summary>
    public static void RequestCenter()
    {
        // A second request before the count ends restarts the count from the full delay; it does
        // not add another move.
        centerCountdown = CenterDelayFrames;
    }

    private void Start()
    {
        // Taking the starting state here stops the first Update from reading the initial mode as a
        // toggle.
        lastFullScreen = Screen.fullScreen;
    }

    private void Update()
    {
        bool fullScreenNow = Screen.fullScreen;
        if (fullScreenNow != lastFullScreen)
        {
            lastFullScreen = fullScreenNow;

            // 自前で書き換えた切り替えを、利用者の操作(Alt+Enter・
            // 窓のボタン)と取り違えない
            if (fullScreenNow != DisplayModeApplier.ExpectedFullScreen)
            {
                // Only changes the applier did not expect reach here. lastFullScreen is already
                // updated, so the same change is not reported twice.
                DisplayModeApplier.HandleUserToggle(fullScreenNow);
            }
        }

        if (centerCountdown > 0)
        {
            centerCountdown--;
            // The move happens on the third Update after the request. If the game is in full
            // screen at that moment, the request is dropped and not retried.
            if (centerCountdown == 0 && !Screen.fullScreen)
            {
                CenterWindow();
            }
        }
    }

    /// <summary>
    /// 窓を作業領域の真ん中に置く。題名の帯の高さの見込みは、上下の余りから引く
    /// </summary>
    private static void CenterWindow()
    {
        DisplayInfo display = Screen.mainWindowDisplayInfo;
        RectInt work = display.workArea;
        // An empty work area gives nothing to center in, so the window is left where it is.
        if (work.width <= 0 || work.height <= 0)
        {
            return;
        }

        DisplayModeSettings settings = DisplayModeSettings.Load();
        // Without the settings asset, no title-bar height is reserved.
        int titleBar = settings != null ? settings.TitleBarAllowance : 0;

        // Max(0, …) keeps a window larger than the work area pinned to the work area's left or top
        // edge instead of pushing it off.
        int x = work.x + Mathf.Max(0, (work.width - Screen.width) / 2);
        // Example: work area 1920×1040 at (0,0), window 1280×720, allowance 40. x = (1920−1280)/2
        // = 320 and y = (1040−720−40)/2 = 140.
        int y = work.y + Mathf.Max(0, (work.height - Screen.height - titleBar) / 2);

        Screen.MoveMainWindowTo(ref display, new Vector2Int(x, y));
    }
}
