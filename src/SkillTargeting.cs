/*
 * Static helpers for skills. They measure distances in the XZ plane, count or collect living units
 * inside circles and bands, find the densest spot or the nearest unit, and check positions against
 * DefenseBase.ActiveBases. Each query scans the given list linearly, and the dense-spot search is
 * quadratic.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 何体いるか・どこが密集しているかを調べる計算の窓口。
/// 検索は 戦場にいるユニット数（今は高々数十）で回している。
/// </summary>
public static class SkillTargeting
{
    #region 拠点（盤上のコマ）判定
    /// <summary>高さを無視した水平面上の距離</summary>
    public static float PlanarDistance(Vector3 a, Vector3 b)
    {
        // Example: (0,5,0) and (3,0,4) are 5 apart; height is ignored.
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>指定した陣営の味方一覧</summary>
    public static IReadOnlyList<Unit> GetFriends(Faction faction)
    {
        // Any faction other than Ally gets the enemy list.
        return faction == Faction.Ally ? UnitRegistry.Allies : UnitRegistry.Enemies;
    }

    /// <summary>
    /// point を中心に東西・南北へ margin だけ伸ばした線分が、どれかの拠点の足形にかかるか。
    /// </summary>
    public static bool IsNearAnyBase(Vector3 point, float margin)
    {
        // Only two crossing segments are tested, each 2 × margin long along the X or Z axis. A
        // base that lies diagonally within margin is not found.
        IReadOnlyList<DefenseBase> bases = DefenseBase.ActiveBases;
        Vector3 west = point + new Vector3(-margin, 0f, 0f);
        Vector3 east = point + new Vector3(margin, 0f, 0f);
        Vector3 north = point + new Vector3(0f, 0f, -margin);
        Vector3 south = point + new Vector3(0f, 0f, margin);
        for (int i = 0; i < bases.Count; i++)
        {
            DefenseBase baseRef = bases[i];
            if (baseRef == null)
            {
                continue;
            }
            if (baseRef.TryGetFootprintHit(west, east, out float _)
                || baseRef.TryGetFootprintHit(north, south, out float _))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 点の真下の高さ。拠点の通路に乗っていればその地盤の高さを返し、
    /// 拠点の上にいないときは position.y を返す。
    /// </summary>
    public static float GroundHeightUnder(Vector3 position)
    {
        // The first base whose walkway contains the point wins.
        IReadOnlyList<DefenseBase> bases = DefenseBase.ActiveBases;
        for (int i = 0; i < bases.Count; i++)
        {
            DefenseBase baseRef = bases[i];
            if (baseRef != null && baseRef.IsOnWalkway(position))
            {
                return baseRef.GroundY;
            }
        }
        return position.y;
    }
    #endregion

    #region ユニットまわり
    public static bool IsAlive(Unit unit)
    {
        return unit != null && !unit.IsDead;
    }

    public static int CountWithin(IReadOnlyList<Unit> list, Vector3 center, float radius)
    {
        int count = 0;
        for (int i = 0; i < list.Count; i++)
        {
            Unit unit = list[i];
            // The radius is inclusive: a unit exactly radius away counts.
            if (IsAlive(unit) && PlanarDistance(unit.transform.position, center) <= radius)
            {
                count++;
            }
        }
        return count;
    }

    public static void CollectWithin(
        IReadOnlyList<Unit> list, Vector3 center, float radius, List<Unit> results)
    {
        // results is cleared first, so callers can reuse one list.
        results.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            Unit unit = list[i];
            if (IsAlive(unit) && PlanarDistance(unit.transform.position, center) <= radius)
            {
                results.Add(unit);
            }
        }
    }

    /// <summary>
    /// 中心に置くと範囲の中の数が最も多くなる場所。候補は生きているユニットの足元だけ
    /// （置き場所は必ず誰かの近くになる）。
    /// </summary>
    public static bool FindDensestPoint(
        IReadOnlyList<Unit> list,
        Vector3 origin,
        float searchRange,
        float radius,
        int minTargets,
        out Vector3 point,
        out int count)
    {
        point = origin;
        count = 0;
        // Each candidate must lie within searchRange of origin, but the units it counts may lie
        // beyond that.
        for (int i = 0; i < list.Count; i++)
        {
            Unit candidate = list[i];
            if (!IsAlive(candidate))
            {
                continue;
            }
            Vector3 candidatePoint = candidate.transform.position;
            if (PlanarDistance(candidatePoint, origin) > searchRange)
            {
                continue;
            }
            int inside = CountWithin(list, candidatePoint, radius);
            // Strict > keeps the first candidate on ties. When none is found, point stays at
            // origin.
            if (inside > count)
            {
                count = inside;
                point = candidatePoint;
            }
        }
        // minTargets of 0 still needs at least one unit.
        return count > 0 && count >= minTargets;
    }

    public static Unit FindNearest(IReadOnlyList<Unit> list, Vector3 origin, float maxRange)
    {
        Unit nearest = null;
        // best starts at maxRange and the test is <=, so a unit exactly at maxRange qualifies, and
        // on equal distances the later unit in the list wins.
        float best = maxRange;
        for (int i = 0; i < list.Count; i++)
        {
            Unit unit = list[i];
            if (!IsAlive(unit))
            {
                continue;
            }
            float distance = PlanarDistance(unit.transform.position, origin);
            if (distance <= best)
            {
                best = distance;
                nearest = unit;
            }
        }
        return nearest;
    }
    #endregion

    #region 細長い帯の中
    /// <summary>
    /// start から direction の方向に length、左右に片側 halfWidth の細長い帯の中。
    /// </summary>
    public static void CollectInBand(
        IReadOnlyList<Unit> list,
        Vector3 start,
        Vector3 direction,
        float length,
        float halfWidth,
        List<Unit> results)
    {
        results.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            Unit unit = list[i];
            if (IsAlive(unit) && IsInBand(unit.transform.position, start, direction, length, halfWidth))
            {
                results.Add(unit);
            }
        }
    }

    public static int CountInBand(
        IReadOnlyList<Unit> list,
        Vector3 start,
        Vector3 direction,
        float length,
        float halfWidth)
    {
        int count = 0;
        for (int i = 0; i < list.Count; i++)
        {
            Unit unit = list[i];
            if (IsAlive(unit) && IsInBand(unit.transform.position, start, direction, length, halfWidth))
            {
                count++;
            }
        }
        return count;
    }

    public static bool IsInBand(Vector3 point, Vector3 start, Vector3 direction, float length, float halfWidth)
    {
        float dx = point.x - start.x;
        float dz = point.z - start.z;
        // along is the XZ dot product and across is the XZ cross product. Both are true distances
        // only when direction has unit length in XZ, and direction.y is ignored. Example: start at
        // the origin, direction (1,0,0), point (3,0,−0.5) gives along 3 and across 0.5.
        float along = dx * direction.x + dz * direction.z;
        if (along < 0f || along > length)
        {
            return false;
        }
        float across = Mathf.Abs(dx * direction.z - dz * direction.x);
        return across <= halfWidth;
    }
    #endregion

    #region 一括
    /// <summary>対象をまとめてダメージ（帰属はスキルでまとめる）</summary>
    public static int DamageAll(List<Unit> targets, float damage)
    {
        int count = 0;
        for (int i = 0; i < targets.Count; i++)
        {
            Unit unit = targets[i];
            // Null or dead units are skipped and not counted.
            if (IsAlive(unit))
            {
                unit.TakeDamage(damage);
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// いたりつくせり流: 的がボスなら、状態異常（スロー・毒）の効き目を bossScale の割合に弱める
    /// （0 だと無効になる）。
    /// </summary>
    public static float ScaleForBoss(Unit target, float multiplier, float bossScale)
    {
        if (target == null || target.Form != UnitForm.Boss)
        {
            return multiplier;
        }
        // Example: multiplier 0.6 and bossScale 0.5 give 1 − 0.4 × 0.5 = 0.8. A bossScale of 0
        // gives 1, and a bossScale of 1 leaves 0.6.
        return 1f - (1f - multiplier) * bossScale;
    }
    #endregion
}
