/*
 * Drives one battlefield unit, ally or enemy, from the moment Initialize picks its stats until it
 * dies or is removed. Initialize chooses a stats block for the form, scales it for stage and run
 * settings, applies upgrades, weapon and skill components, and then registers the unit so others
 * can find it. Each frame, Update counts down timed effects, refreshes the target on an interval,
 * and then attacks a unit in range, attacks a barricade, walks a road route toward a base or
 * headquarters, or (for allies) stays put. Damage goes through multipliers, front guard and
 * barrier before it reaches HP. Death and removal both unregister the unit and raise events on
 * GameEvents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 戦闘ユニット(味方と敵で共用)。
///
/// このコンポーネントは「行動(見る・選ぶ・動く・攻撃する)」だけを持ち、
/// ステータスはすべて <see cref="UnitData"/> から読みます(ユニットの数値をここに書かない)。
///
/// 行動の流れ:
///   1. 射程内に相手のユニットがいれば、一番近い相手を攻撃する。
///   2. 味方は、相手がいなければその場で待つ。
///   3. 敵は、近くにバリケードがあればそれを攻撃し、無ければ目標の基地/本拠地へ道に沿って進み、
///      射程に入ったら攻撃する。
///
/// 攻撃の時は DrawAttackLine() でデバッグ用の線を描くので、Scene ビューで確認できます。
/// </summary>
public class Unit : MonoBehaviour
{
    /// <summary>
    /// Colors of the debug attack line only; GetBodyColor picks one of these four from the unit's
    /// form.
    /// </summary>
    [Header("攻撃の線の色(デバッグ用)")]
    [SerializeField] private Color allyColor = new Color(0.3f, 0.6f, 1f);
    [SerializeField] private Color enemyColor = new Color(1f, 0.3f, 0.3f);
    [Tooltip("敵化した味方の色。通常の敵と見分けるため")]
    [SerializeField] private Color defectedColor = new Color(1f, 0.6f, 0.2f);
    [Tooltip("【フェーズ7】ボス戦時の色。通常の敵と見分けるため")]
    [SerializeField] private Color bossColor = new Color(0.6f, 0.2f, 0.8f);

    [Header("メタ強化")]
    [Tooltip("【フェーズ8】メタ強化の係数。空だと、味方ユニットに強化が反映されない")]
    [SerializeField] private MetaUpgradeData metaUpgradeData;

    [Header("戦闘")]
    [Tooltip("相手を探す間隔(秒)。毎フレーム探すとムダなので、間隔を空ける")]
    [SerializeField, Min(0.05f)] private float targetSearchInterval = 0.2f;

    [Header("デバッグ")]
    [Tooltip("ダメージのログを出すか(ユニットが増えて、ログがうるさい時はオフにする)")]
    [SerializeField] private bool logDamage = true;

    /// <summary>
    /// Set once by Initialize; until then Update and every Apply/Take method return early because
    /// isInitialized is false.
    /// </summary>
    private UnitData data;
    private UnitForm form;
    private Faction faction;
    /// <summary>
    /// Replaced, never edited in place: bounty, training and stage scaling each swap in a
    /// ScaledCopy.
    /// </summary>
    private UnitStats stats;
    private float currentHp;
    /// <summary>
    /// Guards against a second Initialize call and blocks all behaviour before the first one
    /// succeeds.
    /// </summary>
    private bool isInitialized;

    // 強化(基本値を変えず、ここに係数をかけて使う)
    private float attackMultiplier = 1f;
    /// <summary>
    /// Meta upgrade and weapon factors; ApplyMetaUpgrades assigns them and ApplyWeapon multiplies
    /// onto them, so they only hold their final value after both have run.
    /// </summary>
    private float attackIntervalMultiplier = 1f;
    private float skillPowerMultiplier = 1f;
    private float skillCooldownMultiplier = 1f;
    private float rangeMultiplier = 1f;

    // 限界突破のスキル強化
    private int skillExtraCount;
    /// <summary>
    /// Each temporary multiplier below is paired with a timer; UpdateTemporaryEffects resets the
    /// multiplier to 1 when its timer runs out.
    /// </summary>
    private float tempAttackIntervalMultiplier = 1f;
    private float tempMoveSpeedMultiplier = 1f;
    private float tempAttackMultiplier = 1f;
    private float tempAttackIntervalPenaltyTimer;
    private float tempDamageTakenTimer;
    /// <summary>
    /// Stacks by keeping the larger value, so the slower attack interval wins while the penalty
    /// lasts.
    /// </summary>
    private float tempAttackIntervalPenalty = 1f;
    /// <summary>
    /// Stacks by keeping the smaller value, so the stronger damage reduction wins.
    /// </summary>
    private float tempDamageTakenMultiplier = 1f;
    private float tempAttackIntervalTimer;
    private float tempMoveSpeedTimer;
    private float tempAttackTimer;
    private float attackDisableTimer;
    private float castPauseTimer;
    private float stunTimer;
    private float vulnerabilityTimer;
    /// <summary>
    /// Applied as a plain factor in TakeDamage; only values above 1 are accepted by
    /// ApplyVulnerability.
    /// </summary>
    private float vulnerabilityMultiplier = 1f;
    private float frontGuardMultiplier = 1f;
    /// <summary>
    /// Cosine of the guard half-angle; an attacker counts as in front when the dot product with the
    /// facing direction is at least this. With the default multiplier of 1 the guard check is
    /// skipped entirely.
    /// </summary>
    private float frontGuardCos = 1f;
    private float barrierAmount;
    /// <summary>
    /// Largest barrier granted in the current stack, used only as the denominator of BarrierRatio.
    /// </summary>
    private float barrierMaxAmount;
    private float barrierTimer;
    /// <summary>
    /// Kept flat (y = 0) and normalized; updated by Face whenever the unit moves or attacks.
    /// </summary>
    private Vector3 facingDirection = Vector3.forward;

    /// <summary>
    /// Set by both Die and Remove; every public action checks it so a dead unit cannot be damaged,
    /// healed or removed twice.
    /// </summary>
    private bool isDead;

    // 残す設定(死体を残す時だけ。因果鎖:ゾンビに殺された獣人がゾンビ化する)
    private bool leavesBody;

    // レイドのボーナス目標(生き延びたらゲット)。ボーナス敵は印をつけた時に強くなる
    private RunEventData bounty;
    /// <summary>
    /// Makes the bounty headquarters event fire only on the first hit.
    /// </summary>
    private bool bountyHitHeadquarters;

    // 戦闘中の相手
    private Unit currentTarget;
    /// <summary>
    /// False only when the chosen target is in range but has no line of sight, which stops Update
    /// from attacking it.
    /// </summary>
    private bool currentTargetVisible = true;
    private SkillBarricade currentBarricade;
    private float searchTimer;
    private float attackTimer;

    // 目標の基地と、そこへの道筋
    private DefenseBase targetBase;
    private Headquarters targetHeadquarters;
    private readonly List<Vector3> route = new List<Vector3>();
    /// <summary>
    /// Index of the next waypoint in route; equal to route.Count once the route is finished.
    /// </summary>
    private int routeIndex;
    /// <summary>
    /// Last RoadNetwork.Version seen; a change marks the route for rebuilding.
    /// </summary>
    private int routeNetworkVersion;
    /// <summary>
    /// Set by SetTarget and version changes; FollowRoute rebuilds the route on its next call and
    /// clears it.
    /// </summary>
    private bool isRouteDirty;

    // トンネル(地下)に入っている間は狙われない
    private const float ConcealCheckInterval = 0.2f;
    /// <summary>
    /// Counts down to the next underground check, so the terrain query runs at most once per
    /// ConcealCheckInterval.
    /// </summary>
    private float concealCheckTimer;
    private bool isConcealed;

    /// <summary>
    /// Receives the aimed position of each attack, whether it hits a unit, a barricade, a base or
    /// headquarters.
    /// </summary>
    public event Action<Vector3> Attacked;
    /// <summary>
    /// Raised from Die only; Remove and ClearBody do not raise it.
    /// </summary>
    public event Action Died;
    /// <summary>
    /// Raised each time TakeDamage reduces a hit because the attacker was inside the front guard
    /// angle.
    /// </summary>
    public event Action FrontGuarded;
    /// <summary>ダメージを受けた時(実際に減った HP と攻撃者を渡す)</summary>
    public event Action<float, Unit> DamageTaken;

    public MetaUpgradeData MetaUpgradeData => metaUpgradeData;

    public Faction Faction => faction;
    public UnitForm Form => form;
    public UnitData Data => data;
    public float CurrentHp => currentHp;
    public bool IsDead => isDead;

    /// <summary>トンネルに入っていて、狙われない状態か</summary>
    public bool IsConcealed => isConcealed;

    /// <summary>今払って置いたコスト。守り戦のレイドでは、撤去/資源回収の基準になる</summary>
    public int PaidPlacementCost { get; private set; }

    /// <summary>
    /// Negative costs are stored as 0.
    /// </summary>
    public void RecordPaidPlacementCost(int cost) => PaidPlacementCost = Mathf.Max(0, cost);
    public bool IsAttackDisabled => attackDisableTimer > 0f;
    /// <summary>
    /// Needs both a positive amount and time left; TakeDamage absorbs only while this is true.
    /// </summary>
    public bool HasBarrier => barrierAmount > 0f && barrierTimer > 0f;
    /// <summary>
    /// Fraction of the barrier left, for example 30 left of 50 gives 0.6; 0 when there is no active
    /// barrier.
    /// </summary>
    public float BarrierRatio => HasBarrier && barrierMaxAmount > 0f ? barrierAmount / barrierMaxAmount : 0f;

    public Vector3 FacingDirection => facingDirection;

    /// <summary>倒れても体を残すなら true</summary>
    public bool LeavesBody => leavesBody;
    public RunEventData Bounty => bounty;
    public Unit LastAttacker { get; private set; }

    /// <summary>数値を読み、準備ができます(これを呼ぶまで行動しない)</summary>
    public bool Initialize(UnitData unitData, UnitForm unitForm)
    {
        // Returns false without side effects on a repeat call or null data, so a failed Initialize
        // can be retried.
        if (isInitialized || unitData == null)
        {
            return false;
        }

        // Fails for a defected ally without a GameBalanceConfig or a boss without BossData stats;
        // the unit then stays inert.
        if (!TrySelectStats(unitData, unitForm, out var selectedStats))
        {
            return false;
        }

        // ---- 味方以外の強弱(ステージの係数 × レイドの補正)----
        StageData stage = StageSelection.Current;
        // Allies are never scaled by stage difficulty.
        if (unitForm != UnitForm.Ally && stage != null)
        {
            // The stage factor and the run's extra factor multiply, for example 1.5 × 1.2 gives
            // 1.8 times the HP.
            float hp = stage.EnemyHpMultiplier * RunState.ExtraEnemyHpMultiplier;
            float atk = stage.EnemyAttackMultiplier * RunState.ExtraEnemyAttackMultiplier;
            // Skips the copy when both factors are about 1, so the shared stats object is kept as
            // is.
            if (!Mathf.Approximately(hp, 1f) || !Mathf.Approximately(atk, 1f))
                selectedStats = selectedStats.ScaledCopy(hp, atk);
        }

        data = unitData;
        form = unitForm;
        faction = form == UnitForm.Ally ? Faction.Ally : Faction.Enemy;
        stats = selectedStats;
        // Every unit starts at full HP of the already scaled stats.
        currentHp = stats.MaxHp;
        isInitialized = true;
        // 最初に向く向きは、置かれた時の向きそのもの(上下は無視する)
        Vector3 forward = transform.forward;
        forward.y = 0f;
        // A unit placed facing straight up or down keeps the default forward facing.
        if (forward.sqrMagnitude > 0.0001f)
        {
            facingDirection = forward.normalized;
        }
        // Order matters: ApplyMetaUpgrades assigns the multipliers and ApplyWeapon multiplies onto
        // them, so swapping the two would drop the weapon bonus.
        ApplyMetaUpgrades(unitData, unitForm);
        ApplyWeapon(unitData, unitForm);
        SetupSkill(unitData, unitForm);
        SetupEnemyAbility(unitData, unitForm);
        if (unitForm == UnitForm.DefectedAlly)
        {
            ZombieLook.Apply(this);
        }

        // Registration and the spawn event come last, so other units and listeners only see a unit
        // whose stats, skill and ability are already set.
        UnitRegistry.Register(this);
        GameEvents.RaiseUnitSpawned(this);
        return true;
    }

    /// <summary>レイドのボーナス目標(印をつけたら呼ぶ)。ボーナス敵は強くなる(HP × 係数 / 攻撃 × 係数。1回だけ反映)</summary>
    public void MakeBounty(RunEventData data)
    {
        // Only living enemies can become a bounty, and only once, because bounty must still be
        // null.
        if (!isInitialized || isDead || data == null || bounty != null || faction != Faction.Enemy)
        {
            return;
        }

        bounty = data;

        // 元のステータスを壊さないよう、係数付きのコピーを使う
        stats = stats.ScaledCopy(data.BountyHpMultiplier, data.BountyAttackMultiplier);
        // HP is reset to the new maximum, so damage taken before marking is forgotten.
        currentHp = stats.MaxHp;
        // Grows the model by the same factor each time, but the bounty guard limits this to one
        // call.
        transform.localScale *= data.BountyScaleMultiplier;
    }

    /// <summary>
    /// 【修練場】練習相手の敵に、数値(HP/攻撃力)の係数をかける。
    /// 元のステータスを壊さないよう、係数付きのコピーを使う。Initialize の直後に呼ぶ(敵だけ)
    /// </summary>
    public void MakeTrainingTarget(float hpMultiplier, float attackMultiplier)
    {
        // Each call scales the current stats, so two calls multiply together, for example 2 then 3
        // gives 6 times the HP.
        if (!isInitialized || isDead || faction != Faction.Enemy)
        {
            return;
        }
        // Also resets HP to full, like MakeBounty.
        stats = stats.ScaledCopy(hpMultiplier, attackMultiplier);
        currentHp = stats.MaxHp;
    }

    /// <summary>
    /// Keeps the longer of the remaining and new disable time; a shorter disable never shortens one
    /// in progress.
    /// </summary>
    public void ApplyAttackDisable(float duration)
    {
        if (!isInitialized || isDead || duration <= 0f) return;
        attackDisableTimer = Mathf.Max(attackDisableTimer, duration);
    }

    /// <summary>
    /// Unlike the other effects, this overwrites the timer, so a shorter pause can cut a longer one
    /// short and 0 ends it at once.
    /// </summary>
    public void ApplyCastPause(float seconds)
    {
        if (!isInitialized || isDead) return;
        castPauseTimer = Mathf.Max(0f, seconds);
    }

    /// <summary>
    /// While a penalty is active the larger multiplier is kept; once it has expired the new value
    /// replaces it, and the timer keeps the longer duration.
    /// </summary>
    public void ApplyAttackIntervalPenalty(float multiplier, float duration)
    {
        if (!isInitialized || isDead || duration <= 0f) return;
        bool stacked = tempAttackIntervalPenaltyTimer > 0f;
        tempAttackIntervalPenalty = stacked
            ? Mathf.Max(tempAttackIntervalPenalty, multiplier)
            : multiplier;
        tempAttackIntervalPenaltyTimer = Mathf.Max(tempAttackIntervalPenaltyTimer, duration);
    }

    /// <summary>
    /// While active the smaller multiplier is kept, so 0.5 then 0.8 stays at 0.5 for the longer of
    /// the two durations.
    /// </summary>
    public void ApplyDamageReduction(float multiplier, float duration)
    {
        if (!isInitialized || isDead || duration <= 0f) return;
        bool stacked = tempDamageTakenTimer > 0f;
        tempDamageTakenMultiplier = stacked
            ? Mathf.Min(tempDamageTakenMultiplier, multiplier)
            : multiplier;
        tempDamageTakenTimer = Mathf.Max(tempDamageTakenTimer, duration);
    }

    /// <summary>
    /// Lower multiplier means faster attacks, so stacking keeps the smaller one.
    /// </summary>
    public void ApplyAttackIntervalBoost(float multiplier, float duration)
    {
        if (!isInitialized || isDead || duration <= 0f) return;
        bool stacked = tempAttackIntervalTimer > 0f;
        tempAttackIntervalMultiplier = stacked
            ? Mathf.Min(tempAttackIntervalMultiplier, multiplier)
            : multiplier;
        tempAttackIntervalTimer = Mathf.Max(tempAttackIntervalTimer, duration);
    }

    /// <summary>
    /// Multipliers of 1 or below are ignored; stacking keeps the larger boost.
    /// </summary>
    public void ApplyAttackBoost(float multiplier, float duration)
    {
        if (!isInitialized || isDead || duration <= 0f || multiplier <= 1f) return;
        bool stacked = tempAttackTimer > 0f;
        tempAttackMultiplier = stacked ? Mathf.Max(tempAttackMultiplier, multiplier) : multiplier;
        tempAttackTimer = Mathf.Max(tempAttackTimer, duration);
    }

    /// <summary>
    /// Stacking keeps the smaller, slower multiplier and the longer timer.
    /// </summary>
    public void ApplySlow(float multiplier, float duration)
    {
        if (!isInitialized || isDead || duration <= 0f) return;

        bool stacked = tempMoveSpeedTimer > 0f;
        tempMoveSpeedMultiplier = stacked
            ? Mathf.Min(tempMoveSpeedMultiplier, multiplier)
            : multiplier;
        tempMoveSpeedTimer = Mathf.Max(tempMoveSpeedTimer, duration);
    }

    /// <summary>
    /// Stun time never shortens; Update still counts timers while stunned but skips all actions.
    /// </summary>
    public void ApplyStun(float duration)
    {
        if (!isInitialized || isDead || duration <= 0f) return;
        stunTimer = Mathf.Max(stunTimer, duration);
    }

    /// <summary>
    /// Only values above 1 are accepted; stacking keeps the larger multiplier.
    /// </summary>
    public void ApplyVulnerability(float multiplier, float duration)
    {
        if (!isInitialized || isDead || duration <= 0f || multiplier <= 1f) return;
        bool stacked = vulnerabilityTimer > 0f;
        vulnerabilityMultiplier = stacked ? Mathf.Max(vulnerabilityMultiplier, multiplier) : multiplier;
        vulnerabilityTimer = Mathf.Max(vulnerabilityTimer, duration);
    }

    /// <summary>経路を戻って押し戻す(達成済みの地点から、戻りすぎない。戻した距離を返す)</summary>
    public float PushBackAlongRoute(float distance)
    {
        // Nothing moves while a route rebuild is pending or there is no route, and the method then
        // reports 0.
        if (!isInitialized || isDead || distance <= 0f || isRouteDirty || route.Count == 0) return 0f;
        Vector3 position = transform.position;
        // Starts from the last waypoint already reached (routeIndex - 1) and walks backward
        // through earlier ones.
        int index = Mathf.Min(routeIndex, route.Count) - 1;
        float remaining = distance;
        // Example: routeIndex 3, distance 5, 2 units to route[2] and 4 more to route[1]; the unit
        // reaches route[2] with 3 left, stops 3 units toward route[1], and routeIndex becomes 2.
        for (; index >= 0 && remaining > 0f; index--)
        {
            Vector3 point = route[index];
            float leg = Vector3.Distance(position, point);
            if (leg >= remaining)
            {
                position = Vector3.MoveTowards(position, point, remaining);
                remaining = 0f;
                break;
            }
            position = point;
            remaining -= leg;
        }
        // If the walk used up every waypoint, index is -1 and routeIndex becomes 0, so the unit
        // restarts the whole route; it is never moved past route[0].
        routeIndex = index + 1;
        transform.position = position;
        // Less than the requested distance when the start of the route was reached first.
        return distance - remaining;
    }

    /// <summary>回復する。上限を超える分は捨て、実際に回復した量を返す</summary>
    public float Heal(float amount)
    {
        // Dead or uninitialized units and non-positive amounts heal nothing.
        if (!isInitialized || isDead || amount <= 0f)
        {
            return 0f;
        }

        // Clamped to the missing HP, for example 80 of 100 HP healed by 50 gives 20.
        float healed = Mathf.Min(amount, stats.MaxHp - currentHp);
        if (healed <= 0f)
        {
            return 0f;
        }
        currentHp += healed;
        // Reports the amount actually healed, not the amount requested.
        GameEvents.RaiseDamageDealt(transform.position, healed, DamageTargetKind.Heal);
        return healed;
    }

    /// <summary>
    /// 相手のユニットがいない時に向かう基地を指定する(変わった時は道筋を作り直す)
    /// </summary>
    public void SetTarget(DefenseBase target)
    {
        // Setting the same base again does nothing, so the route is not rebuilt every time the
        // caller repeats the call.
        if (targetBase == target && targetHeadquarters == null)
            return;
        // A unit has at most one objective; choosing a base clears the headquarters.
        targetBase = target;
        targetHeadquarters = null;
        isRouteDirty = true;
    }

    /// <summary>
    /// Mirror of the base overload: choosing headquarters clears the base and marks the route for
    /// rebuilding.
    /// </summary>
    public void SetTarget(Headquarters target)
    {
        if (targetHeadquarters == target && targetBase == null)
            return;
        targetHeadquarters = target;
        targetBase = null;
        isRouteDirty = true;
    }

    /// <summary>ダメージを受ける</summary>
    public void TakeDamage(float damage)
    {
        // Damage without an attacker skips the front guard check and clears LastAttacker.
        TakeDamage(damage, null);
    }

    /// <summary>ダメージを受ける(攻撃者つき。最後の攻撃者として覚える)</summary>
    public void TakeDamage(float damage, Unit attacker)
    {
        // Zero or negative damage is ignored before LastAttacker is touched.
        if (!isInitialized || isDead || damage <= 0f)
        {
            return;
        }

        // Recorded before reductions, so even a hit fully absorbed by the barrier updates it.
        LastAttacker = attacker;
        // Reduction and vulnerability multiply, for example 100 × 0.5 × 1.5 gives 75 before guard
        // and barrier.
        damage *= tempDamageTakenMultiplier;
        damage *= vulnerabilityMultiplier;
        // Front guard applies only to a known attacker inside the guard angle.
        if (attacker != null && frontGuardMultiplier < 1f && IsInFrontGuard(attacker))
        {
            damage *= frontGuardMultiplier;
            FrontGuarded?.Invoke();
        }

        if (HasBarrier)
        {
            // Barrier soaks damage first, for example 30 barrier and 75 damage leaves 0 barrier
            // and 45 damage; a fully absorbed hit returns before any HP event.
            float absorbed = Mathf.Min(barrierAmount, damage);
            barrierAmount -= absorbed;
            damage -= absorbed;
            if (damage <= 0f) return;
        }

        float before = currentHp;
        currentHp = Mathf.Max(0f, currentHp - damage);
        // The HP actually lost is capped by the HP left, for example 30 HP and 45 damage reports
        // 30, while the popup event below receives the full 45.
        DamageTaken?.Invoke(before - currentHp, attacker);
        SkillTally.NotifyDamaged(this, before - currentHp, currentHp <= 0f);
        GameEvents.RaiseDamageDealt(transform.position, damage, faction == Faction.Ally ? DamageTargetKind.AllyHit : DamageTargetKind.EnemyHit);

        if (logDamage)
        {
            Debug.Log($"[ユニット] {name} が {damage} ダメージを受けた → HP {currentHp}/{stats.MaxHp}", this);
        }

        // Either Die or the damaged event is raised for a hit, never both.
        if (currentHp <= 0f)
        {
            Die();
        }
        else
        {
            GameEvents.RaiseUnitDamaged(this);
        }
    }

    /// <summary>攻撃者なしで、その場で倒す</summary>
    public void Kill()
    {
        // Clears LastAttacker first, so listeners of the death see no killer.
        if (!isInitialized || isDead)
        {
            return;
        }
        LastAttacker = null;
        currentHp = 0f;
        Die();
    }

    public void AddBarrier(float amount, float duration)
    {
        if (!isInitialized || isDead || amount <= 0f || duration <= 0f) return;
        // A larger grant replaces the amount and the ratio base; a smaller one only extends the
        // time, for example 20 left plus a grant of 15 keeps 20.
        if (amount >= barrierAmount)
        {
            barrierAmount = amount;
            barrierMaxAmount = amount;
        }
        barrierTimer = Mathf.Max(barrierTimer, duration);
    }

    /// <summary>
    /// Removes without dying: no death events, no body, and the unit is destroyed immediately.
    /// </summary>
    public void Remove()
    {
        if (!isInitialized || isDead)
        {
            return;
        }
        // Setting isDead before anything else makes a second call return at the guard above.
        isDead = true; // 2回目の撤去を呼ばせない
        UnitRegistry.Unregister(this);
        Debug.Log($"[ユニット] {name} を撤去しました", this);
        GameEvents.RaiseUnitRemoved(this);
        Destroy(gameObject);
    }

    /// <summary>倒しても見た目を残す(死んだ構成員が死体として残ってゾンビになる因果鎖)</summary>
    public void LeaveBodyOnDeath() => leavesBody = true;

    /// <summary>残しておいた死体を片付ける(ゾンビに襲われた獣人の死体で、ゾンビ化する時)</summary>
    public void ClearBody()
    {
        // Only a dead unit that kept its body can be cleared; a living unit is left alone.
        if (!isDead)
        {
            return;
        }
        Destroy(gameObject);
    }

    /// <summary>
    /// 無効になった時に登録を外す(倒れずに消えたユニットを、ほかのユニットが狙い続けないように)
    /// </summary>
    private void OnDisable()
    {
        // Also runs on Destroy, so unregistering here covers units that vanish without Die or
        // Remove.
        UnitRegistry.Unregister(this);
    }

    private void Update()
    {
        if (!isInitialized || isDead)
        {
            return; // 準備前か、倒れたあとは何もしない
        }

        // Both timers may go below zero; TryStartAttack and the search reset them instead of
        // adding to them.
        attackTimer -= Time.deltaTime;
        searchTimer -= Time.deltaTime;
        // Timed effects count down before the stun check, so a stun can expire while the unit is
        // stunned.
        UpdateTemporaryEffects();
        UpdateConcealment();

        if (stunTimer > 0f) return;

        // Target and barricade are refreshed only every targetSearchInterval seconds and kept in
        // between, so a target that dies is dropped by IsInRange until the next search.
        if (searchTimer <= 0f)
        {
            searchTimer = targetSearchInterval;
            currentTarget = FindNearestOpponent();
            // Only enemies look for barricades, within their current range.
            currentBarricade = faction == Faction.Enemy
                ? SkillBarricade.FindNearestInRange(transform.position, EffectiveRange)
                : null;
        }

        // A unit in range always has priority over barricades and objectives.
        if (currentTargetVisible && IsInRange(currentTarget))
        {
            AttackUnit(currentTarget);
        }
        else if (faction == Faction.Ally)
        {
            // 味方は、射程内に相手がいなければその場で待つ
        }
        else if (currentBarricade != null && currentBarricade.IsStanding)
        {
            AttackBarricade(currentBarricade);
        }
        else
        {
            ActOnObjective();
        }
    }

    /// <summary>敵がトンネル(地下)に入ったか出たかを見て、狙われるかどうかを切り替える</summary>
    private void UpdateConcealment()
    {
        // Only enemies can hide, and only on maps that have terrain height data.
        if (faction != Faction.Enemy || MapTerrainHeight.Current == null)
        {
            return;
        }

        concealCheckTimer -= Time.deltaTime;
        if (concealCheckTimer > 0f)
        {
            return;
        }
        concealCheckTimer = ConcealCheckInterval;

        // The registry decides whether the change takes effect; isConcealed flips only when
        // Conceal or Reveal reports a change.
        bool underground = MapTerrainHeight.IsUnderground(transform.position);
        if (underground == isConcealed)
        {
            return;
        }

        bool changed = underground ? UnitRegistry.Conceal(this) : UnitRegistry.Reveal(this);
        if (changed)
        {
            isConcealed = underground;
            Debug.Log($"[ユニット] {name} が" + (underground ? "トンネルに入りました(狙われません)" : "トンネルから出ました"), this);
            GameEvents.RaiseUnitConcealmentChanged(this, underground);
        }
    }

    /// <summary>
    /// Each multiplier goes back to 1 on the frame its timer first reaches zero or below.
    /// </summary>
    private void UpdateTemporaryEffects()
    {
        if (tempAttackIntervalTimer > 0f)
        {
            tempAttackIntervalTimer -= Time.deltaTime;
            if (tempAttackIntervalTimer <= 0f)
                tempAttackIntervalMultiplier = 1f;
        }

        if (tempAttackTimer > 0f)
        {
            tempAttackTimer -= Time.deltaTime;
            if (tempAttackTimer <= 0f) tempAttackMultiplier = 1f;
        }

        if (tempMoveSpeedTimer > 0f)
        {
            tempMoveSpeedTimer -= Time.deltaTime;
            if (tempMoveSpeedTimer <= 0f)
                tempMoveSpeedMultiplier = 1f;
        }

        if (tempAttackIntervalPenaltyTimer > 0f)
        {
            tempAttackIntervalPenaltyTimer -= Time.deltaTime;
            if (tempAttackIntervalPenaltyTimer <= 0f)
                tempAttackIntervalPenalty = 1f;
        }

        if (tempDamageTakenTimer > 0f)
        {
            tempDamageTakenTimer -= Time.deltaTime;
            if (tempDamageTakenTimer <= 0f)
                tempDamageTakenMultiplier = 1f;
        }

        // Plain countdowns: the state lasts while the timer is above zero, so nothing needs
        // resetting.
        if (attackDisableTimer > 0f)
            attackDisableTimer -= Time.deltaTime;
        if (castPauseTimer > 0f)
            castPauseTimer -= Time.deltaTime;
        if (stunTimer > 0f)
            stunTimer -= Time.deltaTime;

        if (vulnerabilityTimer > 0f)
        {
            vulnerabilityTimer -= Time.deltaTime;
            if (vulnerabilityTimer <= 0f) vulnerabilityMultiplier = 1f;
        }

        if (barrierTimer > 0f)
        {
            barrierTimer -= Time.deltaTime;
            // An expired barrier is emptied, not just hidden.
            if (barrierTimer <= 0f) barrierAmount = 0f;
        }
    }

    /// <summary>
    /// Run-wide buffs apply only to the ally form; every other form uses 1.
    /// </summary>
    private float RunAttackScale => form == UnitForm.Ally ? RunBuffs.AttackMultiplier : 1f;
    private float RunIntervalScale => form == UnitForm.Ally ? RunBuffs.AttackIntervalMultiplier : 1f;
    /// <summary>
    /// Weather affects only ally range, on top of the run buff.
    /// </summary>
    private float RunRangeScale => form == UnitForm.Ally ? RunBuffs.RangeMultiplier * WeatherRangeModifier.AllyMultiplier : 1f;

    /// <summary>
    /// All factors multiply, for example base 10 × meta 1.2 × run 1.1 × temporary 1.5 gives 19.8.
    /// </summary>
    private float EffectiveAttack => stats.Attack * attackMultiplier * RunAttackScale * tempAttackMultiplier;
    /// <summary>
    /// A lower value means faster attacks; boosts and penalties multiply in together, for example 2
    /// × 0.5 × 1.5 gives 1.5 seconds.
    /// </summary>
    private float EffectiveAttackInterval => stats.AttackInterval * attackIntervalMultiplier * RunIntervalScale * tempAttackIntervalMultiplier * tempAttackIntervalPenalty;
    private float EffectiveRange => stats.Range * rangeMultiplier * RunRangeScale;
    public float AttackRange => EffectiveRange;
    public float CurrentAttack => EffectiveAttack;
    public float CurrentAttackInterval => EffectiveAttackInterval;
    public float SkillPowerMultiplier => skillPowerMultiplier;
    public float SkillCooldownMultiplier => skillCooldownMultiplier;
    public int SkillExtraCount => skillExtraCount;
    public bool IsCasting => castPauseTimer > 0f;
    public bool IsStunned => stunTimer > 0f;
    public bool IsMarked => vulnerabilityTimer > 0f;
    /// <summary>
    /// Safe to read before Initialize, returning 0.
    /// </summary>
    public float MaxHp => stats == null ? 0f : stats.MaxHp;
    /// <summary>
    /// Move speed only uses the temporary slow or haste factor, with no upgrades or run buffs.
    /// </summary>
    private float EffectiveMoveSpeed => stats.MoveSpeed * tempMoveSpeedMultiplier;

    /// <summary>スキルを持つなら(味方のスキル / ボスのスキル)、スキルの実行役を付ける</summary>
    private void SetupSkill(UnitData unitData, UnitForm unitForm)
    {
        // Allies use the ally skill and bosses only get the boss skill when their data is
        // BossData; other forms get no skill component.
        UnitSkillData skill = null;
        if (unitForm == UnitForm.Ally)
        {
            skill = unitData.AllySkill;
        }
        else if (unitForm == UnitForm.Boss && unitData is BossData boss)
        {
            skill = boss.BossSkill;
        }

        // Limit break is read only for units that have a skill, and before the runner is added so
        // the runner can read the new skill multipliers.
        if (skill == null) return;
        ApplyLimitBreak(unitData, unitForm);
        gameObject.AddComponent<UnitSkillRunner>().Setup(this, skill);
    }

    /// <summary>
    /// Applies only to the ally form with BossData and a LimitBreak config; all other cases keep
    /// skill multipliers at 1 and no extra count.
    /// </summary>
    private void ApplyLimitBreak(UnitData unitData, UnitForm unitForm)
    {
        LimitBreakConfig limitBreak = metaUpgradeData != null ? metaUpgradeData.LimitBreak : null;
        if (unitForm != UnitForm.Ally || unitData is not BossData || limitBreak == null)
            return;

        // No recorded breaks means no change to the skill values.
        int breakCount = LimitBreakService.GetBreakCount(unitData.Id);
        if (breakCount <= 0)
            return;

        skillPowerMultiplier = limitBreak.GetSkillPowerMultiplier(breakCount);
        skillCooldownMultiplier = limitBreak.GetSkillCooldownMultiplier(breakCount);
        skillExtraCount = limitBreak.GetSkillExtraCount(breakCount);
        Debug.Log(
            $"[限界突破] {name} のスキルに反映:{breakCount}段階" +
            $"(効果 x{skillPowerMultiplier:F2}、" +
            $"クールタイム x{skillCooldownMultiplier:F2}、数 +{skillExtraCount})",
            this);
    }

    /// <summary>敵固有能力(反撃/盾)の仕掛け込み</summary>
    void SetupEnemyAbility(UnitData unitData, UnitForm unitForm)
    {
        // Only the normal enemy form gets an ability; defected allies and bosses do not.
        if (unitForm != UnitForm.NormalEnemy || unitData.EnemyAbility == null)
            return;
        gameObject.AddComponent<EnemyAbilityRunner>().Setup(this, unitData.EnemyAbility);
        // A shield sets the front guard values used by TakeDamage, for example a 60 degree angle
        // gives a cosine of 0.5, covering attackers up to 60 degrees either side of facing.
        if (unitData.EnemyAbility.Type == EnemyAbilityType.Shield)
        {
            frontGuardMultiplier = unitData.EnemyAbility.FrontDamageMultiplier;
            frontGuardCos = Mathf.Cos(unitData.EnemyAbility.FrontGuardAngle * Mathf.Deg2Rad);
        }
    }

    /// <summary>攻撃者が正面にいるか</summary>
    bool IsInFrontGuard(Unit attacker)
    {
        // Height is ignored, and an attacker on the same spot counts as in front.
        Vector3 toAttacker = attacker.transform.position - transform.position;
        toAttacker.y = 0f;
        if (toAttacker.sqrMagnitude < 0.0001f)
            return true;
        return Vector3.Dot(facingDirection, toAttacker.normalized) >= frontGuardCos;
    }

    /// <summary>
    /// Ignores near-zero directions so reaching a point does not reset the facing.
    /// </summary>
    void Face(Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.000001f)
        {
            facingDirection = direction.normalized;
        }
    }

    /// <summary>
    /// メタ強化を強さに反映する(味方だけ)
    /// </summary>
    private void ApplyMetaUpgrades(UnitData unitData, UnitForm unitForm)
    {
        // Reads the form field, which Initialize has already set before this call.
        if (form != UnitForm.Ally)
        {
            return;
        }

        if (metaUpgradeData == null)
        {
            // 設定漏れで強化が黙って反映されないのを、警告で知らせる
            Debug.LogWarning($"[Unit] {name}: Meta Upgrade Data が未設定のため、メタ強化を反映しません(Unit プレハブに設定してください)。", this);
            return;
        }

        // Upgrade levels are looked up by unit id in the save data; no entry keeps all multipliers
        // at 1.
        UnitUpgradeEntry entry = SaveManager.Data.FindUpgrade(unitData.Id);
        if (entry == null)
        {
            return; // 強化の記録が無いなら、基本の強さのまま
        }

        // 乗算して使う(基本値は変えない)
        attackMultiplier = metaUpgradeData.GetAttackMultiplier(entry.AttackLevel);
        attackIntervalMultiplier = metaUpgradeData.GetAttackIntervalMultiplier(entry.AttackSpeedLevel);
        rangeMultiplier = metaUpgradeData.GetRangeMultiplier(entry.RangeLevel);

        Debug.Log(
            $"[強化] {name} に反映:攻撃力 x{attackMultiplier:F2}(Lv{entry.AttackLevel})、" +
            $"攻撃間隔 x{attackIntervalMultiplier:F2}(Lv{entry.AttackSpeedLevel})、" +
            $"射程 x{rangeMultiplier:F2}(Lv{entry.RangeLevel})",
            this);
    }

    /// <summary>装備した武器の補正を反映する(武器を装備できる味方だけ)</summary>
    private void ApplyWeapon(UnitData unitData, UnitForm unitForm)
    {
        // Only allies whose data allows a weapon get one.
        if (unitForm != UnitForm.Ally || !unitData.CanEquipWeapon)
        {
            return;
        }

        ItemCatalog itemCatalog = RunState.ItemCatalog;
        if (!WeaponEquipService.TryGetEquipped(unitData.Id, out WeaponInstance equipped))
        {
            return;
        }

        // With an equipped weapon but no catalog the multipliers are kept as they are.
        if (itemCatalog == null)
        {
            // 武器があるのにカタログが無い = 読めないのを黙って無視しない
            Debug.LogWarning($"[武器] {name}: レイドのアイテムのカタログが無いので、装備した武器を反映しません(レイド以外から始めた時など)。", this);
            return;
        }

        WeaponEquipService.GetMultipliers(
            unitData.Id,
            itemCatalog,
            out float attackMul,
            out float intervalMul,
            out float rangeMul);

        // Weapon factors multiply onto the meta upgrade factors, for example 1.2 × 1.1 gives 1.32
        // attack.
        attackMultiplier *= attackMul;
        attackIntervalMultiplier *= intervalMul;
        rangeMultiplier *= rangeMul;
        Debug.Log(
            $"[武器] {name} に反映:攻撃力 x{attackMul:F2}、攻撃間隔 x{intervalMul:F2}、射程 x{rangeMul:F2}" +
            $"({equipped.ToLogString()})",
            this);
    }

    /// <summary>ユニットの形態に合わせて、ユニットデータのステータスを選ぶ</summary>
    private static bool TrySelectStats(UnitData unitData, UnitForm unitForm, out UnitStats result)
    {
        // Failure cases break out of the switch and fall through to the false return with null
        // stats.
        switch (unitForm)
        {
            case UnitForm.Ally:
                result = unitData.AllyStats;
                return true;

            case UnitForm.NormalEnemy:
                result = unitData.EnemyStats;
                return true;

            case UnitForm.DefectedAlly:
                GameBalanceConfig balance = GameEvents.CurrentConfig;
                if (balance == null)
                {
                    // 必要な設定が無いのは黙って素通りせず、エラーにする
                    Debug.LogError($"[Unit] GameBalanceConfig が渡されていないため、敵化した味方を出せません。");
                    break;
                }

                // A defected ally is built from its ally stats with one scaling factor from the
                // balance config.
                result = unitData.AllyStats.ScaledCopy(balance.DefectedStatMultiplier);
                return true;

            case UnitForm.Boss:
                // ボス用のステータスが無ければ、エラーにして出さない
                if (unitData is BossData bossData && bossData.BossStats != null)
                {
                    result = bossData.BossStats;
                    return true;
                }

                Debug.LogError($"[Unit] Boss として出すには、BossData(と、その Boss Stats)が必要です。");
                break;
        }

        result = null;
        return false;
    }

    /// <summary>
    /// 自分の相手のユニットを探す
    ///   味方 → 敵ユニット / 敵 → 味方ユニット
    /// 見通しを使うマップでは、見えない相手より、射程内で見える相手を選ぶ
    /// </summary>
    private Unit FindNearestOpponent()
    {
        // Pass one finds the nearest living opponent on the ground plane, ignoring sight.
        IReadOnlyList<Unit> opponents = UnitRegistry.GetOpponents(faction);

        Unit result = null;
        float best = float.MaxValue;
        for (int i = 0; i < opponents.Count; i++)
        {
            Unit candidate = opponents[i];
            if (candidate == null || candidate.isDead)
            {
                continue;
            }

            float distance = PlanarDistance(candidate.transform.position);
            if (distance < best)
            {
                best = distance;
                result = candidate;
            }
        }

        // Without line of sight rules, the nearest opponent is used as is and counts as visible.
        currentTargetVisible = true;
        if (result == null || !MapTerrainHeight.UsesLineOfSight)
            return result;

        // The nearest opponent wins if it is in range and visible.
        if (IsInRange(result) && MapTerrainHeight.HasLineOfSight(transform.position, result.transform.position))
            return result;

        // Otherwise pass two looks for the nearest other opponent that is both in range and
        // visible.
        Unit visibleTarget = null;
        float bestVisible = float.MaxValue;
        for (int i = 0; i < opponents.Count; i++)
        {
            Unit candidate = opponents[i];
            if (candidate == null || candidate.isDead || candidate == result)
                continue;
            float distance = PlanarDistance(candidate.transform.position);
            if (distance < bestVisible && IsInRange(candidate) && MapTerrainHeight.HasLineOfSight(transform.position, candidate.transform.position))
            {
                bestVisible = distance;
                visibleTarget = candidate;
            }
        }
        if (visibleTarget != null)
            return visibleTarget;

        // Falling back to the nearest one: if it is out of range it stays visible so enemies can
        // still be chosen by it, but if it is in range and hidden, visibility is false so Update
        // will not attack it.
        currentTargetVisible = !IsInRange(result);
        return result;
    }

    /// <summary>
    /// Dead targets count as out of range, so a cached target that died stops being attacked before
    /// the next search.
    /// </summary>
    private bool IsInRange(Unit target)
    {
        return target != null && !target.isDead && PlanarDistance(target.transform.position) <= EffectiveRange;
    }

    /// <summary>
    /// 相手のユニットがいない時の行動。目標の基地/本拠地へ道に沿って進み、
    /// 基地に守り手がいればそれを先に攻撃し、射程に入ったら基地/本拠地を攻撃する。
    /// </summary>
    private void ActOnObjective()
    {
        // A base that is already occupied is not a target; the headquarters branch runs only when
        // there is no live base objective.
        if (targetBase != null && !targetBase.IsOccupied)
        {
            // While route waypoints remain, the unit only walks and does not attack this frame.
            if (FollowRoute())
                return;

            // Living units at the base are fought first, walking straight toward them when out of
            // range.
            Unit defender = targetBase.FindNearestLivingUnit(transform.position);
            if (defender != null)
            {
                if (IsInRange(defender))
                    AttackUnit(defender);
                else
                    MoveToward(defender.transform.position);
                return;
            }

            Vector3 attackPoint = targetBase.AttackPoint;
            // The base radius is subtracted, for example 8 units away, radius 3 and range 5 gives
            // 5, which is in range.
            if (PlanarDistance(attackPoint) - targetBase.AttackRadius <= EffectiveRange)
            {
                if (TryStartAttack())
                {
                    NotifyAttack(attackPoint);
                    if (UsesRocket)
                    {
                        // The base and damage are copied now; on impact the damage is dealt only
                        // if that base still exists and is still unoccupied.
                        DefenseBase shotBase = targetBase;
                        int baseDamage = AttackAsInt();
                        LaunchRocket(null, attackPoint, baseDamage, () =>
                        {
                            if (shotBase != null && !shotBase.IsOccupied)
                                shotBase.TakeDamage(baseDamage);
                        });
                    }
                    else
                    {
                        // Base and headquarters damage are whole numbers, at least 1.
                        targetBase.TakeDamage(AttackAsInt());
                    }
                }
            }
            else
            {
                MoveToward(attackPoint);
            }
        }
        else if (targetHeadquarters != null && !targetHeadquarters.IsDestroyed)
        {
            // Same order as the base branch: route first, then attack when the attack point is
            // within range plus radius.
            if (FollowRoute())
                return;

            Vector3 attackPoint = targetHeadquarters.AttackPoint;
            if (PlanarDistance(attackPoint) - targetHeadquarters.AttackRadius <= EffectiveRange)
            {
                if (TryStartAttack())
                {
                    NotifyAttack(attackPoint);
                    int damage = AttackAsInt();
                    if (bounty != null)
                    {
                        // A bounty enemy multiplies its headquarters damage, for example 7 × 1.5
                        // rounds to 10 (never below 1).
                        damage = Mathf.Max(1, Mathf.RoundToInt(damage * bounty.BountyHqDamageMultiplier));
                        if (!bountyHitHeadquarters)
                        {
                            bountyHitHeadquarters = true;
                            GameEvents.RaiseRunBountyHitHeadquarters(this);
                        }
                    }
                    if (UsesRocket)
                    {
                        Headquarters shotHeadquarters = targetHeadquarters;
                        int hqDamage = damage;
                        LaunchRocket(null, attackPoint, hqDamage, () =>
                        {
                            if (shotHeadquarters != null && !shotHeadquarters.IsDestroyed)
                                shotHeadquarters.TakeDamage(hqDamage);
                        });
                    }
                    else
                    {
                        targetHeadquarters.TakeDamage(damage);
                    }
                }
            }
            else
            {
                MoveToward(attackPoint);
            }
        }
    }

    /// <summary>相手のユニットを攻撃する</summary>
    private void AttackUnit(Unit target)
    {
        // Does nothing while the attack cooldown, disable or cast pause is running.
        if (!TryStartAttack())
            return;

        NotifyAttack(target.transform.position);
        if (UsesRocket)
        {
            // The rocket carries the target unit and the damage captured at fire time.
            LaunchRocket(target, target.transform.position, EffectiveAttack, null);
        }
        else
        {
            // Passing this unit as the attacker lets front guard and LastAttacker work on the
            // target.
            target.TakeDamage(EffectiveAttack, this);
        }
    }

    /// <summary>
    /// Units without data or with another shot style hit instantly.
    /// </summary>
    private bool UsesRocket => data != null && data.ShotStyle == UnitShotStyle.Rocket;

    /// <summary>
    /// The rocket object is created at the impact point and handed its settings through
    /// UnitRocketShot.Setup.
    /// </summary>
    private void LaunchRocket(Unit targetUnit, Vector3 impactPoint, float damage, Action onImpact)
    {
        GameObject rocket = new GameObject("Rocket_" + name);
        rocket.transform.position = impactPoint;
        UnitRocketShot shot = rocket.AddComponent<UnitRocketShot>();
        shot.Setup(this, targetUnit, impactPoint, damage, data.Rocket, onImpact);
    }

    /// <summary>
    /// Barricade damage is not rounded, unlike base and headquarters damage.
    /// </summary>
    private void AttackBarricade(SkillBarricade barricade)
    {
        if (!TryStartAttack())
            return;

        NotifyAttack(barricade.AimPoint);
        if (UsesRocket)
        {
            float damage = EffectiveAttack;
            // On impact the damage is applied only if the barricade still exists and is standing.
            LaunchRocket(null, barricade.AimPoint, damage, () =>
            {
                if (barricade != null && barricade.IsStanding)
                    barricade.TakeDamage(damage);
            });
        }
        else
            barricade.TakeDamage(EffectiveAttack);
    }

    /// <summary>
    /// The cooldown restarts only when an attack actually starts, and is set rather than added, so
    /// time spent waiting past zero is not carried over.
    /// </summary>
    private bool TryStartAttack()
    {
        if (attackDisableTimer > 0f) return false;
        if (castPauseTimer > 0f) return false;
        if (attackTimer > 0f)
            return false;

        attackTimer = EffectiveAttackInterval;
        return true;
    }

    private int AttackAsInt()
    {
        // Rounds and keeps at least 1, for example an attack of 0.4 still deals 1.
        return Mathf.Max(1, Mathf.RoundToInt(EffectiveAttack));
    }

    /// <summary>指定した位置に向かって動く(高さは見ない)</summary>
    private void MoveToward(Vector3 destination)
    {
        // Keeps the unit's own height and moves at most speed × frame time, so it never
        // overshoots.
        Vector3 current = transform.position;
        Vector3 target = new Vector3(destination.x, current.y, destination.z);
        Face(target - current);
        transform.position = Vector3.MoveTowards(current, target, EffectiveMoveSpeed * Time.deltaTime);
    }

    /// <summary>
    /// 道筋に沿って進む。
    /// 道筋は、目標が変わった時か、道(<see cref="RoadNetwork"/>)の版が変わった時に
    /// <see cref="EnemyRoute"/> で作り直す。
    /// 道筋が無いか、終点に着いた時は false を返す(呼び出し側が直線で進む)。
    /// </summary>
    private bool FollowRoute()
    {
        // The route is rebuilt when the road version changes, but only if a route already existed;
        // the first route comes from SetTarget marking it dirty.
        RoadNetwork roads = RoadNetwork.Current;
        if (roads != null && roads.Version != routeNetworkVersion)
        {
            routeNetworkVersion = roads.Version;
            if (route.Count > 0)
            {
                // 戦闘中にプレイヤーが置いた/外した道を拾えるように
                isRouteDirty = true;
            }
        }

        if (isRouteDirty)
        {
            isRouteDirty = false;
            // A rebuilt route starts from the unit's current position at waypoint 0.
            routeIndex = 0;

            EnemyRoute.Build(transform.position, targetBase, targetHeadquarters, route);
        }

        // With no waypoints or all reached, the caller falls back to walking straight at the
        // objective.
        if (routeIndex >= route.Count)
        {
            return false;
        }

        Vector3 target = route[routeIndex];
        Face(target - transform.position);
        transform.position = Vector3.MoveTowards(transform.position, target, EffectiveMoveSpeed * Time.deltaTime);

        // A waypoint counts as reached within 0.01 units, then the next one is taken on the
        // following frame.
        if ((transform.position - target).sqrMagnitude < 0.0001f)
        {
            routeIndex++;
        }
        return true;
    }

    /// <summary>高さを見ない距離(相手のユニットも相手の基地も、同じ考え方ではかる)</summary>
    private float PlanarDistance(Vector3 position)
    {
        // Height is ignored, for example a point at (3, 10, 4) from the origin is 5 away.
        float dx = position.x - transform.position.x;
        float dz = position.z - transform.position.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>攻撃したことを演出側へ通知する(デバッグ用の線も描く)</summary>
    private void NotifyAttack(Vector3 targetPosition)
    {
        // The unit turns to face the aimed point on every attack, which also sets the direction
        // used by front guard.
        DrawAttackLine(targetPosition);
        Face(targetPosition - transform.position);

        Attacked?.Invoke(targetPosition);
        GameEvents.RaiseUnitAttacked(this);
        GameEvents.RaiseUnitShotFired(this, targetPosition);
    }

    /// <summary>Scene ビューで攻撃を確認するための、デバッグ用の線</summary>
    private void DrawAttackLine(Vector3 targetPosition)
    {
        // Drawn one unit above both points for 0.1 seconds in the Scene view.
        Debug.DrawLine(transform.position + Vector3.up, targetPosition + Vector3.up, GetBodyColor(), 0.1f);
    }

    /// <summary>倒れた時(戦場から消して、演出側と見た目にも知らせる)</summary>
    private void Die()
    {
        // isDead and unregistering come before the events, so listeners already see the unit as
        // dead and no longer found by searches.
        isDead = true;
        UnitRegistry.Unregister(this);
        Debug.Log($"[ユニット] {name} が倒れました", this);
        GameEvents.RaiseUnitDied(this);
        Died?.Invoke();
        // A unit that leaves a body stays in the scene until ClearBody destroys it.
        if (!leavesBody)
        {
            Destroy(gameObject);
        }
        // 残す時は見た目を残し、ClearBody で片付ける
    }

    /// <summary>
    /// Normal enemies and any other form use the enemy color.
    /// </summary>
    private Color GetBodyColor()
    {
        switch (form)
        {
            case UnitForm.Ally:         return allyColor;
            case UnitForm.DefectedAlly: return defectedColor;
            case UnitForm.Boss:         return bossColor;
            default:                    return enemyColor;
        }
    }
}
