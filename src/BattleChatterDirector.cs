/*
 * Turns game events into battle chatter. While enabled it listens to GameEvents, filters each
 * event (game over, null input, once-per-wave or once-per-boss flags) and picks a speaker from the
 * living allies in base slots, with the fallback speaker as a last resort. TrySay then gates by
 * cooldown and chance, ChooseLine picks a line, and the line goes to BattleHintDirector. Boss
 * events chain an ally's reply after the boss line. Base occupation, defection and line breach may
 * first let an EVE line cut in, limited by a counter kept for the life of the component. A line
 * breach is shown as a large cut-in instead of a bubble. Create attaches the component and sets
 * the hints, data and cut-in fields that the handlers read.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 戦場のセリフの裏方。<see cref="BattleHintDirector"/> の上に載る。
///
/// 起動条件は GameEvents の実イベントだけ。表示は
/// <see cref="BattleHintDirector.RequestChatter"/>。場が忙しい時に鳴らさず捨てた分は、
/// 出来事が再び起きるまで戻ってこない(遅れて「やられた!」と出る事故を防ぐ)。
/// </summary>
public class BattleChatterDirector : MonoBehaviour
{
    /// <summary>
    /// Every log message from this class starts with this prefix.
    /// </summary>
    private const string LogPrefix = "[戦場のセリフ]";

    /// <summary>判定条件が付いたセリフを優先する確率(仮置き)。残りは汎用へ回す。</summary>
    private const float TopTierChance = 0.7f;
    private BattleHintDirector hints;
    private BattleChatterData data;
    private AffectionConfig affectionConfig;
    /// <summary>ラインを突破された時の大きなカットイン。</summary>
    private BreachCutIn cutIn;

    /// <summary>
    /// Earliest Time.unscaledTime for each event's next line. It is written only after a line
    /// actually goes out and the event's cooldown is above zero, so events with no settings never
    /// cool down.
    /// </summary>
    private readonly Dictionary<BattleChatterEvent, float> nextAllowedAt = new Dictionary<BattleChatterEvent, float>();
    /// <summary>
    /// Bases already warned about core danger. It is cleared when a wave enters Prepare, so each
    /// base warns at most once per wave.
    /// </summary>
    private readonly HashSet<DefenseBase> coreWarnedBases = new HashSet<DefenseBase>();
    /// <summary>
    /// Boss units that have already reached the half-health threshold. Nothing here clears it, so a
    /// given Unit instance says that line at most once.
    /// </summary>
    private readonly HashSet<Unit> halfHealthBosses = new HashSet<Unit>();
    /// <summary>
    /// Data of the units that turned into DefectedAlly during defectedFrame. HandleAlliesDefected
    /// gets only a count, so it reads the first entry from here; this works only when the spawn
    /// events arrive earlier in the same frame.
    /// </summary>
    private readonly List<UnitData> defectedThisFrame = new List<UnitData>();
    /// <summary>
    /// Starts at -1 so that it never equals Time.frameCount at the start, and the list counts as
    /// stale until the first defected spawn.
    /// </summary>
    private int defectedFrame = -1;
    private int eveCount;
    /// <summary>
    /// Text key of the last line sent by any path (bubble, EVE or cut-in). ChooseLine drops it from
    /// the candidates when other lines are left, so the same line is not repeated right away.
    /// </summary>
    private string lastKey;
    /// <summary>
    /// Set when the game ends, and nothing here clears it. Each handler that can speak checks it
    /// first.
    /// </summary>
    private bool isEnded;

    /// <summary>
    /// 作る。戦場の HUD が出来たあとに呼ぶ(<see cref="BattleHintDirector"/> に載る)。
    /// hints かデータが無い場合は null を返し、戦場のセリフはまるごと出さない。
    /// </summary>
    public static BattleChatterDirector Create(BattleHintDirector hints, UiTheme theme = null)
    {
        // The data is loaded before the null checks, so the missing-asset warning is logged even
        // when hints is also null.
        BattleChatterData data = BattleChatterData.Get();
        if (hints == null || data == null)
        {
            if (data == null)
            {
                Debug.LogWarning($"{LogPrefix} Resources に BattleChatterData が無いので、戦場のセリフを出しません。Tools → Defense → ストーリー → 戦場のセリフを取り込む で作れます。");
            }

            return null;
        }

        // The component lives on the hints' GameObject and is destroyed with it. AddComponent runs
        // OnEnable at once on an active object, before the fields below are assigned.
        BattleChatterDirector director = hints.gameObject.AddComponent<BattleChatterDirector>();
        director.hints = hints;
        director.data = data;

        StoryCatalog catalog = StoryCatalog.Get();
        director.affectionConfig = catalog != null ? catalog.AffectionConfig : null;
        // 大きなカットインは hints の下に置く。
        director.cutIn = BreachCutIn.Create(theme);
        // Passing false keeps the cut-in's local layout as built instead of converting it from
        // world space.
        director.cutIn.transform.SetParent(hints.transform, false);
        return director;
    }

    /// <summary>
    /// The subscriptions pair one-for-one with OnDisable; a handler that is added here and not
    /// removed there would keep this component referenced by GameEvents after it is destroyed.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnUnitSpawned += HandleUnitSpawned;
        GameEvents.OnBaseOccupied += HandleBaseOccupied;
        GameEvents.OnAlliesDefected += HandleAlliesDefected;
        GameEvents.OnBaseDamaged += HandleBaseDamaged;
        GameEvents.OnWaveCleared += HandleWaveCleared;
        GameEvents.OnRunEventResolved += HandleRunEventResolved;
        GameEvents.OnBossSpawned += HandleBossSpawned;
        GameEvents.OnUnitDamaged += HandleUnitDamaged;
        GameEvents.OnBossDefeated += HandleBossDefeated;
        GameEvents.OnLineBreached += HandleLineBreached;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnUnitSpawned -= HandleUnitSpawned;
        GameEvents.OnBaseOccupied -= HandleBaseOccupied;
        GameEvents.OnAlliesDefected -= HandleAlliesDefected;
        GameEvents.OnBaseDamaged -= HandleBaseDamaged;
        GameEvents.OnWaveCleared -= HandleWaveCleared;
        GameEvents.OnRunEventResolved -= HandleRunEventResolved;
        GameEvents.OnBossSpawned -= HandleBossSpawned;
        GameEvents.OnUnitDamaged -= HandleUnitDamaged;
        GameEvents.OnBossDefeated -= HandleBossDefeated;
        GameEvents.OnLineBreached -= HandleLineBreached;
    }

    // ---------------------------------------------------------------- 起動条件

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // Entering Prepare starts a new wave, so each base may warn about core danger again.
        if (phase == WavePhase.Prepare)
        {
            coreWarnedBases.Clear();
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        isEnded = true;
    }

    /// <summary>敵を倒した・味方がやられた。</summary>
    private void HandleUnitDied(Unit unit)
    {
        if (unit == null || isEnded)
        {
            return;
        }

        if (unit.Form == UnitForm.Ally)
        {
            // やられた子がいたベースで、一番近くの生きている子に言わせる。
            DefenseBase onBase = FindBaseOf(unit);
            // SpeakerData checks again that this unit is alive. If it is not, it takes the living
            // ally nearest the death position, and then the fallback speaker.
            Unit respondent = onBase != null ? onBase.FindNearestLivingUnit(unit.transform.position) : null;
            // The fallen unit's data is the target, so the SameCharacter and OtherCharacter
            // conditions can compare the speaker with it.
            TrySay(BattleChatterEvent.AllyFallen, SpeakerData(respondent, unit.transform.position), unit.Data);
        }
        else if (unit.Form == UnitForm.DefectedAlly)
        {
            // When a defected ally dies, the killer speaks, but only if it is a living ally with
            // data.
            Unit attacker = unit.LastAttacker;
            if (attacker != null && attacker.Form == UnitForm.Ally && !attacker.IsDead && attacker.Data != null)
            {
                TrySay(BattleChatterEvent.DefectedSelfKilled, attacker.Data, unit.Data);
            }
        }
    }

    /// <summary>味方が敵化した(1体でも)。</summary>
    private void HandleUnitSpawned(Unit unit)
    {
        if (unit == null || unit.Form != UnitForm.DefectedAlly || unit.Data == null)
        {
            return;
        }

        // The first defected spawn in a new frame drops the previous frame's entries.
        if (defectedFrame != Time.frameCount)
        {
            defectedFrame = Time.frameCount;
            defectedThisFrame.Clear();
        }

        defectedThisFrame.Add(unit.Data);
    }

    /// <summary>ベースを占領された。近くの生きている子に言わせる。ラインを突破した時は
    ///  突破の大きなカットインが出るため、ここでは出さない。</summary>
    private void HandleBaseOccupied(DefenseBase occupiedBase)
    {
        if (occupiedBase == null || isEnded)
        {
            return;
        }

        // The breach handler shows its own cut-in for this case, so the plain occupation line
        // would duplicate it.
        if (BreachesLine(occupiedBase))
        {
            return;
        }

        UnitData speaker = SpeakerData(null, occupiedBase.transform.position);
        bool intruded = TryEveIntrusion(BattleChatterEvent.BaseOccupied, null);
        // The intrusion result goes into TrySay's followUp flag, so the event's own line is marked
        // as a follow-up only when an EVE line went out first.
        TrySay(BattleChatterEvent.BaseOccupied, speaker, null, null, intruded);
    }

    private void HandleAlliesDefected(DefenseBase defenseBase, int count)
    {
        if (defenseBase == null || isEnded)
        {
            return;
        }

        // Example: if three allies defect in one frame, the list holds three entries and the first
        // one is named. With no defected spawn in this frame, changed is null and any living ally
        // may speak.
        UnitData changed = defectedFrame == Time.frameCount && defectedThisFrame.Count > 0 ? defectedThisFrame[0] : null;
        // The nearest living ally to the base whose Id differs from the changed unit's Id, so the
        // unit that turned does not comment on itself.
        Unit respondent = changed != null ? FindLivingAlly(changed, defenseBase.transform.position) : null;
        UnitData speaker = respondent != null ? respondent.Data : SpeakerData(null, defenseBase.transform.position);
        bool intruded = TryEveIntrusion(BattleChatterEvent.AllyDefected, changed);
        TrySay(BattleChatterEvent.AllyDefected, speaker, changed, null, intruded);
    }

    /// <summary>コアの危機。ウェーブの準備に入ると、また鳴る。</summary>
    private void HandleBaseDamaged(DefenseBase damagedBase)
    {
        // Occupied bases, bases with no durability scale and bases already warned this wave are
        // skipped.
        if (damagedBase == null || isEnded || damagedBase.IsOccupied || damagedBase.MaxDurability <= 0 || coreWarnedBases.Contains(damagedBase))
        {
            return;
        }

        if (damagedBase.CurrentDurability > damagedBase.MaxDurability * data.CoreDangerRatio)
        {
            return;
        }

        // The base is marked before the chance and cooldown checks, so a roll that drops the line
        // still uses up this wave's warning.
        coreWarnedBases.Add(damagedBase);
        Unit respondent = damagedBase.FindNearestLivingUnit(damagedBase.transform.position);
        TrySay(BattleChatterEvent.CoreDanger, SpeakerData(respondent, damagedBase.transform.position));
    }

    /// <summary>ウェーブをしのいだ。</summary>
    private void HandleWaveCleared(int waveNumber, int reward)
    {
        if (isEnded)
        {
            return;
        }

        // A uniformly random living ally speaks, or the fallback speaker if none is left.
        TrySay(BattleChatterEvent.WaveCleared, RandomLivingAllyData());
    }

    /// <summary>大群の出来事を受けた。</summary>
    private void HandleRunEventResolved(RunEventData runEvent, bool accepted)
    {
        // Only an accepted Horde event triggers the line; declined or other event types stay
        // silent.
        if (isEnded || runEvent == null || runEvent.Type != RunEventType.Horde || !accepted)
        {
            return;
        }

        TrySay(BattleChatterEvent.HordeAccepted, RandomLivingAllyData());
    }

    /// <summary>ボス登場。</summary>
    private void HandleBossSpawned(Unit boss)
    {
        if (boss != null && !isEnded)
        {
            SayBossLine(BattleChatterEvent.BossAppeared, boss.Data);
        }
    }

    /// <summary>ボスの体力が割合を割った(1体に1回)。</summary>
    private void HandleUnitDamaged(Unit unit)
    {
        if (unit == null || isEnded || unit.Form != UnitForm.Boss || unit.IsDead || unit.MaxHp <= 0f || halfHealthBosses.Contains(unit))
        {
            return;
        }

        if (unit.CurrentHp <= unit.MaxHp * data.BossHalfHealthRatio)
        {
            // The boss is recorded before speaking, so a failed roll still uses up its single
            // chance.
            halfHealthBosses.Add(unit);
            SayBossLine(BattleChatterEvent.BossHalfHealth, unit.Data);
        }
    }

    /// <summary>ボスを倒した。</summary>
    private void HandleBossDefeated(BossData boss)
    {
        if (boss != null && !isEnded)
        {
            SayBossLine(BattleChatterEvent.BossDefeated, boss);
        }
    }

    /// <summary>ボスが言ったあと、ボスとは別の味方の子がすぐ言い返す。</summary>
    private void SayBossLine(BattleChatterEvent chatterEvent, UnitData boss)
    {
        if (boss == null)
        {
            return;
        }

        // The boss is both speaker and boss argument, so the BeforeRecruit and AfterRecruit
        // conditions can check its unlock state. The reply happens only if the boss line was
        // accepted.
        if (!TrySay(chatterEvent, boss, null, boss))
        {
            return;
        }

        // The nearest living ally to the world origin, not to the boss, skipping units that share
        // the boss's Id. When there is none, a random living ally or the fallback speaker replies.
        Unit reply = FindLivingAlly(boss, Vector3.zero);
        TrySay(BattleChatterEvent.BossAllyReply, reply != null ? reply.Data : RandomLivingAllyData(),
            boss, boss, followUp: true);
    }

    /// <summary>占領・敵化・突破の時の EVE の割り込み。その出来事の EVE のセリフがある
    ///  時だけ鳴る。</summary>
    private bool TryEveIntrusion(BattleChatterEvent chatterEvent, UnitData target)
    {
        // The cap is checked first. With MaxEvePerRaid at 0 no interruption ever happens, and a
        // roll at or above EveChance skips this one.
        if (eveCount >= data.MaxEvePerRaid || Random.value >= data.EveChance)
        {
            return false;
        }

        // The speaker is null and staging is off, so only EVE lines with no fixed speaker and no
        // stage range can be picked.
        BattleChatterLine line = ChooseLine(chatterEvent, null, target, null, isEve: true);
        if (line == null)
        {
            return false;
        }

        BattleChatterEventSettings settings = data.GetSettings(chatterEvent);
        // One above the event's own priority (1 against the default 0), so the interruption is
        // preferred over the event's line when both are waiting.
        int priority = settings != null ? settings.Priority + 1 : 1;
        // The EVE path sets no event cooldown; only the counter and lastKey change.
        if (!hints.RequestChatter(null, line.TextKey, BattleBubbleStyle.Eve, priority))
        {
            return false;
        }

        eveCount++;
        lastKey = line.TextKey;
        Debug.Log($"{LogPrefix} EVE が割り込みました({eveCount}/{data.MaxEvePerRaid}回目・{chatterEvent})。");
        return true;
    }

    // ---------------------------------------------------------------- 突破のカットイン

    /// <summary>ラインを突破された(<see cref="GameEvents.OnLineBreached"/>)。
    ///  吹き出しではなく、大きなカットインで出す。</summary>
    private void HandleLineBreached(DefenseLine line)
    {
        if (line == null || isEnded)
        {
            return;
        }

        // Any living ally nearest to the front line that is still holding speaks; when none
        // exists, the fallback speaker is used and the cut-in is marked as comms.
        Unit respondent = FindLivingAlly(null, NextDefensePoint());
        UnitData speaker = respondent != null ? respondent.Data : data.FallbackSpeaker;

        // EVE の割り込みを試してから、突破のセリフを出す(話す子がいなければ通信扱い)。
        TryEveIntrusion(BattleChatterEvent.LineBreached, null);
        SayBreach(speaker, isComms: respondent == null);
    }

    /// <summary>まだ突破されていない一番前のラインの中心(無ければ本部)。</summary>
    private static Vector3 NextDefensePoint()
    {
        MapContext context = MapContext.Current;
        // Returns null when the map context or grid is missing, and the code then goes straight to
        // headquarters.
        DefenseLine line = context != null && context.Grid != null ? context.Grid.GetFrontUnbreachedLine() : null;
        if (line != null)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (DefenseBase baseAt in line.Bases)
            {
                if (baseAt != null)
                {
                    sum += baseAt.AttackPoint;
                    count++;
                }
            }

            if (count > 0)
            {
                // Average of the non-null bases' attack points; bases at (0,0,10) and (4,0,10)
                // give (2,0,10).
                return sum / count;
            }
        }

        // The world origin is the last resort when there is neither a line nor headquarters.
        return context != null && context.Headquarters != null ? context.Headquarters.transform.position : Vector3.zero;
    }

    /// <summary>
    /// 占領されたベースのラインが、この占領でちょうど突破のしきい値に達したかどうか。
    /// </summary>
    private static bool BreachesLine(DefenseBase occupiedBase)
    {
        MapContext context = MapContext.Current;
        GameBalanceConfig balance = GameEvents.CurrentConfig;
        if (context == null || context.Grid == null || balance == null)
        {
            return false;
        }

        foreach (DefenseLine line in context.Grid.Lines)
        {
            if (line == null)
            {
                continue;
            }

            foreach (DefenseBase baseAt in line.Bases)
            {
                if (baseAt == occupiedBase)
                {
                    // Equality means only the occupation that brings the line exactly to the
                    // threshold counts. With a threshold of 2, the second occupied base is a
                    // breach and the third falls back to normal occupation chatter.
                    return line.OccupiedCount == balance.BreachThreshold;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Same cooldown, chance and line choice as TrySay, but the line goes to the cut-in, and
    /// lastKey and the cooldown are set whether or not the display accepted it.
    /// </summary>
    private void SayBreach(UnitData speaker, bool isComms)
    {
        BattleChatterEventSettings settings = data.GetSettings(BattleChatterEvent.LineBreached);
        if (nextAllowedAt.TryGetValue(BattleChatterEvent.LineBreached, out float allowedAt) && Time.unscaledTime < allowedAt)
        {
            return;
        }

        if (Random.value >= (settings != null ? settings.Chance : 1f))
        {
            return;
        }

        BattleChatterLine line = ChooseLine(BattleChatterEvent.LineBreached, speaker, null, null, isEve: false);
        if (line == null)
        {
            return;
        }

        // A line with a fixed speaker overrides the chosen speaker, as in TrySay.
        UnitData lineSpeaker = line.Speaker != null ? line.Speaker : speaker;
        if (cutIn != null)
        {
            cutIn.Show(lineSpeaker, Loc.GetStory(line.TextKey), isComms, data.BreachCutInDelay, data.BreachCutInSeconds, data.BreachVoiceFace, data.BreachVoiceFallbackFace);
        }
        else
        {
            // Without a cut-in the line falls back to a normal bubble; its acceptance is not
            // checked.
            hints.RequestChatter(lineSpeaker, line.TextKey, line.Style, settings != null ? settings.Priority : 0);
        }

        lastKey = line.TextKey;
        Debug.Log($"{LogPrefix} 突破のカットイン:{(lineSpeaker != null ? lineSpeaker.Id : "?")}{(isComms ? "(通信)" : "")} {line.TextKey}");
        if (settings != null && settings.CooldownSeconds > 0f)
        {
            nextAllowedAt[BattleChatterEvent.LineBreached] = Time.unscaledTime + settings.CooldownSeconds;
        }
    }

    /// <summary>
    /// The order is cooldown, chance, line choice, then the display request. It returns true only
    /// when the hint display accepted the line, and only then do lastKey and the cooldown change.
    /// </summary>
    private bool TrySay(BattleChatterEvent chatterEvent, UnitData speaker, UnitData target = null, UnitData boss = null, bool followUp = false)
    {
        BattleChatterEventSettings settings = data.GetSettings(chatterEvent);
        float chance = settings != null ? settings.Chance : 1f;
        if (nextAllowedAt.TryGetValue(chatterEvent, out float allowedAt) && Time.unscaledTime < allowedAt)
        {
            return false;
        }

        // 確率に落ちた時は候補を選ばない。
        if (Random.value >= chance)
        {
            return false;
        }

        BattleChatterLine line = ChooseLine(chatterEvent, speaker, target, boss, isEve: false);
        if (line == null)
        {
            return false;
        }

        UnitData lineSpeaker = line.Speaker != null ? line.Speaker : speaker;
        int priority = settings != null ? settings.Priority : 0;
        if (!hints.RequestChatter(lineSpeaker, line.TextKey, line.Style, priority, followUp))
        {
            return false;
        }

        lastKey = line.TextKey;
        if (settings != null && settings.CooldownSeconds > 0f)
        {
            nextAllowedAt[chatterEvent] = Time.unscaledTime + settings.CooldownSeconds;
        }
        return true;
    }

    // ---------------------------------------------------------------- 選定

    private readonly List<BattleChatterLine> candidates = new List<BattleChatterLine>();
    private readonly List<BattleChatterLine> topTier = new List<BattleChatterLine>();

    /// <summary>
    /// Filters the table by event, EVE flag, fixed speaker, affection stage and condition, scores
    /// the survivors, then picks from the highest-scoring lines with probability TopTierChance,
    /// otherwise from all of them.
    /// </summary>
    private BattleChatterLine ChooseLine(BattleChatterEvent chatterEvent, UnitData speaker, UnitData target, UnitData boss, bool isEve)
    {
        candidates.Clear();
        int bestScore = -1;

        // 親密度の段階による鳴り分けは、話す子の段階で決める。
        bool staged = !isEve && !BattleChatterLine.IsBossVoice(chatterEvent) && speaker != null;
        AffectionStage stage = staged ? AffectionService.GetStage(affectionConfig, speaker.Id) : AffectionStage.Bond;
        foreach (BattleChatterLine line in data.Lines)
        {
            if (line == null || line.Event != chatterEvent || line.IsEve != isEve || string.IsNullOrEmpty(line.TextKey))
            {
                continue;
            }

            // A line tied to a character is kept only when that character is speaking; with no
            // speaker, every tied line is dropped.
            if (line.Speaker != null && (speaker == null || line.Speaker.Id != speaker.Id))
            {
                continue;
            }

            // Limited means a range narrower than the full span from Distrust to Bond.
            bool stageLimited = line.MinStage != AffectionStage.Distrust || line.MaxStage != AffectionStage.Bond;
            // A limited line is kept only when the speaker's stage lies within its Min to Max
            // range, both ends included.
            if (stageLimited && (!staged || stage < line.MinStage || stage > line.MaxStage))
            {
                continue;
            }

            if (!MatchesCondition(line.Condition, speaker, target, boss))
            {
                continue;
            }

            candidates.Add(line);
            // The best score is taken before the last line is removed, so the top tier below can
            // end up empty.
            bestScore = Mathf.Max(bestScore, Score(line, stageLimited));
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // 前に言ったセリフを避ける(選択肢が2つ以上あるときだけ)。
        if (candidates.Count > 1)
        {
            // Example: with candidates A and B and lastKey A, only B is left.
            candidates.RemoveAll(line => line.TextKey == lastKey);
        }

        topTier.Clear();
        foreach (BattleChatterLine line in candidates)
        {
            bool stageLimited = line.MinStage != AffectionStage.Distrust || line.MaxStage != AffectionStage.Bond;
            // When the only best-scoring line was the one just removed, nothing reaches the top
            // tier and the whole candidate list is used.
            if (Score(line, stageLimited) >= bestScore)
            {
                topTier.Add(line);
            }
        }

        // The candidate list also contains the top tier, so top lines are picked somewhat more
        // often than 70 percent of the time.
        IReadOnlyList<BattleChatterLine> pool = topTier.Count > 0 && Random.value < TopTierChance ? topTier : candidates;
        return pool[Random.Range(0, pool.Count)];
    }

    private static int Score(BattleChatterLine line, bool stageLimited)
    {
        // A fixed speaker counts 2, a condition 1 and a stage range 1; a character's stage-limited
        // line with a condition scores 4, and a generic line scores 0.
        return (line.Speaker != null ? 2 : 0) + (line.Condition != BattleChatterCondition.Any ? 1 : 0) + (stageLimited ? 1 : 0);
    }

    private static bool MatchesCondition(BattleChatterCondition condition, UnitData speaker, UnitData target, UnitData boss)
    {
        switch (condition)
        {
            case BattleChatterCondition.SameCharacter:
                return speaker != null && target != null && speaker.Id == target.Id;
            case BattleChatterCondition.OtherCharacter:
                return speaker != null && target != null && speaker.Id != target.Id;
            case BattleChatterCondition.BeforeRecruit:
                // Uses the saved unlock state for the boss's Id: BeforeRecruit while it is locked,
                // AfterRecruit once it is unlocked.
                return boss != null && !SaveManager.Data.IsBossUnlocked(boss.Id);
            case BattleChatterCondition.AfterRecruit:
                return boss != null && SaveManager.Data.IsBossUnlocked(boss.Id);
            default:
                return true;
        }
    }

    // ---------------------------------------------------------------- 話者

    /// <summary>話す子(生きているか)を起点から決める。誰もいなければ副官のエレナ。</summary>
    private UnitData SpeakerData(Unit first, Vector3 position)
    {
        if (first != null && !first.IsDead && first.Data != null)
        {
            return first.Data;
        }

        // The nearest living ally to the position, with no exclusion, then the fallback speaker,
        // which may itself be null.
        Unit other = FindLivingAlly(null, position);
        return other != null ? other.Data : data.FallbackSpeaker;
    }

    private UnitData RandomLivingAllyData()
    {
        CollectLivingAllies();
        return livingAllies.Count > 0 ? livingAllies[Random.Range(0, livingAllies.Count)].Data : data.FallbackSpeaker;
    }

    /// <summary>
    /// A buffer reused by each collection to avoid allocating a new list per event.
    /// </summary>
    private readonly List<Unit> livingAllies = new List<Unit>();

    /// <summary>exclude の子以外で一番近い、生きている味方。</summary>
    private Unit FindLivingAlly(UnitData exclude, Vector3 position)
    {
        CollectLivingAllies();
        Unit best = null;
        float bestDistance = float.MaxValue;
        foreach (Unit unit in livingAllies)
        {
            // The match is by Id, so every unit sharing the excluded Id is skipped.
            if (exclude != null && unit.Data.Id == exclude.Id)
            {
                continue;
            }

            // The squared distance ranks units the same way as the real distance without a square
            // root.
            float distance = (unit.transform.position - position).sqrMagnitude;
            // The strict comparison keeps the first unit found when two are equally close.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = unit;
            }
        }

        return best;
    }

    /// <summary>
    /// Only units in base slots that are alive, in Ally form and have data count; units outside a
    /// slot are never candidates.
    /// </summary>
    private void CollectLivingAllies()
    {
        livingAllies.Clear();
        foreach (DefenseBase defenseBase in DefenseBase.ActiveBases)
        {
            if (defenseBase == null)
            {
                continue;
            }

            for (int i = 0; i < defenseBase.SlotCount; i++)
            {
                Unit unit = defenseBase.GetSlotUnit(i);
                if (unit != null && !unit.IsDead && unit.Form == UnitForm.Ally && unit.Data != null)
                {
                    livingAllies.Add(unit);
                }
            }
        }
    }

    /// <summary>そのユニットを置いているベース。</summary>
    private static DefenseBase FindBaseOf(Unit unit)
    {
        foreach (DefenseBase defenseBase in DefenseBase.ActiveBases)
        {
            if (defenseBase == null)
            {
                continue;
            }

            for (int i = 0; i < defenseBase.SlotCount; i++)
            {
                // Reference match against each slot; the first base that holds the unit is
                // returned, and null if no base does.
                if (defenseBase.GetSlotUnit(i) == unit)
                {
                    return defenseBase;
                }
            }
        }

        return null;
    }
}
