/*
 * Applies the saved display choice to the real window and keeps that saved choice in step when the
 * player toggles full screen. At startup, outside the editor and batch mode, it records the
 * current full-screen state. It then applies the saved option if there is one (a negative value
 * means none) and creates DisplayModeWatcher. A windowed option that does not fit the monitor's
 * work area is swapped for the largest one that fits. ExpectedFullScreen and lastWindowOption
 * carry state between Apply and HandleUserToggle.
 */
using System;
using UnityEngine;

/// <summary>
/// 画面表示(ウィンドウの大きさ、または全画面)を実際の画面に当てはめる。
/// 選べる大きさの表は DisplayModeSettings、選んだ番号はセーブデータが持つ
/// </summary>
public static class DisplayModeApplier
{
    /// <summary>最後に当てはめた表示が全画面か(Alt+Enter での切り替えを見分けるのに使う)</summary>
    public static bool ExpectedFullScreen { get; private set; }

    // エディタやバッチモードでは画面の大きさを変えない
    private static bool CanChangeScreen => !Application.isEditor && !Application.isBatchMode;

    /// <summary>最後に当てはめたウィンドウの番号。全画面への切り替えでは変えない</summary>
    static int lastWindowOption = -1;

    /// <summary>
    /// SubsystemRegistration runs before BeforeSceneLoad. Each play session therefore starts with
    /// no remembered window and windowed as the expected state, even when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        lastWindowOption = -1;
        ExpectedFullScreen = false;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ApplyOnStartup()
    {
        if (!CanChangeScreen)
        {
            return;
        }

        // Recorded even when no option is saved, so a later toggle is judged against the state the
        // game launched in.
        ExpectedFullScreen = Screen.fullScreen;
        if (SaveManager.Data.DisplayModeOption >= 0)
        {
            Apply();
        }

        DisplayModeWatcher.Create();
    }

    /// <summary>セーブデータで選ばれた画面表示を当てはめる。ウィンドウがモニターに入らなければ入る大きさにする</summary>
    public static void Apply()
    {
        DisplayModeSettings settings = DisplayModeSettings.Load();
        if (settings == null || settings.OptionCount == 0)
        {
            Debug.LogWarning("[画面] Resources の DisplayModeSettings が見つからないので、画面表示を変えられません。");
            return;
        }

        // ResolveIndex turns the saved value into a table index; how it treats a negative or
        // out-of-range value is up to DisplayModeSettings.
        int index = settings.ResolveIndex(SaveManager.Data.DisplayModeOption);
        DisplayModeOption option = settings.Get(index);
        if (!option.fullScreen)
        {
            index = FitWindowIndex(settings, index);
            option = settings.Get(index);
            // Only windowed choices are remembered. Switching back from full screen therefore
            // returns to the last fitted window size.
            lastWindowOption = index;
        }

        string label = option.fullScreen ? "全画面" : $"ウィンドウ {option.width}×{option.height}";
        // In the editor the choice and lastWindowOption are still updated, but ExpectedFullScreen
        // and the real screen stay as they are.
        if (!CanChangeScreen)
        {
            Debug.Log("[画面] 画面表示を「" + label + "」にしました(エディタの ▶ では画面の大きさは変わりません。ビルドした exe で確かめてください)。");
            return;
        }

        DisplayInfo display = Screen.mainWindowDisplayInfo;
        ExpectedFullScreen = option.fullScreen;
        if (option.fullScreen)
        {
            // Full screen uses the monitor's own resolution; the option's width and height are
            // ignored.
            Screen.SetResolution(display.width, display.height, FullScreenMode.FullScreenWindow);
        }
        else
        {
            Screen.SetResolution(option.width, option.height, FullScreenMode.Windowed);
            DisplayModeWatcher.RequestCenter();
        }

        Debug.Log($"[画面] 画面表示を「{label}」にしました(モニター {display.width}×{display.height})。");
    }

    /// <summary>その番号の画面表示がモニターに入るか(全画面は常に使える)</summary>
    public static bool CanUse(int index)
    {
        DisplayModeSettings settings = DisplayModeSettings.Load();
        if (settings == null)
        {
            // With no table, every index counts as usable, so no button is disabled.
            return true;
        }

        DisplayModeOption option = settings.Get(index);
        return option.fullScreen || Fits(settings, option);
    }

    /// <summary>いまの画面表示の番号。未選択なら実際の画面から近い物を選ぶ</summary>
    public static int CurrentOptionIndex()
    {
        DisplayModeSettings settings = DisplayModeSettings.Load();
        if (settings == null)
        {
            return 0;
        }

        int saved = SaveManager.Data.DisplayModeOption;
        // In the editor the saved value is passed to ResolveIndex as is, even when negative,
        // rather than being estimated from the game view.
        if (saved >= 0 || !CanChangeScreen)
        {
            return settings.ResolveIndex(saved);
        }

        if (Screen.fullScreen)
        {
            return Mathf.Max(0, settings.FullScreenIndex());
        }

        // Example: with window options of 1280 and 1920, a 1500-wide window picks 1280, because
        // 220 is less than 420.
        return NearestWindowIndex(settings, Screen.width);
    }

    /// <summary>Alt+Enter などで全画面とウィンドウが切り替えられた時に、オプションの設定をそろえる</summary>
    public static void HandleUserToggle(bool nowFullScreen)
    {
        DisplayModeSettings settings = DisplayModeSettings.Load();
        if (settings == null)
        {
            ExpectedFullScreen = nowFullScreen;
            return;
        }

        // Going windowed returns to the last window applied, or to the table's default if none has
        // been applied this session.
        int index = nowFullScreen
            ? settings.FullScreenIndex()
            : lastWindowOption >= 0 ? lastWindowOption : settings.DefaultWindowOption;
        // A negative index, for example from a table with no full-screen row, only updates the
        // expected state and leaves the saved choice as it is.
        if (index < 0)
        {
            ExpectedFullScreen = nowFullScreen;
            return;
        }

        Debug.Log("[画面] Alt+Enter で" + (nowFullScreen ? "全画面" : "ウィンドウ") + "に切り替えられたので、オプションの設定をそろえます。");
        SaveManager.Data.DisplayModeOption = index;
        // Apply re-runs the fit check on the same index and updates ExpectedFullScreen before the
        // choice is saved and announced.
        Apply();
        SaveManager.Save();
        GameEvents.RaiseDisplayModeChanged();
    }

    // ウィンドウ(タイトルバー込み)がモニターの作業領域に入るか。作業領域が分からなければ入るとみなす
    private static bool Fits(DisplayModeSettings table, DisplayModeOption option)
    {
        RectInt workArea = Screen.mainWindowDisplayInfo.workArea;
        if (workArea.width <= 0 || workArea.height <= 0)
        {
            return true;
        }

        // Option sizes cover only the game area, so the allowance is added to the height. For
        // example, with an allowance of 40, a 1280×720 window needs a work area at least 1280 wide
        // and 760 high.
        return option.width <= workArea.width && option.height + table.TitleBarAllowance <= workArea.height;
    }

    // 入らなければ、入るウィンドウのうち最も大きい物(1つも入らなければ最も小さい物)にする
    private static int FitWindowIndex(DisplayModeSettings table, int wanted)
    {
        if (Fits(table, table.Get(wanted)))
        {
            return wanted;
        }

        int largestFitting = -1;
        int smallest = -1;
        for (int i = 0; i < table.OptionCount; i++)
        {
            DisplayModeOption option = table.Get(i);
            if (option.fullScreen)
            {
                continue;
            }

            int area = option.width * option.height;
            // The area is width times height. The comparisons are strict, so a tie keeps the
            // earlier row.
            if (smallest < 0 || area < table.Get(smallest).width * table.Get(smallest).height)
            {
                smallest = i;
            }

            if (Fits(table, option))
            {
                if (largestFitting < 0 || area > table.Get(largestFitting).width * table.Get(largestFitting).height)
                {
                    largestFitting = i;
                }
            }
        }

        // When no window fits, the smallest is still chosen, so the window can exceed the work
        // area.
        int result = largestFitting >= 0 ? largestFitting : smallest >= 0 ? smallest : wanted;
        if (result != wanted)
        {
            Debug.Log(
                $"[画面] ウィンドウ {table.Get(wanted).width}×{table.Get(wanted).height} はモニターに入らないので、" +
                $"{table.Get(result).width}×{table.Get(result).height} にします。");
        }

        return result;
    }

    // 横幅が最も近いウィンドウの番号
    private static int NearestWindowIndex(DisplayModeSettings table, int width)
    {
        int nearest = -1;
        for (int i = 0; i < table.OptionCount; i++)
        {
            DisplayModeOption option = table.Get(i);
            if (option.fullScreen)
            {
                continue;
            }

            if (nearest < 0 || Mathf.Abs(option.width - width) < Mathf.Abs(table.Get(nearest).width - width))
            {
                nearest = i;
            }
        }

        // Returns 0 when the table has only full-screen rows.
        return Mathf.Max(0, nearest);
    }
}

/// <summary>
/// 画面表示の選択肢1つ(DisplayModeSettings の表の1行)
/// </summary>
[Serializable]
public class DisplayModeOption
{
    /// <summary>
    /// When this is on, Apply sizes the window to the monitor, and FitWindowIndex and
    /// NearestWindowIndex skip this row.
    /// </summary>
    [Tooltip("全画面(枠なしで画面いっぱい。大きさはモニターの解像度のまま)にするか。オンの時、横幅・高さは使わない")]
    public bool fullScreen;

    [Tooltip("区切りボタンに出す文字の、文字の表(UI)のキー")]
    public string labelKey = "";

    /// <summary>
    /// The Min attributes only limit what the Inspector accepts.
    /// </summary>
    [Tooltip("ウィンドウの中身(ゲームの絵)の横幅")]
    [Min(640)]
    public int width = 1280;

    [Tooltip("ウィンドウの中身(ゲームの絵)の高さ")]
    [Min(360)]
    public int height = 720;
}
