/*
 * Counts, during one raid, each ally's deaths, kills of that ally in its defected form, and boss
 * finishing blows. On the first game end that qualifies, it turns those counts into one affection
 * change per participant. Spawn and death events feed Remember and the three count dictionaries,
 * all keyed by the UnitData Id. HandleGameEnded then records the last raid, notifies the home
 * directors, runs Apply for each id in participantOrder, saves, and only then raises the ready
 * event with the changes. The isFinalized flag closes the tracker after that one pass, so later
 * events change nothing.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// レイドの好感度を、レイドが終わったこの1回だけ動かす(DESIGN_SPEC §22.10)。
/// 遊んだ画面が終わっても、ここは残って今の試合を見守る。
/// セーブしてから、最後に GameEvents で知らせる。
/// 購読する側は OnEnable で足し OnDisable で外す。
/// 数えた数を保存しない。動かしたあとの結果だけを保存する。
/// </summary>
public class RaidAffectionTracker : MonoBehaviour
{
    const string LogPrefix = "[好感度]";

    /// <summary>
    /// Holds ids in the order they were first seen, whether from a spawn, a death or a boss kill.
    /// This order sets the order of the applied changes and breaks ties in FindTopBossKiller.
    /// Counts stored under an id that never reaches this list are never applied.
    /// </summary>
    readonly List<string> participantOrder = new List<string>();
    readonly Dictionary<string, UnitData> units = new Dictionary<string, UnitData>();
    readonly Dictionary<string, int> deaths = new Dictionary<string, int>();
    readonly Dictionary<string, int> defectedKills = new Dictionary<string, int>();
    readonly Dictionary<string, int> bossKills = new Dictionary<string, int>();

    /// <summary>
    /// Set once in HandleGameEnded before the test-stage check, so even a skipped test raid closes
    /// the tracker for good.
    /// </summary>
    bool isFinalized;

    public static RaidAffectionTracker Create()
    {
        return new GameObject("RaidAffectionTracker").AddComponent<RaidAffectionTracker>();
    }

    void OnEnable()
    {
        GameEvents.OnUnitSpawned += HandleUnitSpawned;
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    void OnDisable()
    {
        GameEvents.OnUnitSpawned -= HandleUnitSpawned;
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    void HandleUnitSpawned(Unit unit)
    {
        // Only allies with data are remembered on spawn, so an ally that lives through the raid
        // still gets the extraction or wipe change.
        if (isFinalized || unit == null || unit.Form != UnitForm.Ally || unit.Data == null)
            return;

        Remember(unit.Data);
    }

    void HandleUnitDied(Unit unit)
    {
        if (isFinalized || unit == null)
            return;

        // A DefectedAlly death counts against that unit's own id, and a boss death credits only an
        // ally LastAttacker; units of any other form are ignored.
        switch (unit.Form)
        {
            case UnitForm.Ally:
                if (unit.Data == null)
                    break;

                Remember(unit.Data);
                Increment(deaths, unit.Data.Id);
                break;
            case UnitForm.DefectedAlly:
                if (unit.Data == null)
                    break;

                Remember(unit.Data);
                Increment(defectedKills, unit.Data.Id);
                break;
            case UnitForm.Boss:
                Unit killer = unit.LastAttacker;

                if (killer != null && killer.Form == UnitForm.Ally && killer.Data != null)
                {
                    Remember(killer.Data);
                    Increment(bossKills, killer.Data.Id);
                }

                break;
        }
    }

    void HandleGameEnded(bool isVictory)
    {
        // Without an active run and its config, nothing is recorded, the event is not raised and
        // isFinalized stays false, so a later game end can still finalize.
        if (isFinalized || !RunState.IsActive || RunState.Config == null)
            return;

        isFinalized = true;

        // A test stage without the developer switch returns before saving and before raising the
        // ready event.
        if (StageSelection.IsTestStage && !DevAffection.CountTestRaids)
        {
            Debug.Log(LogPrefix + " テストの出撃なので、好感度と直前のレイドは記録しません" +
                "(開発用:好感度 → テストの出撃でも数える でオンにできます)。", this);
            return;
        }

        RunConfig config = RunState.Config;

        StoryProgress.RecordLastRaid(config.Id, RunState.Outcome);
        StoryProgress.MarkReturnPending();

        List<AffectionChange> changes = new List<AffectionChange>();

        // The tutorial still records the last raid, saves and raises the event, but with an empty
        // change list.
        if (config.IsTutorial)
        {
            // 使い方の練習は、ここにいる子たちが出ているレイドではない(STORY-2 §11.2)。
            Debug.Log(string.Format("{0} チュートリアルなので、好感度は変えません" +
                "(直前のレイド {1}・{2} だけ記録)。", LogPrefix, config.Id, RunState.Outcome), this);
        }
        else
        {
            HomeRequestDirector.MarkRaidReturn();
            HomeGreetingDirector.MarkRaidReturn(isVictory, participantOrder, FindTopBossKiller());
            HomeMessageDirector.MarkRaidReturn();
            HomeFriendshipDirector.MarkRaidReturn(participantOrder);

            AffectionConfig affection = GetConfig();

            if (affection != null)
            {
                for (int i = 0; i < participantOrder.Count; i++)
                {
                    AffectionChange change = Apply(affection, participantOrder[i], isVictory);

                    if (change != null)
                        changes.Add(change);
                }
            }
        }

        // Saving comes before the event so that listeners see results that are already stored.
        SaveManager.Save();

        // 行の中身は書かない。数の結果報告だけ。
        Debug.Log(string.Format("{0} レイドの精算:{1}・{2}({3})・出た子 {4}人・変わった子 {5}人",
            LogPrefix, config.Id, RunState.Outcome, isVictory ? "脱出" : "全滅",
            participantOrder.Count, CountChanged(changes)), this);

        GameEvents.RaiseRaidAffectionReady(changes);
    }

    /// <summary>
    /// Strict greater-than keeps the earliest participant on ties, so kills of A=2 and B=2 return
    /// A. Returns null when no participant has a boss kill.
    /// </summary>
    string FindTopBossKiller()
    {
        string topId = null;
        int topCount = 0;

        for (int i = 0; i < participantOrder.Count; i++)
        {
            if (!bossKills.TryGetValue(participantOrder[i], out int count))
                continue;

            if (count <= topCount)
                continue;

            topId = participantOrder[i];
            topCount = count;
        }

        return topId;
    }

    /// <summary>
    /// 出た子1人分の好感度を動かす。
    /// </summary>
    AffectionChange Apply(AffectionConfig config, string unitId, bool isVictory)
    {
        // unitData stays null if the id was never remembered, and it is passed on as it is.
        units.TryGetValue(unitId, out UnitData unitData);

        int died = Get(deaths, unitId);
        int defected = Get(defectedKills, unitId);
        int bossKilled = Get(bossKills, unitId);

        StringBuilder why = new StringBuilder();
        int net = 0;
        int floorLoss = 0;

        // Gains go into net and losses into floorLoss, so only losses are held against
        // RaidLossCap.
        if (isVictory)
        {
            net += config.ExtractionGain;
            AppendPart(why, "脱出", config.ExtractionGain);
        }
        else
        {
            floorLoss += config.WipeLoss;
            AppendPart(why, "全滅", config.WipeLoss);
        }

        if (bossKilled > 0)
        {
            int gain = bossKilled * config.BossKillGain;
            net += gain;
            AppendPart(why, $"ボスのとどめ×{bossKilled}", gain);
        }

        // A MassDeathCount of zero or less turns this rule off. Otherwise, for example, a count of
        // 3 with 3 or more deaths adds MassDeathLoss once, not once per death.
        if (config.MassDeathCount > 0 && died >= config.MassDeathCount)
        {
            floorLoss += config.MassDeathLoss;
            AppendPart(why, $"戦死×{died}", config.MassDeathLoss);
        }

        if (defected > 0)
        {
            // Mathf.Max keeps the larger value, so with negative losses the cap works as a floor:
            // 3 kills at -2 give -6, and a cap of -4 makes it -4.
            int loss = Mathf.Max(defected * config.DefectedKillLoss, config.DefectedKillLossCap);
            floorLoss += loss;
            AppendPart(why, $"敵になった本人を倒した×{defected}", loss);
        }

        // 減る分の上限は、全滅や戦死者が重なって変な減り方にならないための、最後のふた(§22.10)。
        if (floorLoss < config.RaidLossCap)
        {
            // Example: a wipe of -3 plus mass deaths of -2 gives -5; with a cap of -4 the reason
            // text notes the real -5, and floorLoss becomes -4.
            why.Append($" / 減る分は {config.RaidLossCap} まで(本当は {floorLoss})");
            floorLoss = config.RaidLossCap;
        }

        int beforeNow = AffectionService.Get(unitId);
        AffectionStage before = config.GetStage(beforeNow);
        // Unlocked bond motions are counted before and after the change, and the difference is how
        // many this raid opened.
        int known = BondMotionService.CountUnlocked(unitData, out _, true);

        // net and floorLoss are passed as one sum, so a gain can offset a loss before AddScaled
        // sees it.
        AffectionService.AddScaled(config, unitId, net + floorLoss, false);
        int newMotions = BondMotionService.CountUnlocked(unitData, out _, true) - known;

        // The new value and stage are read back from AffectionService after the change, not
        // computed here.
        int now = AffectionService.Get(unitId);
        AffectionStage after = config.GetStage(now);

        // 動いた差と、その中身だけ書く。
        Debug.Log(string.Format("{0} {1} {2:+0;-0;±0}({3})→ {4}({5}{6})",
            LogPrefix, unitId, now - beforeNow, why, now, after,
            before != after ? $"、前は {before}" : ""), this);

        return new AffectionChange(unitData, beforeNow, now, before, after, why.ToString(), newMotions);
    }

    /// <summary>動かす値の設定を StoryCatalog から取る。</summary>
    static AffectionConfig GetConfig()
    {
        StoryCatalog catalog = StoryCatalog.Get();

        if (catalog == null || catalog.AffectionConfig == null)
        {
            Debug.LogWarning(LogPrefix + " StoryCatalog か AffectionConfig が無いので、好感度を変えません。" +
                "Tools → Defense → ストーリー → 土台を用意する で作れます。");
            return null;
        }

        return catalog.AffectionConfig;
    }

    void Remember(UnitData data)
    {
        // Empty ids and repeats are skipped, so each participant appears once.
        if (string.IsNullOrEmpty(data.Id) || units.ContainsKey(data.Id))
            return;

        units.Add(data.Id, data);
        participantOrder.Add(data.Id);
    }

    static void Increment(Dictionary<string, int> counts, string unitId)
    {
        // A missing key reads as 0, so the first increment stores 1.
        counts[unitId] = Get(counts, unitId) + 1;
    }

    static int Get(Dictionary<string, int> counts, string unitId)
    {
        return counts.TryGetValue(unitId, out int value) ? value : 0;
    }

    static void AppendPart(StringBuilder text, string label, int amount)
    {
        // Parts are joined with " / ", and each shows its label with a signed amount, such as +2
        // or -3.
        if (text.Length > 0)
            text.Append(" / ");

        text.Append($"{label} {amount:+0;-0;0}");
    }

    /// <summary>動いた人の数。ぜんぶ0なら「誰も動かなかった」。</summary>
    static int CountChanged(List<AffectionChange> changes)
    {
        int count = 0;

        foreach (AffectionChange change in changes)
        {
            // Only nonzero deltas count, so a participant whose net came to zero stays in the list
            // but not in this number.
            if (change.Delta != 0)
                count++;
        }

        return count;
    }
}
