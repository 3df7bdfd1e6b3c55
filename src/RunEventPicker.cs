using System.Collections.Generic;

/// <summary>
/// レイドのイベントを、いつ・どれを出すか決める。
/// WaveGenerator と同じく、結果は seed とウェーブ番号(と用途の種)だけから決まる。
/// ・PickBetweenWaves:ウェーブのあいだ(大群接近)
/// ・PickAtRetreatPoint:撤退ポイント(闇市)
/// ・PickAfterAdvance:撤退ポイントで「進む」を選んだ後(賞金首の依頼)
/// ・PickBountyEnemy:賞金首にする敵を、そのウェーブの顔ぶれから選ぶ
/// </summary>
public static class RunEventPicker
{
    // 乱数の性格が違う箇所を別々の種で切る定数(WaveGenerator の種と重ならない値)。値そのものに意味はない
    private const int SaltBetweenWaves = 11;
    private const int SaltRetreatPoint = 12;
    private const int SaltAfterAdvance = 13;
    private const int SaltBountyEnemy  = 14;

    /// <summary>ウェーブのあいだのイベント(大群接近)。出なければ null。最後のウェーブの後は出さない。</summary>
    public static RunEventData PickBetweenWaves(RunConfig config, int seed, int waveNumber)
    {
        // The event changes the next wave, so none comes after the last one.
        if (config == null || waveNumber >= config.MaxWaves) return null;
        return Pick(config, RunEventType.Horde, waveNumber, waveNumber, CreateRandom(seed, waveNumber, SaltBetweenWaves));
    }

    /// <summary>
    /// 撤退ポイントのイベント(闇市)。passedRetreatPoints は、この撤退ポイントより前に通った数。出なければ null。
    /// </summary>
    public static RunEventData PickAtRetreatPoint(RunConfig config, int seed, int waveNumber, int passedRetreatPoints)
    {
        if (config == null) return null;
        // Retreat points are counted from 1, so this point's number is the count passed plus one.
        return Pick(config, RunEventType.BlackMarket, waveNumber, passedRetreatPoints + 1, CreateRandom(seed, waveNumber, SaltRetreatPoint));
    }

    /// <summary>撤退ポイントで「進む」を選んだ後のイベント(賞金首の依頼)。出なければ null。</summary>
    public static RunEventData PickAfterAdvance(RunConfig config, int seed, int waveNumber)
    {
        // The bounty appears in the next wave, so none is offered after the last one.
        if (config == null || waveNumber >= config.MaxWaves) return null;
        return Pick(config, RunEventType.Bounty, waveNumber, waveNumber, CreateRandom(seed, waveNumber, SaltAfterAdvance));
    }

    /// <summary>
    /// 賞金首にする敵を、ウェーブの顔ぶれから選ぶ(数の多い敵ほど選ばれやすい)。敵がいなければ null。
    /// </summary>
    public static UnitData PickBountyEnemy(WaveData wave, int seed, int waveNumber)
    {
        if (wave == null || wave.EnemyGroups == null) return null;

        int total = 0;
        foreach (EnemyGroup group in wave.EnemyGroups)
        {
            if (group != null && group.Enemy != null && group.Count > 0) total += group.Count;
        }
        if (total <= 0) return null;

        // Each enemy of the wave is one ticket, so a group of 6 is three times as likely as a
        // group of 2.
        int roll = CreateRandom(seed, waveNumber, SaltBountyEnemy).Next(total);
        foreach (EnemyGroup group in wave.EnemyGroups)
        {
            if (group == null || group.Enemy == null || group.Count <= 0) continue;
            if (roll < group.Count) return group.Enemy;
            roll -= group.Count;
        }
        return null;
    }

    /// <summary>
    /// その種類のイベントのうち、いま出るものを1つ選ぶ。
    /// 断れないイベントで機会が来たものが先(並びの順)。無ければ、断れるイベントを並びの順に確率で引き、最初に当たったもの。
    /// </summary>
    private static RunEventData Pick(RunConfig config, RunEventType type, int waveNumber, int occasion, System.Random random)
    {
        RunEventData[] events = config.Events;
        if (events == null || events.Length == 0) return null;

        List<RunEventData> candidates = new List<RunEventData>();
        foreach (RunEventData data in events)
        {
            if (data == null || data.Type != type || waveNumber < data.FirstWave) continue;
            // Interval 1 gives every occasion; 3 gives the 3rd, 6th, 9th and so on. Values below 1
            // count as 1.
            if (occasion % System.Math.Max(1, data.Interval) != 0) continue;
            if (data.Forced) return data;
            candidates.Add(data);
        }

        // One roll per candidate in list order, so the same seed and wave always give the same
        // result.
        foreach (RunEventData data in candidates)
        {
            if (random.NextDouble() < data.Chance) return data;
        }
        return null;
    }

    private static System.Random CreateRandom(int seed, int number, int salt)
    {
        // Same mix as WaveGenerator. Overflow wraps silently in unchecked C#, so any seed gives a
        // valid stream.
        return new System.Random(seed * 73856093 ^ number * 19349663 ^ salt * 83492791);
    }
}
