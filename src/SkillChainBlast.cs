/*
 * A chain-explosion summon run as a three-stage state machine that shares one countdown timer. The
 * stages are rocket flight, then explosions that hop between opponents every ChainInterval, then a
 * burning floor that ticks damage until fireSeconds pass and the object destroys itself. Each
 * opponent takes explosion damage at most once, through the damaged set, and each unit can be a
 * chain center at most once, through the centers set. Burn ticks ignore the damaged set and hit
 * everyone inside the fire radius. The explosion totals are logged when the fire begins.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 業火の花嫁行列:ロケットが命中地点を起点に、近くの敵へ次々飛び移りながら爆発する。
/// 最後に燃える床がしばらく残る。
/// </summary>
public class SkillChainBlast : SkillSummon
{
    const int StageRocket = 0;   // 飛翔中
    const int StageChain = 1;    // 連鎖爆発
    const int StageFire = 2;     // 燃える床

    /// <summary>
    /// The handle is -1 until BeginFire gets a ring, and FinishDespawn hides it.
    /// </summary>
    int fireRingHandle = -1;
    UnitSkillChainSettings settings;
    Faction ownerFaction;
    float power;
    float burnDamage;
    float fireSeconds;

    int stage;
    /// <summary>
    /// One timer is reused for every stage and is reloaded by each transition.
    /// </summary>
    float timer;                  // 現段階の残り秒
    bool isDespawned;

    // 連鎖の状態
    Vector3 currentPoint;          // 最後に爆発した地点
    /// <summary>
    /// Stays null for the first explosion, because the rocket lands on a point rather than on a
    /// unit.
    /// </summary>
    Unit currentCenter;            // 最後に爆発した中心(重複連鎖の除外に使う)
    int explosionsLeft;            // これから爆発させる回数
    readonly HashSet<Unit> damaged = new HashSet<Unit>();   // 1体につき最大1回
    readonly HashSet<Unit> centers = new HashSet<Unit>();   // 連鎖したことのある中心

    // 集計(バランス調整用)
    int explosionCount;
    int burnTicks;
    float totalDamage;

    readonly List<Unit> hits = new List<Unit>();

    public void Setup(Unit owner, UnitSkillData skill, Vector3 muzzle, Vector3 target, float damage)
    {
        settings = skill.Chain;
        ownerFaction = owner.Faction;
        power = damage;
        // The burn damage is fixed at Setup from the owner's attack at that moment. Example:
        // attack 100, ratio 0.2 and multiplier 1.5 give 30 per tick.
        burnDamage = owner.CurrentAttack * settings.BurnAttackRatio * owner.SkillPowerMultiplier;
        // The fire lasts at least 0.5 s.
        fireSeconds = Mathf.Max(0.5f, skill.Duration); // 時間は床の持続に使う
        currentPoint = target;
        // This count includes the first explosion at the landing point. Example: a ChainCount of 1
        // gives one explosion and then the fire.
        explosionsLeft = UnitSkillData.AddExtraCount(settings.ChainCount, owner);
        stage = StageRocket;
        timer = settings.RocketTime;

        RegisterSummon(owner, skill);
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.PlayProjectile(muzzle, target + Vector3.up * 0.5f, 1.5f,
                settings.RocketTime, settings.FireColor, 0.3f);
            fx.PlayFlash(muzzle, 1.6f, settings.FireColor, 0.12f);
        }
    }

    void Update()
    {
        if (isDespawned || settings == null) return;
        float dt = Time.deltaTime;
        timer -= dt;

        switch (stage)
        {
            case StageRocket:
                if (timer <= 0f)
                {
                    stage = StageChain;
                    // With the timer at zero, the first explosion happens on the next Update
                    // without waiting ChainInterval, because that Update drives the timer below
                    // zero.
                    timer = 0f; // 最初の爆発は即座に起こす
                }
                break;

            case StageChain:
                if (timer <= 0f)
                {
                    StepChain();
                }
                break;

            case StageFire:
                UpdateFire();
                break;
        }
    }

    /// <summary>1段の連鎖:爆発 → 残数があれば近くの次の爆発先へ予告付きで飛ぶ</summary>
    void StepChain()
    {
        Explode(currentPoint);
        explosionsLeft--;

        // The chain ends either when the count runs out or when no valid target remains. The fire
        // then starts at the last explosion point.
        Unit next = explosionsLeft > 0 ? FindNextCenter() : null;
        if (next == null)
        {
            BeginFire();
            return;
        }

        Vector3 nextPoint = next.transform.position;
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // 次の爆発までに紅く光る線で連鎖経路を見せる
            fx.ShowLine(UnitSkillFx.LineStyle.Tracer,
                currentPoint + Vector3.up * 0.8f, nextPoint + Vector3.up * 0.8f,
                0.25f, settings.FireColor, settings.ChainInterval + 0.1f, 0f, 0f);
        }

        // Once recorded here, the unit is never chosen as a hop target again.
        centers.Add(next);
        currentCenter = next;
        currentPoint = nextPoint;
        // The tracer lasts 0.1 s longer than this interval, so it is still visible when the next
        // blast goes off.
        timer = settings.ChainInterval;
    }

    void Explode(Vector3 point)
    {
        var opponents = UnitRegistry.GetOpponents(ownerFaction);
        SkillTargeting.CollectWithin(opponents, point, settings.BlastRadius, hits);

        // 1体につき最大1回:すでに爆発に巻き込まれた敵は除く
        for (int i = hits.Count - 1; i >= 0; i--)
        {
            // HashSet.Add returns false for an opponent that is already damaged, and that opponent
            // is dropped. The loop goes backwards so that RemoveAt keeps the indices valid.
            if (!damaged.Add(hits[i])) hits.RemoveAt(i);
        }
        int applied = SkillTally.HitAll(Skill, hits, power);
        totalDamage += applied * power;

        explosionCount++;
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.PlayExplosion(point, settings.BlastRadius);
            fx.PlayBurst(point, settings.BlastRadius, settings.FireColor);
        }
        UnitSkillFx.Shake(settings.ShakeStrength, 0.15f);
        GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);
    }

    /// <summary>現在の中心から最も近い「まだ爆発していない中心」へ飛び移る</summary>
    Unit FindNextCenter()
    {
        var opponents = UnitRegistry.GetOpponents(ownerFaction);
        Unit best = null;
        // 飛び移り先は爆発半径の半分より遠く、飛び移り最大距離以内から選ぶ
        float bestDist = settings.ChainRange;

        for (int i = 0; i < opponents.Count; i++)
        {
            var unit = opponents[i];
            // Dead units and the current center are skipped.
            if (!SkillTargeting.IsAlive(unit) || unit == currentCenter) continue;
            if (centers.Contains(unit)) continue;
            float dist = SkillTargeting.PlanarDistance(unit.transform.position, currentPoint);
            if (dist < settings.BlastRadius * 0.5f || dist > bestDist) continue;
            bestDist = dist;
            best = unit;
        }
        return best;
    }

    void BeginFire()
    {
        stage = StageFire;
        timer = fireSeconds;
        burnTicks = 0;

        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.StartFire(currentPoint, settings.FireRadius, fireSeconds);
            fireRingHandle = fx.ShowArea(currentPoint, settings.FireRadius, settings.FireColor, fireSeconds, true, false);
        }
        Debug.Log($"[スキル] 業火の花嫁行列:爆発 {explosionCount}回、合計ダメージ {totalDamage:F0}。" +
                  $"燃える床 {fireSeconds:F0}秒", this);
    }

    void UpdateFire()
    {
        // 経過秒から何発目のダメージを与えるべきかを求める(Update の刻み幅に依存しない)
        int dueTicks = Mathf.FloorToInt((fireSeconds - timer) / settings.BurnInterval);
        // Example: with fireSeconds 5, BurnInterval 1 and timer 2.3, 2.7 s have passed, so 2 ticks
        // are due. A long frame catches up several ticks at once, and no tick falls at time zero.
        while (burnTicks < dueTicks)
        {
            burnTicks++;
            var opponents = UnitRegistry.GetOpponents(ownerFaction);
            SkillTargeting.CollectWithin(opponents, currentPoint, settings.FireRadius, hits);
            SkillTally.HitAll(Skill, hits, burnDamage);
        }

        // The final frame applies any ticks still owed before the object is destroyed.
        if (timer <= 0f) FinishDespawn();
    }

    public override void Despawn(bool immediate)
    {
        // Ignores immediate and ends the skill at once in any stage, with no lingering fire.
        FinishDespawn();
    }

    void FinishDespawn()
    {
        // Guards against a second call, for example a Despawn arriving after the fire has already
        // ended.
        if (isDespawned) return;
        isDespawned = true;
        var fx = UnitSkillFx.Current;
        if (fx != null) fx.HideRing(fireRingHandle);
        Destroy(gameObject);
    }
}
