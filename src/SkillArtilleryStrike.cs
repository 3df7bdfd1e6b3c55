/*
 * Runs an artillery strike as a summoned object. After Setup, each Update launches shells on a
 * timer toward the target area and counts down each shell's fall time. When a shell's time runs
 * out, it damages nearby opponents. Once every shell has been fired and has landed, a smoke phase
 * starts that slows opponents inside the whole radius until it runs out, and then the object
 * despawns. Shells in flight live in three index-aligned lists (point, remaining fall time,
 * warning ring handle). Hit and damage totals build up across impacts and are logged when the
 * smoke starts.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 砲撃要請:範囲内のランダムな地点へ続けざまに砲撃。着弾後は煙幕が残る。
/// 煙幕の中の敵は足止めされる。
/// </summary>
public class SkillArtilleryStrike : SkillSummon
{
    /// <summary>
    /// The smoke slow is reapplied at most once per this many seconds while the smoke lasts.
    /// </summary>
    const float SmokeTickInterval = 0.5f;

    static readonly Color ShellWarningColor = new Color(1f, 0.25f, 0.15f, 1f);
    static readonly Color ShellGlowColor = new Color(1f, 0.75f, 0.4f, 1f);
    static readonly Color SmokeAreaColor = new Color(0.75f, 0.75f, 0.75f, 0.6f);

    UnitSkillArtillerySettings settings;
    Faction faction;
    Vector3 center;
    float radius;
    float power;
    Color color;

    int shellsFired;
    int shellCount;
    float fireTimer;

    bool smokeStarted;
    float smokeTimer;
    float smokeTickTimer;

    // 集計(バランス調整用)
    int totalHits;
    float totalDamage;

    bool isDespawned;

    /// <summary>
    /// These three lists move in step, so entry i is one shell in flight. FireShells adds to all
    /// three together, and LandShells and Despawn remove from all three together, so their counts
    /// stay equal.
    /// </summary>
    readonly List<Vector3> pendingPoints = new List<Vector3>();
    readonly List<float> pendingTimes = new List<float>();
    readonly List<int> pendingWarnings = new List<int>();
    /// <summary>
    /// A buffer reused by CollectWithin for both shell impacts and smoke ticks.
    /// </summary>
    readonly List<Unit> hits = new List<Unit>();

    public void Setup(Unit owner, UnitSkillData skill, Vector3 targetCenter, float shellPower)
    {
        settings = skill.Artillery;
        // The final shell count comes from AddExtraCount applied to the configured count for this
        // owner.
        shellCount = UnitSkillData.AddExtraCount(settings.ShellCount, owner);
        faction = owner.Faction;
        center = targetCenter;
        radius = skill.Radius;
        power = shellPower;
        color = skill.EffectColor;
        // Starting at zero makes the first FireShells call launch a shell on the very first
        // Update.
        fireTimer = 0f;
        RegisterSummon(owner, skill);
    }

    void Update()
    {
        // Settings stay null until Setup runs, so the object does nothing before that.
        if (isDespawned || settings == null) return;
        if (IsOwnerGone)
        {
            Despawn(true);
            return;
        }

        float dt = Time.deltaTime;
        FireShells(dt);
        LandShells(dt);

        // The smoke waits until the last shell has landed, which is at least FallTime after the
        // final launch.
        if (shellsFired >= shellCount && pendingPoints.Count == 0)
        {
            if (!smokeStarted) StartSmoke();
            UpdateSmoke(dt);
        }
    }

    // 着弾まで間を置いて順番に撃ち出す(一斉には炸裂しない)
    void FireShells(float dt)
    {
        fireTimer -= dt;
        // The while loop lets several shells launch in one long frame. Adding the interval to
        // fireTimer, rather than resetting it, keeps the cadence. Example with interval 0.2 and dt
        // 0.5: the timer goes to -0.5, shells fire at -0.5, -0.3 and -0.1, and it stops at 0.1.
        while (shellsFired < shellCount && fireTimer <= 0f)
        {
            // 初弾は中心へ、以降は範囲内へばらける
            Vector3 point = center;
            if (shellsFired > 0)
            {
                // The scatter radius is shrunk by half a shell radius and clamped at zero.
                // Example: radius 6 with ShellRadius 2 gives offsets up to 5 from the center.
                float spread = Mathf.Max(0f, radius - settings.ShellRadius * 0.5f);
                Vector2 offset = Random.insideUnitCircle * spread;
                point += new Vector3(offset.x, 0f, offset.y);
            }

            // The value -1 stands for "no ring" when no effects object exists. It is stored so
            // that Impact and Despawn can hand it to HideRing.
            int warning = -1;
            var fx = UnitSkillFx.Current;
            if (fx != null)
            {
                warning = fx.ShowArea(point, settings.ShellRadius, ShellWarningColor, settings.FallTime, true, true);
                fx.PlayFallingShell(point, settings.FallTime, ShellGlowColor);
            }

            pendingPoints.Add(point);
            pendingTimes.Add(settings.FallTime);
            pendingWarnings.Add(warning);
            shellsFired++;
            fireTimer += settings.ShellInterval;
        }
    }

    void LandShells(float dt)
    {
        // The loop walks backwards so that RemoveAt does not shift entries it has not visited yet.
        for (int i = pendingPoints.Count - 1; i >= 0; i--)
        {
            pendingTimes[i] -= dt;
            if (pendingTimes[i] > 0f) continue;

            Vector3 point = pendingPoints[i];
            int warning = pendingWarnings[i];
            pendingPoints.RemoveAt(i);
            pendingTimes.RemoveAt(i);
            pendingWarnings.RemoveAt(i);
            Impact(point, warning);
        }
    }

    void Impact(Vector3 point, int warning)
    {
        var opponents = UnitRegistry.GetOpponents(faction);
        SkillTargeting.CollectWithin(opponents, point, settings.ShellRadius, hits);
        int applied = SkillTally.HitAll(Skill, hits, power);
        totalHits += applied;
        // Example: a shell that hits 3 opponents at power 40 adds 3 to totalHits and 120 to
        // totalDamage.
        totalDamage += applied * power;

        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.HideRing(warning);
            fx.PlayExplosion(point, settings.ShellRadius);
            fx.PlayBurst(point, settings.ShellRadius, color);
        }
        UnitSkillFx.Shake(settings.ShakeStrength, 0.2f);
        GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);
    }

    void StartSmoke()
    {
        smokeStarted = true;
        Debug.Log($"[スキル] {(Owner != null ? Owner.name : "?")} の砲撃要請:" +
                  $"{shellsFired}発、のべ{totalHits}体に命中、" +
                  $"合計ダメージ {totalDamage:F0}(1発 {power:F0})", this);

        // With no smoke configured, the strike ends right after the last impact.
        if (settings.SmokeDuration <= 0f)
        {
            Despawn(false);
            return;
        }

        smokeTimer = settings.SmokeDuration;
        // A zero tick timer makes the first UpdateSmoke call slow the opponents at once.
        smokeTickTimer = 0f;
        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // 煙幕の広がりは地面の円で見せる
            fx.StartSmoke(center, radius, settings.SmokeDuration);
            fx.ShowArea(center, radius, SmokeAreaColor, settings.SmokeDuration, true, false);
        }
    }

    void UpdateSmoke(float dt)
    {
        // StartSmoke can despawn in the same frame, just before Update calls this method, so the
        // method stops here in that case.
        if (isDespawned) return;
        smokeTimer -= dt;
        if (smokeTimer <= 0f)
        {
            Despawn(false);
            return;
        }

        smokeTickTimer -= dt;
        if (smokeTickTimer > 0f) return;
        smokeTickTimer = SmokeTickInterval;

        var opponents = UnitRegistry.GetOpponents(faction);
        SkillTargeting.CollectWithin(opponents, center, radius, hits);

        for (int i = 0; i < hits.Count; i++)
        {
            var target = hits[i];
            // 煙の中の敵を鈍らせる
            target.ApplySlow(SkillTargeting.ScaleForBoss(target, settings.SmokeSlow,
                settings.BossEffectScale), 0.65f);
        }
    }

    public override void Despawn(bool immediate)
    {
        // A second call does nothing, whether it comes from an owner loss or from the smoke
        // ending.
        if (isDespawned) return;
        isDespawned = true;

        var fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // The warning rings of shells still in flight are hidden before the lists are cleared.
            for (int i = 0; i < pendingWarnings.Count; i++) fx.HideRing(pendingWarnings[i]);
        }
        pendingPoints.Clear();
        pendingTimes.Clear();
        pendingWarnings.Clear();
        Destroy(gameObject);
    }
}
