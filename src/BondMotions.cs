/*
 * Defines one row of the bond motion list and the static rules that decide whether a row can be
 * played. BondMotionEntry holds the character, the required stage and the motion asset, and checks
 * that the asset matches its character. BondMotionService compares each row's required stage with
 * the highest stage the character has reached, taking the larger of the live affection stage and
 * the saved record. A development switch can open everything. The counting and lookup methods fill
 * one shared static list from the catalog and clear it before returning.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 【好感度】絆モーションの一覧の1行(L14-M)。
/// Inspector の配列で1行ずつ足す。
/// </summary>
[System.Serializable]
public class BondMotionEntry
{
    [Tooltip("画面に出す名前(例:「お出迎え」)。空なら中身のアセットの名前を出す")]
    [SerializeField] private string title;

    [Tooltip("このモーションを見られるキャラ")]
    [SerializeField] private UnitData unit;

    [Tooltip("好感度がこの段階に一度でも届いたら見られる")]
    [SerializeField] private AffectionStage requiredStage = AffectionStage.Trust;

    [Tooltip("動きの中身。「味方」の欄=このキャラ、「敵」の欄=相手役(空なら一人で動く)")]
    [SerializeField] private FinisherDefinition motion;

    /// <summary>画面に出す名前。</summary>
    public string Title => title;

    /// <summary>このモーションを見られるキャラ。</summary>
    public UnitData Unit => unit;

    /// <summary>解放に必要な最高到達段階。</summary>
    public AffectionStage RequiredStage => requiredStage;

    /// <summary>動きの中身。</summary>
    public FinisherDefinition Motion => motion;

    /// <summary>
    /// 画面に出す名前。
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            // An empty title falls back to the motion asset's name, and with no asset either, to a
            // fixed placeholder.
            if (!string.IsNullOrEmpty(title)) return title;
            return motion != null ? motion.name : "(未設定)";
        }
    }

    /// <summary>
    /// 中身の設定に、さし支えが無いか。
    /// </summary>
    /// <param name="reason">さし支えが有る時に出す理由。</param>
    /// <returns>再生できて良いならtrue。</returns>
    public bool IsPlayable(out string reason)
    {
        if (unit == null) { reason = "キャラが未設定です。"; return false; }
        if (motion == null) { reason = "動きの中身(FinisherDefinition)が未設定です。"; return false; }

        // 味方の見た目と動きが別々のキャラになっていないか。
        if (motion.Ally != null && motion.Ally != unit)
        {
            reason = "中身の「味方」の欄が " + motion.Ally.name + " になっています(" + unit.name + " にしてください)。";
            return false;
        }
        if (motion.AllyClip == null) { reason = "中身の「味方の動き(Ally Clip)」が未設定です。"; return false; }

        // 相手役の設定の形は、撃破演出と同じ点検に任せる。
        return motion.IsPlayable(out reason);
    }
}

/// <summary>
/// 【好感度】絆モーションの解放の判定(L14-M)。
/// 到達した段階と開発用の全開放から、各項目を見られるかを決める。
/// </summary>
public static class BondMotionService
{
    /// <summary>
    /// 絆ルートの設定。物語の一覧が無ければnull。
    /// </summary>
    public static AffectionConfig Config
    {
        get
        {
            StoryCatalog catalog = StoryCatalog.Get();
            return catalog != null ? catalog.AffectionConfig : null;
        }
    }

    /// <summary>
    /// このキャラについて、到達した中で最も高い段階。
    /// 今の段階と、保存された最高到達段階の高い方を返す。
    /// </summary>
    /// <param name="unit">キャラ。</param>
    /// <returns>到達段階。</returns>
    public static AffectionStage GetReachedStage(UnitData unit)
    {
        if (unit == null) return AffectionStage.Normal;
        // Config may be null when no story catalog exists, and it is passed on as is.
        AffectionStage current = AffectionService.GetStage(Config, unit.Id);
        int reached = SaveManager.Data.GetBondReached(unit.Id);
        // Compares as ints: if the saved value is above the current stage's value, the saved one
        // wins, so a stage once reached stays unlocked even after affection drops.
        return reached > (int)current ? (AffectionStage)reached : current;
    }

    /// <summary>
    /// この項目を再生できるか(解放済みか)。
    /// </summary>
    /// <param name="entry">項目。</param>
    /// <param name="ignoreDev">開発用の全開放を無視するか。</param>
    /// <returns>解放済みならtrue。</returns>
    public static bool IsUnlocked(BondMotionEntry entry, bool ignoreDev = false)
    {
        if (entry == null || entry.Unit == null) return false;
        // The development switch opens every entry unless the caller asks to ignore it.
        if (!ignoreDev && DevUnlock.AllCharacters) return true;
        return GetReachedStage(entry.Unit) >= entry.RequiredStage;
    }

    /// <summary>
    /// このキャラについて、解放済みの動きの数と、動きの総数。
    /// </summary>
    /// <param name="unit">キャラ。</param>
    /// <param name="total">動きの総数。</param>
    /// <param name="ignoreDev">開発用の全開放を無視するか。</param>
    /// <returns>解放済みの動きの数。</returns>
    public static int CountUnlocked(UnitData unit, out int total, bool ignoreDev = false)
    {
        // total is set before any early return, so the out value is defined when the catalog or
        // unit is missing.
        total = 0;
        BondMotionCatalog catalog = BondMotionCatalog.Get();
        if (catalog == null || unit == null) return 0;
        catalog.CollectFor(unit, buffer);
        total = buffer.Count;

        int unlocked = 0;
        for (int i = 0; i < buffer.Count; i++)
        {
            if (IsUnlocked(buffer[i], ignoreDev)) unlocked++;
        }
        // Cleared so the shared static buffer holds no entry references between calls.
        buffer.Clear();
        return unlocked;
    }

    /// <summary>
    /// 一覧で最初に見つかった未解放の動きの、解放条件の段階(無ければfalse)。
    /// </summary>
    /// <param name="unit">キャラ。</param>
    /// <param name="stage">未解放の動きの解放条件の段階。</param>
    /// <returns>未解放が有ればtrue。</returns>
    public static bool TryGetNextLockedStage(UnitData unit, out AffectionStage stage)
    {
        // Bond is only the default for the not-found case, so callers should check the return
        // value.
        stage = AffectionStage.Bond;
        BondMotionCatalog catalog = BondMotionCatalog.Get();
        if (catalog == null || unit == null) return false;

        catalog.CollectFor(unit, buffer);
        bool found = false;
        for (int i = 0; i < buffer.Count; i++)
        {
            // Uses the default for ignoreDev, so with the development switch on every entry counts
            // as unlocked and this returns false. The first locked row in catalog order wins,
            // which is not necessarily the lowest required stage.
            if (IsUnlocked(buffer[i])) continue;
            stage = buffer[i].RequiredStage;
            found = true;
            break;
        }
        buffer.Clear();
        return found;
    }

    private static readonly List<BondMotionEntry> buffer = new List<BondMotionEntry>();
}
