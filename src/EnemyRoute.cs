/*
 * Builds the waypoint list an enemy walks from a start point to a target defence base or to the
 * headquarters. Build first tries the road network, but only when the network knows the target.
 * Otherwise it heads straight for the target and climbs over any base footprint in the way by its
 * stairs, up to a fixed number of crossings. Both ways first handle an enemy already standing on a
 * base walkway and finish by inserting slope points. The static passedBases list only holds the
 * bases of the build in progress.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 敵が歩く道を作る。侵入口・司令塔・各ベースの登場スポットから、地図の配線で道を引く。
///
/// 地面に「人が通れない場所」を書かなくても、この道を通るので敵はそこをまたがない。
/// 道が引けない時だけ、昔のやり方(直線 + 障害物を避ける)に戻る。
/// </summary>
public static class EnemyRoute
{
    /// <summary>
    /// Limits the fallback to at most 9 base crossings before it heads for the target regardless.
    /// </summary>
    private const int MaxCrossings = 9;

    // 1組ぶんの道を引いている間だけ、通ったベースの記録に使う。
    private static readonly List<DefenseBase> passedBases = new List<DefenseBase>();

    public static void Build(
        Vector3 start,
        DefenseBase targetBase,
        Headquarters targetHeadquarters,
        List<Vector3> route)
    {
        // Clearing both lists first means an early return leaves an empty route rather than stale
        // points.
        route.Clear();
        passedBases.Clear();
        if (targetBase == null && targetHeadquarters == null) return;

        RoadNetwork network = RoadNetwork.Current;
        // Roads are tried only when the network contains the target; if BuildOnRoads fails it
        // clears the route and the fallback below starts fresh.
        if (network != null
            && (targetBase != null ? network.HasBase(targetBase) : network.HasHeadquarters)
            && BuildOnRoads(network, start, targetBase, targetHeadquarters, route))
        {
            // 坂(道路のままの斜面)を上る敵は、坂の中も斜めに進む
            MapTerrainHeight.InsertSlopePoints(start, route);
            return;
        }

        route.Clear();
        Vector3 current = start;
        // Used only to pick which side of a base the enemy steps off when it starts on one.
        Vector3 destination = targetBase != null
            ? targetBase.AttackPoint
            : targetHeadquarters.AttackPoint;

        // 敵がすでに歩いている所から入る時は、その足場を降りるところから始める。
        // (侵入口は自分の居る所ではないので、ここに来ない)
        DefenseBase standing = FindBaseUnder(start);
        if (standing != null)
        {
            // Already on the target's walkway: go up to the stair top if still on the stairs, then
            // to that side's attack point, returning before slope points are inserted.
            if (standing == targetBase)
            {
                // 攻撃する足場にいるので、その場の攻撃位置へ向かう。
                int side = standing.GetSideFacing(start);
                if (standing.IsOnStairs(start))
                {
                    route.Add(standing.GetStairTop(side));
                }
                route.Add(standing.GetAttackStandPoint(side));
                return;
            }

            // Leaving another base: the exit faces the destination, and the base is marked as
            // passed so the blocker search will not climb it again.
            AddExit(standing, start, destination, route);
            current = route[route.Count - 1];
            passedBases.Add(standing);
        }

        for (int crossing = 0; crossing < MaxCrossings; crossing++)
        {
            // Recomputed on every crossing because the target side facing the current point can
            // change as current moves.
            Vector3 currentDestination = targetBase != null
                ? targetBase.GetStairBottom(targetBase.GetSideFacing(current))
                : targetHeadquarters.StairBottom;

            // The target and already crossed bases are skipped; the base whose footprint is hit
            // with the smallest t wins.
            DefenseBase blocker = FindFirstBlocker(current, currentDestination, targetBase);
            if (blocker == null) break;

            int blockerSide = blocker.GetSideFacing(current);
            // Crossing climbs the near stairs, walks to the far stair top and descends; facing
            // side 1 gives bottom(1), top(1), top(-1), bottom(-1).
            route.Add(blocker.GetStairBottom(blockerSide));
            route.Add(blocker.GetStairTop(blockerSide));
            route.Add(blocker.GetStairTop(-blockerSide));
            route.Add(blocker.GetStairBottom(-blockerSide));
            current = route[route.Count - 1];
            passedBases.Add(blocker);
        }

        // Final approach: up the target's stairs on the side facing the last point reached, then
        // to its attack stand point.
        if (targetBase != null)
        {
            int side = targetBase.GetSideFacing(current);
            route.Add(targetBase.GetStairBottom(side));
            route.Add(targetBase.GetStairTop(side));
            route.Add(targetBase.GetAttackStandPoint(side));
        }
        else
        {
            route.Add(targetHeadquarters.StairBottom);
            route.Add(targetHeadquarters.StairTop);
            route.Add(targetHeadquarters.AttackStandPoint);
        }

        // 坂(道路のままの斜面)を上る敵は、坂の中も斜めに進む
        MapTerrainHeight.InsertSlopePoints(start, route);
    }

    /// <summary>道路網で道を作れたら true。</summary>
    private static bool BuildOnRoads(
        RoadNetwork network,
        Vector3 start,
        DefenseBase targetBase,
        Headquarters targetHeadquarters,
        List<Vector3> route)
    {
        Vector3 current = start;
        DefenseBase standing = FindBaseUnder(start);
        if (standing != null)
        {
            if (standing == targetBase)
            {
                int side = standing.GetSideFacing(start);
                if (standing.IsOnStairs(start))
                {
                    route.Add(standing.GetStairTop(side));
                }
                route.Add(standing.GetAttackStandPoint(side));
                return true;
            }

            // 足場からは、いつも +1 の側の坂を降りる。
            if (standing.IsOnStairs(start) && standing.GetSideFacing(start) == 1)
            {
                // Already on the side 1 stairs, so only their bottom is needed.
                route.Add(standing.GetStairBottom(1));
            }
            else
            {
                // From the other stairs, first climb to their top, then cross to the side 1 top
                // and go down.
                if (standing.IsOnStairs(start))
                {
                    route.Add(standing.GetStairTop(-1));
                }
                route.Add(standing.GetStairTop(1));
                route.Add(standing.GetStairBottom(1));
            }
            current = route[route.Count - 1];
        }

        // Marks where road points begin so the check below can compare the first road point with
        // the last exit point.
        int routeStart = route.Count;
        // targetBase is passed as is, so it is null when the route heads for the headquarters.
        if (!network.TryAppendRoute(current, targetBase, route))
        {
            route.Clear();
            return false;
        }

        // 降りる坂の底から道に乗る所は、同じ場所。
        if (routeStart > 0 && route.Count > routeStart
            && (route[routeStart] - route[routeStart - 1]).sqrMagnitude < 0.01f)
        {
            // A squared distance below 0.01 means points closer than 0.1 m count as the same, so
            // the duplicate is dropped.
            route.RemoveAt(routeStart);
        }

        // Unlike the fallback, road routes always finish with side 1 of the target: its stair top,
        // then its attack stand point.
        if (targetBase != null)
        {
            route.Add(targetBase.GetStairTop(1));
            route.Add(targetBase.GetAttackStandPoint(1));
        }
        else
        {
            route.Add(targetHeadquarters.StairTop);
            route.Add(targetHeadquarters.AttackStandPoint);
        }

        return true;
    }

    // 乗っている足場から、行き先の側の坂を降りる。
    // すでに行き先の側の坂にいる時は、そのまま降りる。
    private static void AddExit(DefenseBase standing, Vector3 start, Vector3 goal, List<Vector3> route)
    {
        // Sides are compared as GetSideFacing returns them; standing on the goal-side stairs needs
        // only their bottom, otherwise the route climbs to the current side's top (if on stairs),
        // crosses to the goal side's top and descends.
        int goalSide = standing.GetSideFacing(goal);
        int currentSide = standing.GetSideFacing(start);

        if (standing.IsOnStairs(start))
        {
            if (currentSide == goalSide)
            {
                route.Add(standing.GetStairBottom(goalSide));
                return;
            }
            route.Add(standing.GetStairTop(currentSide));
        }

        route.Add(standing.GetStairTop(goalSide));
        route.Add(standing.GetStairBottom(goalSide));
    }

    private static DefenseBase FindBaseUnder(Vector3 position)
    {
        // Returns the first active base in list order whose walkway contains the point, so
        // overlapping walkways resolve to the earlier base.
        var bases = DefenseBase.ActiveBases;
        for (int i = 0; i < bases.Count; i++)
        {
            if (bases[i] != null && bases[i].IsOnWalkway(position))
            {
                return bases[i];
            }
        }
        return null;
    }

    private static DefenseBase FindFirstBlocker(Vector3 from, Vector3 to, DefenseBase targetBase)
    {
        var bases = DefenseBase.ActiveBases;
        DefenseBase best = null;
        float bestT = float.MaxValue;

        for (int i = 0; i < bases.Count; i++)
        {
            DefenseBase candidate = bases[i];
            if (candidate == null || candidate == targetBase || passedBases.Contains(candidate))
                continue;
            // t is the hit value from TryGetFootprintHit; a smaller t is treated as met sooner
            // along from to to.
            if (!candidate.TryGetFootprintHit(from, to, out float t)) continue;
            if (t < bestT)
            {
                bestT = t;
                best = candidate;
            }
        }

        return best;
    }
}
