/*
 * Decides each frame, at most once, which target every living enemy unit heads for, and publishes
 * the result as a CommanderPlan. Game events and a periodic proximity check only set a pending
 * flag, and LateUpdate turns that flag into one Reevaluate call. Reevaluate runs in a fixed order.
 * First it sends enemies near unmanned bases on breached lines to raid them. Then it sizes the
 * suppress group from the config ratios and fills it with the units closest to manned breached
 * bases. Every unit left over advances on the nearest front base, or on the HQ when every line is
 * breached.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// 敵軍の指揮官(【敵の指揮をする脳】)。
/// 実際に進軍する最前線の基地を決め、その基地へ進ませる人数と、牽制に回す人数を決める。
///
/// ユニットが生成された・倒された・ラインを突破された・基地が占領された、といった出来事に
/// 連動して【現在の盤面を作り直す(再評価)】を行い、作戦(CommanderPlan)を UI に公開する。
/// その際の人数の割り振りは【GameBalanceConfig】の【SuppressRatioPerBase】と
/// 【MaxSuppressRatio】の2つの値だけで決まる。
/// 突破済みラインの無人の基地に近づいた敵は、素通りせずその基地の襲撃に回す。
/// </summary>
public class CommanderAI : MonoBehaviour
{
    /// <summary>現在の作戦(UI はこれを表示する)</summary>
    public CommanderPlan CurrentPlan { get; private set; } = CommanderPlan.CreateEmpty();

    [Header("参照(【S-0】空なら、マップのシーンの MapContext から受け取る)")]
    [SerializeField] private DefenseGrid grid;
    [SerializeField] private Headquarters headquarters;

    [Header("無人の基地への襲撃")]
    [Tooltip("突破済みラインの、ユニットがいない基地に、この距離(m)以内まで近づいた敵は、素通りせずその基地を壊しに行く(仮置き:15)")]
    [SerializeField, Min(0f)] private float emptyBaseAttackRadius = 15f;
    [Tooltip("敵が無人の基地に近づいたかを調べる間隔(秒)。イベントが無くても敵は歩いて近づくので、定期的に見る(仮置き:0.5)")]
    [SerializeField, Min(0.1f)] private float emptyBaseCheckInterval = 0.5f;

    [Header("デバッグ")]
    [SerializeField] private bool drawDebugLines = true;
    [SerializeField] private bool logOnReevaluate = true;
    [SerializeField] private float debugLineHeight = 1f;
    [SerializeField] private Color advanceLineColor = Color.red;
    [SerializeField] private Color suppressLineColor = Color.yellow;

    /// <summary>牽制人数を切り上げる前に引く、浮動小数点誤差の吸収用の値</summary>
    private const float CeilEpsilon = 0.0001f;

    /// <summary>
    /// Rebuilt on each reevaluation; after AssignEmptyBaseRaiders it holds only the enemies that
    /// are not raiding, and later steps size and split that reduced set.
    /// </summary>
    private readonly List<Unit> aliveEnemies = new List<Unit>();
    private readonly List<DefenseBase> suppressBases = new List<DefenseBase>();
    private readonly List<SuppressCandidate> candidates = new List<SuppressCandidate>();
    private readonly List<Assignment> assignments = new List<Assignment>();

    /// <summary>最前線の未占領基地(進軍先の候補)。複数ある場合はすべて保持する</summary>
    private readonly List<DefenseBase> frontBases = new List<DefenseBase>();

    /// <summary>今回の進軍割り当てで実際に使った進軍先</summary>
    private readonly List<DefenseBase> advanceBases = new List<DefenseBase>();
    /// <summary>
    /// Runs parallel to advanceBases: the entry at the same index counts how many advancing units
    /// were sent to that base.
    /// </summary>
    private readonly List<int> advanceBaseCounts = new List<int>();

    /// <summary>無人の突破済み基地。近くにいる敵がここを襲撃する</summary>
    private readonly List<DefenseBase> emptyBases = new List<DefenseBase>();

    /// <summary>空基地攻撃に回した敵(牽制担当として数える)</summary>
    private readonly List<Unit> raidingUnits = new List<Unit>();
    /// <summary>
    /// Each raided base appears once, even when several raiders head for it; it is merged into the
    /// plan's suppress bases.
    /// </summary>
    private readonly List<DefenseBase> raidedBases = new List<DefenseBase>();

    /// <summary>
    /// Counts down by frame time and may go negative while a reevaluation is pending, so the first
    /// frame after that reevaluation runs a check at once.
    /// </summary>
    private float emptyBaseCheckTimer;
    /// <summary>
    /// Several events in one frame collapse into this single flag, so Reevaluate runs at most once
    /// per frame.
    /// </summary>
    private bool needsReevaluate;

    /// <summary>
    /// Awake runs before OnEnable subscribes to OnMapReady, so a map created earlier would never
    /// raise the event for this component; this checks for that map directly.
    /// </summary>
    private void Awake()
    {
        // 初期状態を見るため、MapContext が既に作られていれば初回処理を行っておく
        if (MapContext.Current != null)
        {
            HandleMapReady(MapContext.Current);
        }
    }

    /// <summary>
    /// Fills only references left empty in the inspector, so references set by hand take priority
    /// over the map's.
    /// </summary>
    private void HandleMapReady(MapContext map)
    {
        if (grid == null) grid = map.Grid;
        if (headquarters == null) headquarters = map.Headquarters;
        needsReevaluate = true;
    }

    private void OnEnable()
    {
        GameEvents.OnMapReady += HandleMapReady;
        GameEvents.OnBaseOccupied += HandleBaseOccupied;
        GameEvents.OnLineBreached += HandleLineBreached;
        GameEvents.OnUnitSpawned += HandleUnitSpawned;
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnUnitRemoved += HandleUnitRemoved;
        GameEvents.OnUnitConcealmentChanged += HandleUnitConcealmentChanged;
    }

    /// <summary>
    /// The events are reached through the type, so the handlers are removed here to stop a disabled
    /// component from being flagged or called.
    /// </summary>
    private void OnDisable()
    {
        GameEvents.OnMapReady -= HandleMapReady;
        GameEvents.OnBaseOccupied -= HandleBaseOccupied;
        GameEvents.OnLineBreached -= HandleLineBreached;
        GameEvents.OnUnitSpawned -= HandleUnitSpawned;
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnUnitRemoved -= HandleUnitRemoved;
        GameEvents.OnUnitConcealmentChanged -= HandleUnitConcealmentChanged;
    }

    /// <summary>
    /// Each handler only raises the flag; the work is deferred to LateUpdate so a burst of events
    /// costs one reevaluation.
    /// </summary>
    private void HandleBaseOccupied(DefenseBase b) { needsReevaluate = true; }
    private void HandleLineBreached(DefenseLine l) { needsReevaluate = true; }
    private void HandleUnitSpawned(Unit u) { needsReevaluate = true; }
    private void HandleUnitDied(Unit u) { needsReevaluate = true; }
    private void HandleUnitRemoved(Unit u) { needsReevaluate = true; }
    private void HandleUnitConcealmentChanged(Unit u, bool concealed) { needsReevaluate = true; }

    private void Update()
    {
        // Runs before the debug early-out, so raid detection keeps working when line drawing is
        // off.
        CheckEmptyBaseApproach();
        if (!drawDebugLines) return;

        Vector3 up = Vector3.up * debugLineHeight;
        for (int i = 0; i < assignments.Count; i++)
        {
            Assignment a = assignments[i];
            // Assignments last until the next reevaluation, so units that died in between are
            // skipped here.
            if (a.Unit == null || a.Unit.IsDead) continue;

            Color color = a.Role == EnemyRole.Advance ? advanceLineColor : suppressLineColor;
            Debug.DrawLine(a.Unit.transform.position + up, a.TargetPoint + up, color);
        }
    }

    private void LateUpdate()
    {
        // The flag is cleared before the call, so a flag raised during Reevaluate schedules
        // another pass on the next frame.
        if (!needsReevaluate) return;
        needsReevaluate = false;
        Reevaluate();
    }

    private void Reevaluate()
    {
        // Last pass's raiders are dropped here, so a unit that has left a base's radius is
        // reassigned normally.
        assignments.Clear();
        raidingUnits.Clear();
        raidedBases.Clear();
        CollectAliveEnemies();

        if (aliveEnemies.Count == 0)
        {
            Publish(CommanderPlan.CreateEmpty());
            if (logOnReevaluate) Debug.Log("[指揮官] 敵がいないため、作戦を空にしました。");
            return;
        }

        // This returns without publishing, so CurrentPlan keeps its previous value.
        if (grid == null)
        {
            Debug.LogWarning("[指揮官] DefenseGrid が見つかりません。再評価できません。");
            return;
        }

        CollectFrontBases();
        // 全ラインが突破済みなら HQ が最終目標。進軍は HQ へ向かい、牽制は突破済み基地へ回す
        bool targetsHeadquarters = frontBases.Count == 0;
        // AssignAdvance relies on this check; past this point an empty frontBases guarantees a
        // non-null headquarters.
        if (targetsHeadquarters && headquarters == null)
        {
            Debug.LogWarning("[指揮官] 第一目標がHQですが、Headquarters が見つかりません。");
            return;
        }

        CollectSuppressBases();
        CollectEmptyBases();
        // Raiders are taken out before the split, so they never count toward the advance or
        // suppress sizes.
        AssignEmptyBaseRaiders();
        int raidedCount = raidingUnits.Count;

        // Example: 8 enemies with 2 of them raiding gives 6 here, and the ratio is applied to
        // those 6.
        int advanceSlots = aliveEnemies.Count;
        int suppressCount = CalcSuppressCount(advanceSlots, suppressBases.Count);

        BuildCandidates();

        // 牽制候補を「一番近い守備ありの突破済み基地」から近い順に並べる
        // (別基地から来る敵は交戦せず回収点へ素通りするため)
        if (suppressCount > 0)
        {
            // Sorting happens only when someone will suppress; the list sort makes no promise
            // about the order of units at equal distance.
            candidates.Sort((x, y) => x.Distance.CompareTo(y.Distance));
        }

        // 進軍先ごとの割り当て数は、再評価のたびに集計し直す
        advanceBases.Clear();
        advanceBaseCounts.Clear();

        for (int i = 0; i < candidates.Count; i++)
        {
            SuppressCandidate candidate = candidates[i];
            // The closest suppressCount candidates go to their own nearest manned base, and
            // everyone else advances.
            if (i < suppressCount)
            {
                AssignSuppress(candidate.Unit, candidate.NearestBase);
            }
            else
            {
                AssignAdvance(candidate.Unit);
            }
        }

        // Manned suppress bases come first, followed by raided bases not already listed; a fresh
        // list is built so the plan does not share the reused field.
        List<DefenseBase> suppressRaidBases = new List<DefenseBase>(suppressBases);
        for (int i = 0; i < raidedBases.Count; i++)
        {
            if (!suppressRaidBases.Contains(raidedBases[i])) suppressRaidBases.Add(raidedBases[i]);
        }

        // The advance count is taken from the reduced aliveEnemies, so advance plus suppress
        // equals every living enemy, raiders included.
        CommanderPlan plan = new CommanderPlan(
            FindMostTargetedBase(),
            targetsHeadquarters,
            suppressRaidBases,
            aliveEnemies.Count - suppressCount,   // 進軍に回した人数
            suppressCount + raidedCount,          // 牽制に回した人数(空基地を襲撃しに行った敵を含む)
            new List<DefenseBase>(advanceBases)); // 今回の進軍割り当てが使った全進軍先
        Publish(plan);
        if (logOnReevaluate) LogPlan(plan);
    }

    private void CollectAliveEnemies()
    {
        aliveEnemies.Clear();
        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit u = enemies[i];
            if (u != null && !u.IsDead) aliveEnemies.Add(u);
        }
    }

    /// <summary>前から数えて最初の未突破ラインが持つ、占領されていない基地を、現在の進軍先の候補にする</summary>
    private void CollectFrontBases()
    {
        frontBases.Clear();

        IReadOnlyList<DefenseLine> lines = grid.Lines;
        for (int i = 0; i < lines.Count; i++)
        {
            DefenseLine line = lines[i];
            // A line that is not breached but has every base occupied yields nothing, so the
            // search moves on to the next line; the first line that yields any base stops the
            // search.
            if (line.IsBreached) continue;

            IReadOnlyList<DefenseBase> bases = line.Bases;
            for (int j = 0; j < bases.Count; j++)
            {
                if (!bases[j].IsOccupied)
                {
                    frontBases.Add(bases[j]);
                }
            }

            // その時点の最前線に複数の基地がある場合、すべての候補を保持する
            if (frontBases.Count > 0) return;
        }
    }

    /// <summary>
    /// Returns null only when frontBases is empty, which AssignAdvance takes to mean the target is
    /// the HQ.
    /// </summary>
    private DefenseBase FindNearestFrontBase(Vector3 position)
    {
        DefenseBase nearest = null;
        float best = float.MaxValue;
        for (int i = 0; i < frontBases.Count; i++)
        {
            float distance = ObjectiveDistance(position, frontBases[i]);
            if (distance < best)
            {
                best = distance;
                nearest = frontBases[i];
            }
        }
        return nearest;
    }

    /// <summary>
    /// Because the comparison is strict, a tie goes to the base that was added first, meaning the
    /// base of the earliest advancing candidate; it is null when every unit heads for the HQ.
    /// </summary>
    private DefenseBase FindMostTargetedBase()
    {
        DefenseBase result = null;
        int bestCount = 0;
        for (int i = 0; i < advanceBases.Count; i++)
        {
            if (advanceBaseCounts[i] > bestCount)
            {
                bestCount = advanceBaseCounts[i];
                result = advanceBases[i];
            }
        }
        return result;
    }

    /// <summary>突破済みラインの未占領基地のうち、守備ユニットがいる基地(牽制対象)を集める</summary>
    private void CollectSuppressBases()
    {
        suppressBases.Clear();

        IReadOnlyList<DefenseLine> lines = grid.Lines;
        for (int i = 0; i < lines.Count; i++)
        {
            DefenseLine line = lines[i];
            if (!line.IsBreached) continue;

            IReadOnlyList<DefenseBase> bases = line.Bases;
            for (int j = 0; j < bases.Count; j++)
            {
                DefenseBase b = bases[j];
                if (!b.IsOccupied && b.PlacedUnitCount > 0)
                {
                    suppressBases.Add(b);
                }
            }
        }
    }

    /// <summary>突破済みラインの未占領基地のうち、ユニットがいない基地(攻撃対象)を集める</summary>
    private void CollectEmptyBases()
    {
        emptyBases.Clear();
        if (grid == null) return;

        IReadOnlyList<DefenseLine> lines = grid.Lines;
        for (int i = 0; i < lines.Count; i++)
        {
            DefenseLine line = lines[i];
            if (!line.IsBreached) continue;

            IReadOnlyList<DefenseBase> bases = line.Bases;
            for (int j = 0; j < bases.Count; j++)
            {
                DefenseBase b = bases[j];
                if (!b.IsOccupied && b.PlacedUnitCount == 0)
                {
                    emptyBases.Add(b);
                }
            }
        }
    }

    /// <summary>
    /// The search limit starts at the attack radius, so only bases within it can match; with &lt;=,
    /// a base exactly at the radius counts, and in a tie the later base wins.
    /// </summary>
    private DefenseBase FindNearbyEmptyBase(Vector3 position)
    {
        DefenseBase nearest = null;
        float best = emptyBaseAttackRadius;
        for (int i = 0; i < emptyBases.Count; i++)
        {
            float distance = ObjectiveDistance(position, emptyBases[i]);
            if (distance <= best)
            {
                best = distance;
                nearest = emptyBases[i];
            }
        }
        return nearest;
    }

    /// <summary>無人の基地の近くにいる敵は、その基地を壊しに回す(襲撃に回した敵は残りの割り振りから外す)</summary>
    private void AssignEmptyBaseRaiders()
    {
        if (emptyBases.Count == 0) return;

        // Iterating backward lets RemoveAt drop the current unit without skipping the next one.
        for (int i = aliveEnemies.Count - 1; i >= 0; i--)
        {
            Unit enemy = aliveEnemies[i];
            DefenseBase target = FindNearbyEmptyBase(enemy.transform.position);
            if (target == null) continue;

            // A raider takes the nearest unmanned base within the radius, and its assignment is
            // labelled Suppress.
            enemy.SetTarget(target);
            assignments.Add(new Assignment
            {
                Unit = enemy,
                Role = EnemyRole.Suppress,
                TargetPoint = target.AttackPoint
            });
            raidingUnits.Add(enemy);
            if (!raidedBases.Contains(target)) raidedBases.Add(target);
            aliveEnemies.RemoveAt(i);
        }
    }

    private void CheckEmptyBaseApproach()
    {
        emptyBaseCheckTimer -= Time.deltaTime;
        // No check runs while a reevaluation is already pending, because that pass will redo the
        // raid assignment anyway.
        if (emptyBaseCheckTimer > 0f || needsReevaluate) return;
        emptyBaseCheckTimer = emptyBaseCheckInterval;

        if (grid == null) return;
        // Refreshes emptyBases between reevaluations, since bases can become manned or unmanned
        // without the units moving.
        CollectEmptyBases();
        if (emptyBases.Count == 0) return;

        // 既に無人基地の襲撃に回した敵は除き、新たに無人基地へ近づいた敵がいれば再評価する
        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit enemy = enemies[i];
            // Reads the registry rather than aliveEnemies, so units spawned since the last pass
            // are also checked; units already raiding are skipped so they do not retrigger every
            // interval.
            if (enemy == null || enemy.IsDead || raidingUnits.Contains(enemy)) continue;

            if (FindNearbyEmptyBase(enemy.transform.position) != null)
            {
                // Setting the flag here is picked up by this frame's LateUpdate, because Update
                // runs before it.
                needsReevaluate = true;
                return;
            }
        }
    }

    private int CalcSuppressCount(int totalEnemies, int suppressBaseCount)
    {
        // With at most one enemy, or no manned breached base, nobody suppresses and everyone
        // advances.
        if (suppressBaseCount <= 0 || totalEnemies <= 1) return 0;

        GameBalanceConfig config = GameEvents.CurrentConfig;
        if (config == null) return 0;

        // Example: 10 enemies, 2 bases, 0.15 per base and a 0.5 cap give a ratio of 0.3; the float
        // product is slightly above 3 and would round up to 4, but subtracting the epsilon gives
        // 3. The clamp to total-1 always leaves at least one advancer, so 2 enemies with a 0.6
        // ratio give 1, not 2.
        float ratio = Mathf.Min(suppressBaseCount * config.SuppressRatioPerBase, config.MaxSuppressRatio);
        // 浮動小数点誤差で余分に切り上がらないよう、切り上げる前に固定の誤差を引く
        return Mathf.Clamp(Mathf.CeilToInt(totalEnemies * ratio - CeilEpsilon), 0, totalEnemies - 1);
    }

    /// <summary>牽制に回す候補を作る。近さは一番近い守備ありの突破済み基地までの距離で、順位付けはこの直後に行う</summary>
    private void BuildCandidates()
    {
        candidates.Clear();

        for (int i = 0; i < aliveEnemies.Count; i++)
        {
            Unit u = aliveEnemies[i];

            DefenseBase nearest = null;
            float best = float.MaxValue;
            for (int j = 0; j < suppressBases.Count; j++)
            {
                float distance = ObjectiveDistance(u.transform.position, suppressBases[j]);
                if (distance < best)
                {
                    best = distance;
                    nearest = suppressBases[j];
                }
            }

            // With no manned bases the distance is set to 0, which is harmless because the list is
            // then never sorted.
            candidates.Add(new SuppressCandidate
            {
                Unit = u,
                Distance = nearest != null ? best : 0f,
                NearestBase = nearest
            });
        }
    }

    /// <summary>前進する役の敵の目標を、最前線の基地(未占領の基地が無ければ HQ)に決める</summary>
    private void AssignAdvance(Unit unit)
    {
        // frontBases was filled earlier in the same Reevaluate, so every advancer in one pass uses
        // the same front line.
        DefenseBase target = FindNearestFrontBase(unit.transform.position);

        Vector3 point;
        if (target != null)
        {
            unit.SetTarget(target);
            point = target.AttackPoint;
            CountAdvanceBase(target);
        }
        else
        {
            // Reached only when frontBases is empty, and Reevaluate has already confirmed
            // headquarters is non-null in that case.
            unit.SetTarget(headquarters);
            point = headquarters.AttackPoint;
        }

        assignments.Add(new Assignment
        {
            Unit = unit,
            Role = EnemyRole.Advance,
            TargetPoint = point
        });
    }

    private void CountAdvanceBase(DefenseBase target)
    {
        // A linear search keeps advanceBases and advanceBaseCounts aligned by index.
        int index = advanceBases.IndexOf(target);
        if (index < 0)
        {
            advanceBases.Add(target);
            advanceBaseCounts.Add(1);
        }
        else
        {
            advanceBaseCounts[index]++;
        }
    }

    // ================================================================
    // 共通ヘルパ
    // ================================================================

    private void AssignSuppress(Unit unit, DefenseBase target)
    {
        unit.SetTarget(target);
        assignments.Add(new Assignment
        {
            Unit = unit,
            Role = EnemyRole.Suppress,
            TargetPoint = target.AttackPoint
        });
    }

    private void Publish(CommanderPlan plan)
    {
        // The property is updated before the event is raised, so a listener reading CurrentPlan
        // sees the new plan.
        CurrentPlan = plan;
        GameEvents.RaiseCommanderPlanChanged(plan);
    }

    /// <summary>攻撃目標の位置までの道距離を測る(道の距離が取れなければ水平距離)</summary>
    private static float ObjectiveDistance(Vector3 position, DefenseBase target)
    {
        // Uses the road network's distance when one exists and it returns a value; otherwise it
        // falls back to the straight horizontal distance to the attack point.
        RoadNetwork road = RoadNetwork.Current;
        if (road != null && road.TryGetRoadDistance(position, target, out float distance))
        {
            return distance;
        }

        return HorizontalDistance(position, target.AttackPoint);
    }

    /// <summary>
    /// Y is ignored, so a height difference does not change the ranking.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Reads the advanceBases field rather than the plan, so it must run right after the Reevaluate
    /// that built the plan.
    /// </summary>
    private void LogPlan(CommanderPlan plan)
    {
        StringBuilder sb = new StringBuilder();
        sb
            .Append("[指揮官] 再評価:敵")
            .Append(plan.AdvanceCount + plan.SuppressCount)
            .Append("体 / 進軍先: ");

        if (plan.TargetsHeadquarters)
        {
            sb.Append("HQ");
        }
        else
        {
            for (int i = 0; i < advanceBases.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(advanceBases[i].name).Append("×").Append(advanceBaseCounts[i]);
            }
        }

        sb.Append(" / 牽制対象: ");
        if (plan.SuppressBases.Count == 0)
        {
            sb.Append("なし");
        }
        else
        {
            for (int i = 0; i < plan.SuppressBases.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(plan.SuppressBases[i].name);
            }
        }

        sb.Append(" / 進軍").Append(plan.AdvanceCount).Append("・牽制").Append(plan.SuppressCount);
        Debug.Log(sb.ToString());
    }

    // ================================================================
    // 内部用
    // ================================================================

    private struct Assignment
    {
        /// <summary>
        /// Kept until the next reevaluation only so that Update can draw a line from each unit to
        /// its target.
        /// </summary>
        public Unit Unit;
        public EnemyRole Role;
        public Vector3 TargetPoint;
    }

    private struct SuppressCandidate
    {
        public Unit Unit;
        /// <summary>
        /// For manned breached bases this is the distance to the nearest one, and it is the sort
        /// key for picking suppressors.
        /// </summary>
        public float Distance;
        public DefenseBase NearestBase;
    }
}
