/*
 * Static access to affection values stored in the save data, with stage lookup, gain scaling and
 * the defection check built on AffectionConfig. AddScaled scales positive amounts and then hands
 * off to Add. Add clamps, writes, records the stage, saves and raises AffectionChanged, in that
 * order. CountDistrust and IsDefectionReady read every saved entry, and ResetAllForDev zeroes them
 * all.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 好感度の値を読み書きする係り
/// </summary>
public static class AffectionService
{
    /// <summary>
    /// いまの好感度
    /// </summary>
    public static int Get(string unitId)
    {
        return SaveManager.Data.GetAffection(unitId);
    }

    /// <summary>
    /// 段階の表示名(翻訳の表から引く)
    /// </summary>
    public static string GetStageName(AffectionStage stage)
    {
        // The key is built from the lower-cased enum name, so Bond becomes affection.stage.bond.
        return Loc.Get("affection.stage." + stage.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// いまの段階(設定が無ければ「普通」)
    /// </summary>
    public static AffectionStage GetStage(AffectionConfig config, string unitId)
    {
        if (config == null) return AffectionStage.Normal;
        return config.GetStage(Get(unitId));
    }

    /// <summary>
    /// ゲームの中のすべての増え方(おねだり・交友・選択肢・レイド)は、ここを通す。
    /// 量に倍率(AffectionConfig.GainMultiplier)を掛けてから足す。
    /// 減る時・0 の時は掛けない(罰を弱めない)
    /// </summary>
    public static int AddScaled(AffectionConfig config, string unitId, int amount, bool save = true)
    {
        if (amount > 0 && config != null)
        {
            // Mathf.RoundToInt rounds halves to even: with a multiplier of 1.5, +1 becomes 2 but
            // +3 becomes 4 (4.5 rounds down). The Max keeps the result from falling below the
            // unscaled amount.
            amount = Mathf.Max(amount, Mathf.RoundToInt(amount * config.GainMultiplier));
        }
        return Add(config, unitId, amount, save);
    }

    /// <summary>
    /// 好感度を足す(範囲の中に収める)。実際に増えた量を返す(減った時はマイナス)。
    /// 変わったあとの段階を、絆に届いたかの記録にも渡す。
    /// 値が変わった時だけ、GameEvents で知らせる(AffectionChanged)
    /// </summary>
    public static int Add(AffectionConfig config, string unitId, int amount, bool save = true)
    {
        // Empty ids and zero amounts return before any write, save or event.
        if (string.IsNullOrEmpty(unitId) || amount == 0) return 0;
        int oldValue = Get(unitId);
        int newValue = oldValue + amount;
        if (config != null)
        {
            newValue = config.Clamp(newValue);
        }
        // When clamping leaves the value unchanged, for example at the maximum, nothing is saved
        // or announced. Otherwise the return is the clamped change: 98 plus 5 with a maximum of
        // 100 returns 2.
        if (newValue == oldValue) return 0;
        SaveManager.Data.SetAffection(unitId, newValue);
        if (config != null)
        {
            // Called on every change with the new stage as an int, not only when Bond is reached.
            SaveManager.Data.RaiseBondReached(unitId, (int)config.GetStage(newValue));
        }
        if (save) SaveManager.Save();
        // Raised after the value is written, and after the save when save is true.
        GameEvents.RaiseAffectionChanged(unitId, oldValue, newValue);
        return newValue - oldValue;
    }

    public static int CountDistrust(AffectionConfig config)
    {
        if (config == null) return 0;
        int count = 0;
        foreach (AffectionEntry entry in SaveManager.Data.AffectionEntries)
        {
            // Only units that have a saved entry are counted.
            if (entry != null && config.GetStage(entry.Value) == AffectionStage.Distrust) count++;
        }
        return count;
    }

    /// <summary>
    /// 離反エンドの条件(鍵のキャラが不信 か、不信が決めた人数以上)を みたしているか
    /// </summary>
    public static bool IsDefectionReady(AffectionConfig config)
    {
        if (config == null) return false;
        UnitData key = config.DefectionKeyUnit;
        // A distrusting key unit triggers defection even when the overall count is below the
        // threshold.
        if (key != null && GetStage(config, key.Id) == AffectionStage.Distrust) return true;
        return CountDistrust(config) >= config.DefectionDistrustCount;
    }

    /// <summary>
    /// 開発用:みんなの好感度を 0(普通)に戻して セーブする
    /// </summary>
    public static void ResetAllForDev()
    {
        // Ids are collected first, so SetAffection runs only after the enumeration of
        // AffectionEntries has finished.
        List<string> ids = new List<string>();
        foreach (AffectionEntry entry in SaveManager.Data.AffectionEntries)
        {
            if (entry != null) ids.Add(entry.UnitId);
        }
        foreach (string id in ids)
        {
            int oldValue = Get(id);
            SaveManager.Data.SetAffection(id, 0);
            // The event is raised for every entry, including ones already at 0.
            GameEvents.RaiseAffectionChanged(id, oldValue, 0);
        }
        // 絆に届いた印も戻す
        SaveManager.Data.ClearBondReached();
        SaveManager.Save();
        Debug.Log($"[好感度] 開発用:{ids.Count}人の好感度を 0 に戻しました。");
    }
}
