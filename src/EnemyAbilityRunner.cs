/*
 * Runs one enemy ability during play. Setup stores the owner and data and starts the timer at the
 * initial delay. While the owner lives, Update counts that timer down only in Combat or Boss
 * phases, then tries the ability every 0.2 seconds. A Jammer use disables attacks on the nearest
 * opponents, and a Shield use puts barriers on the nearest units of the same side, both within a
 * planar radius and up to a target cap. Only a use that reaches at least one target restarts the
 * cooldown and raises Activated with the shared target list.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ユニークな敵に付ける「行動」。
///
/// 戦闘の間、時間で行動を起こす。妨害（Jammer）は近くの相手の攻撃を止め、
/// 守り（Shield）は近くの仲間にバリアを張る。
/// </summary>
public class EnemyAbilityRunner : MonoBehaviour
{
    /// <summary>
    /// Spaces out retries once the cooldown is over, so target scans run at most five times a
    /// second.
    /// </summary>
    private const float CheckInterval = 0.2f;

    private Unit unit;
    private EnemyAbilityData ability;
    private float cooldownTimer;
    private float checkTimer;
    /// <summary>
    /// Reused by every scan; Activated listeners get this same list, so its contents change on the
    /// next use.
    /// </summary>
    private readonly List<Unit> targets = new List<Unit>();

    /// <summary>
    /// 行動を実行したあと、効果をかけた相手のリストを渡す。
    /// </summary>
    public event System.Action<IReadOnlyList<Unit>> Activated;

    public EnemyAbilityData Ability => ability;
    public float CooldownRemaining => Mathf.Max(0f, cooldownTimer);

    /// <summary>行動の定義を差し込む。</summary>
    public void Setup(Unit owner, EnemyAbilityData abilityData)
    {
        unit = owner;
        ability = abilityData;
        // Setup must run first; until then unit and ability are null and Update returns early.
        cooldownTimer = abilityData.InitialDelay;
    }

    private void Update()
    {
        if (unit == null || ability == null || unit.IsDead)
        {
            return;
        }
        switch (GameEvents.CurrentPhase)
        {
            case WavePhase.Combat:
            case WavePhase.Boss:
                break;
            default:
                return;
        }

        if (cooldownTimer > 0f)
        {
            cooldownTimer -= Time.deltaTime;
            // The frame that brings the timer to zero still returns, so the first try comes on the
            // next frame, when checkTimer, still zero, lets it through.
            return;
        }

        checkTimer -= Time.deltaTime;
        if (checkTimer > 0f)
        {
            return;
        }
        checkTimer = CheckInterval;

        if (TryActivate())
        {
            cooldownTimer = ability.Cooldown;
        }
    }

    /// <summary>条件が揃わない時は、条件が揃うまで使わない（クールダウンも始めない）。</summary>
    private bool TryActivate()
    {
        switch (ability.Type)
        {
            case EnemyAbilityType.Jammer:
                if (!TryJam())
                {
                    return false;
                }
                break;
            case EnemyAbilityType.Shield:
                if (!TryBarrier())
                {
                    return false;
                }
                break;
            default:
                return false;
        }
        Debug.Log($"[敵の行動] {unit.name} が「{ability.Id}」を使った(相手 {targets.Count} 体)", unit);
        Activated?.Invoke(targets);
        return true;
    }

    /// <summary>範囲の中の相手を近い順に選び、攻撃を止める。</summary>
    private bool TryJam()
    {
        IReadOnlyList<Unit> opponents = UnitRegistry.GetOpponents(unit.Faction);
        Vector3 origin = unit.transform.position;
        targets.Clear();
        // Example: radius 8, cap 3, opponents at 3, 5 and 10 m; the first pass picks 3 m, the
        // second picks 5 m, and the third finds nothing within 8 and stops.
        for (int n = 0; n < ability.MaxTargets; n++)
        {
            Unit nearest = null;
            // Starting the best distance at Radius means only candidates within the radius,
            // inclusive, can ever be chosen.
            float nearestDistance = ability.Radius;
            for (int i = 0; i < opponents.Count; i++)
            {
                Unit candidate = opponents[i];
                // Units already attack-disabled are skipped, so a jam never refreshes an existing
                // disable.
                if (candidate == null || candidate.IsDead || candidate.IsAttackDisabled || targets.Contains(candidate))
                {
                    continue;
                }
                float distance = PlanarDistance(candidate.transform.position, origin);
                if (distance <= nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            if (nearest == null)
            {
                break;
            }
            targets.Add(nearest);
        }
        if (targets.Count == 0)
        {
            return false;
        }
        for (int i = 0; i < targets.Count; i++)
        {
            targets[i].ApplyAttackDisable(ability.DisableDuration);
        }
        return true;
    }

    /// <summary>範囲の中のバリアがない仲間を近い順に選び、バリアを張る。</summary>
    private bool TryBarrier()
    {
        // Any faction other than Ally reads the enemy list, so an enemy's Shield protects fellow
        // enemies and skips itself.
        IReadOnlyList<Unit> friends = unit.Faction == Faction.Ally ? UnitRegistry.Allies : UnitRegistry.Enemies;
        Vector3 origin = unit.transform.position;
        targets.Clear();
        for (int n = 0; n < ability.MaxTargets; n++)
        {
            Unit nearest = null;
            float nearestDistance = ability.Radius;
            for (int i = 0; i < friends.Count; i++)
            {
                Unit candidate = friends[i];
                if (candidate == null || candidate == unit || candidate.IsDead || candidate.HasBarrier || targets.Contains(candidate))
                {
                    continue;
                }
                float distance = PlanarDistance(candidate.transform.position, origin);
                if (distance <= nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            if (nearest == null)
            {
                break;
            }
            targets.Add(nearest);
        }
        if (targets.Count == 0)
        {
            return false;
        }
        for (int i = 0; i < targets.Count; i++)
        {
            targets[i].AddBarrier(ability.BarrierAmount, ability.BarrierDuration);
        }
        return true;
    }

    private static float PlanarDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
