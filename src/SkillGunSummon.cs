/*
 * Provides the gun loop shared by small shooting summons: a subclass calls SetupGun once, then
 * TickGun every frame. TickGun drops a dead or out-of-range target and, while it has none,
 * searches for the nearest opponent at most every 0.2 s. It counts the cooldown down, passes the
 * aim point to AimAt, and calls Fire when the cooldown is done and IsReadyToFire allows it. Fire
 * plays the shot, applies damage and keeps the shot count and damage total that LogSummary
 * reports.
 */
using UnityEngine;

/// <summary>
/// 撃ち屋の小物(ドローンなど)の共通の身体。近くの敵を見つけて狙い続け、
/// 一発撃っては次の発射まで待つ。的は <see cref="SkillTargeting"/> で
/// <see cref="UnitRegistry"/> に登録された相手陣営から探す。
/// </summary>
public abstract class SkillGunSummon : SkillSummon
{
    /// <summary>標的がいないときに近くの敵を探し直す間隔。</summary>
    private const float SearchInterval = 0.2f;

    /// <summary>撃つのも向くのも、敵の足元ではなく腰の高さを狙う。</summary>
    private const float AimHeight = 1f;

    private Faction ownerFaction;
    private float damagePerShot;
    private float fireInterval;
    private float fireRange;
    private Color shotColor;
    private float fireTimer;
    private float searchTimer;
    private Unit target;

    private int shotCount;
    private float totalDamage;
    private bool summaryLogged;

    protected abstract Vector3 MuzzlePosition { get; }

    protected Unit CurrentTarget { get { return target; } }
    protected Color ShotColor { get { return shotColor; } }

    /// <summary>子の Setup から呼ぶ:陣営・数値・色を受け、最初の発射までは撃ち間隔の半分待たせ、
    /// 召喚として登録する。</summary>
    protected void SetupGun(Unit owner, UnitSkillData skill, float damage, float interval, float range, Color color)
    {
        ownerFaction = owner.Faction;
        // Damage is floored at 0, the interval at 0.05 s and the range at 1. The first shot waits
        // half an interval, for example 0.25 s for a 0.5 s interval.
        damagePerShot = Mathf.Max(0f, damage);
        fireInterval = Mathf.Max(0.05f, interval);
        fireRange = Mathf.Max(1f, range);
        shotColor = color;
        fireTimer = fireInterval * 0.5f;
        RegisterSummon(owner, skill);
    }

    /// <summary>標的がいる間、毎フレーム狙い点を渡して体を向かせる。</summary>
    protected virtual void AimAt(Vector3 point, float deltaTime) { }

    /// <summary>発射の条件。既定ではいつでも撃てる。</summary>
    protected virtual bool IsReadyToFire { get { return true; } }
    protected virtual void OnFired() { }

    /// <summary>索敵+狙い+連射。子は <see cref="AimAt"/> で体の向きを、<see cref="OnFired"/> で
    /// 発射時の演出を足す。標的がいなければ撃たずに待つ。</summary>
    protected void TickGun(float deltaTime)
    {
        if (target != null && !IsTargetValid(target)) { target = null; }

        // The search timer keeps running while a target is held, so after a target is lost the
        // next search usually happens in this same call.
        searchTimer -= deltaTime;
        if (target == null && searchTimer <= 0f)
        {
            searchTimer = SearchInterval;
            target = SkillTargeting.FindNearest(UnitRegistry.GetOpponents(ownerFaction), transform.position, fireRange);
        }

        // The cooldown runs even with no target, so a newly found target can be shot at once.
        if (fireTimer > 0f) { fireTimer -= deltaTime; }
        if (target == null) { return; }

        Vector3 aim = target.transform.position + Vector3.up * AimHeight;
        AimAt(aim, deltaTime);
        if (fireTimer > 0f || !IsReadyToFire) { return; }

        fireTimer = fireInterval;
        Fire(aim);
    }

    /// <summary>撃った数と合計ダメージをログに出す。出すのは1回きり。</summary>
    protected void LogSummary(string label)
    {
        if (summaryLogged) { return; }
        summaryLogged = true;
        string ownerName = Owner != null ? Owner.name : "(いない)";
        Debug.Log(string.Format("[スキル] {0} の{1}:{2}発、合計ダメージ {3:F0}", ownerName, label, shotCount, totalDamage), this);
    }

    /// <summary>狙い中の相手が倒れたか射程の外に出たら、狙いを外す。</summary>
    private bool IsTargetValid(Unit unit)
    {
        // Range uses planar distance, so the shooter's height above the ground does not count.
        return SkillTargeting.IsAlive(unit) && SkillTargeting.PlanarDistance(unit.transform.position, transform.position) <= fireRange;
    }

    private void Fire(Vector3 aim)
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.PlayShot(MuzzlePosition, aim, shotColor, 0.08f, 0.7f);
        }
        SkillTally.Hit(Skill, target, damagePerShot);
        shotCount++;
        totalDamage += damagePerShot;
        GameEvents.RaiseSoundRequested(SoundId.SkillShot);
        OnFired();
    }
}
