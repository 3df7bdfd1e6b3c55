/*
 * Holds a four-slot lineup and a one-time return record in static fields, so they outlive scene
 * loads. Begin puts one unit in slot 0 and marks entry from the upgrade screen, while BeginFromHub
 * keeps the lineup as it is. MarkReturn stores a unit and a realtime stamp. TakeReturnUnit hands
 * that unit out only once, and ClearReturnTiming resets the stamp on its own.
 */
using UnityEngine;

/// <summary>
/// 鍛錬場の画面で子の列を持ち、画面どうしで共有する静的な入れ物
/// (シーンが違っても分かるようもっている場所)。
/// 枠は出撃部隊と同じ 4 枠。
/// </summary>
public static class TrainingRangeSelection
{
    /// <summary>出撃部隊の枠の数(MissionManagementScreen.SquadSlots の数と同じ)。</summary>
    public const int MaxSlots = 4;

    /// <summary>
    /// Fixed at MaxSlots cells, where null means an empty slot; GetSlot and SetSlot ignore indices
    /// outside 0 to 3.
    /// </summary>
    private static readonly UnitData[] lineup = new UnitData[MaxSlots];

    /// <summary>1枠目に入っている子。</summary>
    public static UnitData Unit => lineup[0];

    /// <summary>今の画面を開いた理由が、お城のどこかの部屋から「わかれる」を押した時かどうか。</summary>
    public static bool FromUpgradeScreen { get; private set; }

    /// <summary>子が戻ってきた時刻(Time.realtimeSinceStartup。-1=記録なし)。</summary>
    private static float returnStartedAt = -1f;
    /// <summary>戻ってきた子(TakeReturnUnit で受け取ると null に戻す)。</summary>
    private static UnitData returnUnit;

    /// <summary>
    /// Enter が、入る前の値のまま処理に残らないようにする。
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        // SubsystemRegistration runs before the first scene loads, so statics left over from an
        // earlier play session in the editor (with domain reload off) are cleared here.
        System.Array.Clear(lineup, 0, lineup.Length);
        FromUpgradeScreen = false;
        returnUnit = null;
        returnStartedAt = -1f;
    }

    /// <summary>
    /// その子だけを持って配置の場に出る(お城のどこかの部屋から「わかれる」で入る時。
    /// 1枠目にその子を入れる)。
    /// </summary>
    public static void Begin(UnitData unit)
    {
        // Only slot 0 is overwritten: slots 1 to 3 keep what they held, and the return timestamp
        // is left untouched.
        lineup[0] = unit;
        FromUpgradeScreen = true;
        returnUnit = null;
    }

    /// <summary>
    /// 街の入口から入る時。枠の中身はそのままにして、配置の場へ移るだけ。
    /// </summary>
    public static void BeginFromHub()
    {
        FromUpgradeScreen = false;
        returnUnit = null;
    }

    /// <summary>
    /// 枠の番号 index に入っている子(無ければ null)。
    /// 範囲の外の番号のときも null にしておく。
    /// </summary>
    public static UnitData GetSlot(int index)
    {
        if (index < 0 || index >= MaxSlots)
        {
            return null;
        }
        return lineup[index];
    }

    /// <summary>
    /// 枠の番号 index に子を入れる(null を入れると空にする。範囲の外の番号のときは中身を動かさない)。
    /// </summary>
    public static void SetSlot(int index, UnitData unit)
    {
        if (index < 0 || index >= MaxSlots)
        {
            return;
        }
        lineup[index] = unit;
    }

    /// <summary>
    /// 子が戻ってきたことを、その子と時刻とともに記録する。
    /// </summary>
    public static void MarkReturn(UnitData unit)
    {
        returnUnit = unit;
        // realtimeSinceStartup ignores Time.timeScale, so a paused game still counts. For example,
        // marked at 10.0 and read at 12.5, SecondsSinceReturn gives 2.5.
        returnStartedAt = Time.realtimeSinceStartup;
    }

    /// <summary>帰ってきてから、何秒経ったか(MarkReturn を呼んでいない時は-1)。</summary>
    public static float SecondsSinceReturn => returnStartedAt < 0f ? -1f : Time.realtimeSinceStartup - returnStartedAt;

    /// <summary>時間を見終わった時に呼んで、-1へ戻す。</summary>
    public static void ClearReturnTiming()
    {
        returnStartedAt = -1f;
    }

    /// <summary>戻ってきた子を受け取る(受け取ると残らないよう渡すたび消す)。無い時は null で返る。</summary>
    public static UnitData TakeReturnUnit()
    {
        UnitData value = returnUnit;
        returnUnit = null;
        return value;
    }
}
