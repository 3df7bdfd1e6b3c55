/*
 * Tracks, per unit, how often the player has put off that unit's requests, and turns the counts
 * into story events. HomeLifeData sets two thresholds, the close-up count and the bad-end count,
 * and AffectionService decides whether a unit's affection stage is high enough for its neglect to
 * be counted. Counts live in the save data as RequestNeglectEntry records, and every change is
 * saved at once. The Find methods choose the next close-up or bad-end unit, and
 * TryReserveBadEnding sets a per-unit story flag and the pending ending.
 */
using UnityEngine;

/// <summary>
/// 病みおねだり。
///
/// 仲間が *おねだりした* のに後回しにした回数を数え、ある回数で迫る一言が出て、
/// さらに回数が増えるとバッドエンドが予約される。
/// ここは保管箱(HomeLifeData)と好感度の段位(AffectionService)を
/// 読んで、出来事を決める側。表示は UI 側。
/// </summary>
public static class RequestNeglectService
{
    /// <summary>デバッグログ用のプレフィックス。</summary>
    private const string LogPrefix = "[病みおねだり]";

    /// <summary>指定ユニットの、おねだりを後回しにした回数(エントリが無ければ 0)。</summary>
    public static int GetCount(string unitId)
    {
        RequestNeglectEntry entry = SaveManager.Data.FindRequestNeglect(unitId);
        return entry != null ? entry.Count : 0;
    }

    /// <summary>
    /// 反応の条件:好感度が必要段位(<see cref="HomeLifeData.NeglectStage"/>)以上あるか。
    /// </summary>
    public static bool IsEligible(HomeLifeData life, AffectionConfig config, UnitData unit)
    {
        if (life == null || config == null || unit == null)
        {
            return false;
        }

        return AffectionService.GetStage(config, unit.Id) >= life.NeglectStage;
    }

    /// <summary>ハブで病みが届く相手か(回数があり、段位が満たされている)。</summary>
    public static bool IsNeedy(HomeLifeData life, AffectionConfig config, UnitData unit)
    {
        // A unit is needy only with a positive count and enough affection. Because of the &&
        // order, the stage is not looked up while the count is zero.
        return unit != null && GetCount(unit.Id) > 0 && IsEligible(life, config, unit);
    }

    /// <summary>
    /// 後回しを 1 回積む。段位が足りないときは数えない。
    /// 返り値はいまの回数。
    /// </summary>
    public static int AddNeglect(HomeLifeData life, AffectionConfig config, UnitData unit, string reason)
    {
        if (unit == null || life == null)
        {
            return 0;
        }

        // A unit below the required stage is only logged. Nothing is counted or saved, and the
        // unchanged count is returned.
        if (!IsEligible(life, config, unit))
        {
            Debug.Log($"{LogPrefix} {unit.name} のおねだりを後回しにしました({reason})が、"
                + $"好感度が「{AffectionService.GetStageName(life.NeglectStage)}」より下なので数えません。");
            return GetCount(unit.Id);
        }

        return AddCount(life, unit.Id, unit.name, reason);
    }

    /// <summary>
    /// デバッグメニューからの 1 回積み増し。好感度の段位は確かめない。
    /// </summary>
    public static int AddNeglectForDev(HomeLifeData life, string unitId)
    {
        // The developer path skips the affection check and uses the ID as the name shown in the
        // log.
        return AddCount(life, unitId, unitId, "開発用のメニュー");
    }

    private static int AddCount(HomeLifeData life, string unitId, string displayName, string reason)
    {
        // The entry is created on first use, incremented, and saved at once.
        RequestNeglectEntry entry = SaveManager.Data.GetOrCreateRequestNeglect(unitId);
        entry.Count += 1;
        SaveManager.Save();

        string status;
        // This only picks a log message. Example: with a close-up count of 3 and a bad-end count
        // of 5, counts 1–2 report the steps left until the close-up, and 3–4 report either the
        // coming close-up or, once it has been shown, the steps left until the bad end.
        if (entry.Count >= life.BadEndNeglectCount)
        {
            status = "バッドエンドを予約しました(次のレイドから戻ってハブに着いた時に流れます。それまでにこの子を強化すれば取り消し)";
        }
        else if (entry.Count >= life.CloseUpNeglectCount)
        {
            status = entry.CloseUpShown
                ? $"あと {life.BadEndNeglectCount - entry.Count} 回でバッドエンド"
                : "次にハブへ来た時に、画面の前のあなたに迫ります";
        }
        else
        {
            status = $"あと {life.CloseUpNeglectCount - entry.Count} 回で迫ります";
        }

        Debug.Log($"{LogPrefix} {displayName} のおねだりを後回しにしました({reason}):{entry.Count} 回目。{status}。");
        return entry.Count;
    }

    /// <summary>
    /// 後回しの回数をなかったことにする共通口。
    /// </summary>
    public static bool Reset(string unitId, string reason)
    {
        RequestNeglectEntry entry = SaveManager.Data.FindRequestNeglect(unitId);
        if (entry == null)
        {
            return false;
        }

        int previous = entry.Count;
        // The whole entry is removed, so the close-up flag is reset along with the count. It
        // returns false when there was nothing to reset.
        SaveManager.Data.RemoveRequestNeglect(unitId);
        SaveManager.Save();
        Debug.Log($"{LogPrefix} {unitId} の後回し({previous} 回)を 0 に戻しました({reason})。");
        return true;
    }

    /// <summary>迫る一言を済ませたことを覚える。</summary>
    public static void MarkCloseUpShown(string unitId)
    {
        RequestNeglectEntry entry = SaveManager.Data.FindRequestNeglect(unitId);
        // The flag is only written and saved once, the first time.
        if (entry != null && !entry.CloseUpShown)
        {
            entry.CloseUpShown = true;
            SaveManager.Save();
        }
    }

    /// <summary>
    /// 次に迫る一言を流す対象。迫る回数以上でバッドエンドの回数未満、
    /// まだ流していない子のうち、回数の最も多い子の ID を返す。
    /// </summary>
    public static string FindCloseUpTarget(HomeLifeData life)
    {
        if (life == null)
        {
            return null;
        }

        string best = null;
        int bestCount = 0;
        foreach (RequestNeglectEntry entry in SaveManager.Data.RequestNeglects)
        {
            if (entry == null || entry.CloseUpShown)
            {
                continue;
            }

            // A unit qualifies while its count is between the close-up count (inclusive) and the
            // bad-end count (exclusive) and its close-up has not been shown. Because the
            // comparison is a strict greater-than, the first entry with the highest count wins a
            // tie.
            if (entry.Count >= life.CloseUpNeglectCount && entry.Count < life.BadEndNeglectCount
                && entry.Count > bestCount)
            {
                best = entry.UnitId;
                bestCount = entry.Count;
            }
        }

        return best;
    }

    /// <summary>
    /// バッドエンドをいま予約するなら、その子の ID。
    /// </summary>
    public static string FindBadEndTarget(HomeLifeData life)
    {
        if (life == null)
        {
            return null;
        }

        string best = null;
        int bestCount = 0;
        foreach (RequestNeglectEntry entry in SaveManager.Data.RequestNeglects)
        {
            // This ignores the close-up flag. The highest count at or above the bad-end count
            // wins, and on a tie the first such entry is chosen.
            if (entry != null && entry.Count >= life.BadEndNeglectCount && entry.Count > bestCount)
            {
                best = entry.UnitId;
                bestCount = entry.Count;
            }
        }

        return best;
    }

    /// <summary>
    /// バッドエンド保留中のフラグ名。ユニットごとに持つ。
    /// </summary>
    public static string GetBadEndFlag(string unitId)
    {
        return "mh_bad_" + unitId;
    }

    /// <summary>
    /// 後回しの回数がバッドエンドの回数以上の子がいれば、その子のバッドエンドを予約する。
    /// 体験版では予約しない。
    /// </summary>
    /// <param name="life">ハブの保管箱。</param>
    /// <param name="ending">予約したエンド。</param>
    /// <returns>予約したなら true。</returns>
    public static bool TryReserveBadEnding(HomeLifeData life, out StoryEnding ending)
    {
        // The out value is given a default because every return path must assign it. Callers
        // should only use it when the method returns true.
        ending = StoryEnding.Abduction;

        if (TrialMode.IsTrial)
        {
            return false; // 体験版にバッドエンドはない。
        }

        string unitId = FindBadEndTarget(life);
        if (unitId == null)
        {
            return false;
        }

        ending = life.GetNeglectEnding(unitId);
        // Reserving sets the unit's flag from GetBadEndFlag and stores the ending as pending
        // through StoryProgress.
        SaveManager.Data.SetStoryFlag(GetBadEndFlag(unitId), true);
        StoryProgress.SetPendingEnding(ending);
        Debug.Log($"{LogPrefix} {unitId} の後回しが {GetCount(unitId)} 回のままレイドから戻ったので、"
            + $"バッドエンド「{ending}」を流します。");
        return true;
    }

    /// <summary>デバッグメニューからの回数指定。迫る一言の済み印も戻す。</summary>
    public static void SetForDev(string unitId, int count)
    {
        RequestNeglectEntry entry = SaveManager.Data.GetOrCreateRequestNeglect(unitId);
        entry.Count = count;
        // Setting the count directly also clears the close-up flag, so the close-up can be shown
        // again at the new count.
        entry.CloseUpShown = false;
        SaveManager.Save();
    }

    /// <summary>デバッグメニュー:後回しの回数を全員分 0 に戻し、戻した人数を返す。</summary>
    public static int ResetAllForDev()
    {
        // Returns how many entries ClearRequestNeglects reports as removed, and the result is
        // saved at once.
        int cleared = SaveManager.Data.ClearRequestNeglects();
        SaveManager.Save();
        return cleared;
    }
}
