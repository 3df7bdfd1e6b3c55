/*
 * Keeps static lists of allied and enemy units in registration order, plus a third list for
 * concealed enemies. Register files a unit by its Faction, and Unregister removes it from every
 * list. Conceal and Reveal move an enemy between the enemy list and the concealed list, and
 * Register won't re-add an enemy while it is concealed. CountOnField adds living allies of a
 * UnitData, dead units still held in base slots, and living defected units on the enemy side.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 盤面のユニット登録簿。何を狙えるか・数えるかの正本
///
/// 味方・敵は場に出た順に並ぶ。リストを集め直したり毎回探し直したりしないので、
/// ユニットが増えても、対象探しの仕事が増えない
///
/// 【隠した敵】
/// - Conceal した敵は Enemies から外れ、狙う対象・数える対象にならない
/// - Reveal で Enemies へ戻す
/// </summary>
public static class UnitRegistry
{
    private static readonly List<Unit> allies = new List<Unit>();
    private static readonly List<Unit> enemies = new List<Unit>();

    // 隠している敵。Reveal で enemies へ戻す
    private static readonly List<Unit> concealedEnemies = new List<Unit>();

    public static IReadOnlyList<Unit> Allies => allies;
    public static IReadOnlyList<Unit> Enemies => enemies;

    /// <summary>隠している敵の人数（+N のサインが使う）</summary>
    public static int ConcealedEnemyCount => concealedEnemies.Count;

    /// <summary>隠している敵の一覧</summary>
    public static IReadOnlyList<Unit> ConcealedEnemies => concealedEnemies;

    /// <summary>
    /// 敵を隠す。true = いま隠した / false = Enemies にいなかった（すでに隠れていた・敵でない）
    /// </summary>
    public static bool Conceal(Unit unit)
    {
        // Remove returns false when the unit is absent, so a concealed unit or an ally is left
        // untouched.
        if (!enemies.Remove(unit))
        {
            return false;
        }

        concealedEnemies.Add(unit);
        return true;
    }

    /// <summary>
    /// 隠した敵を元へ戻す。true = 戻した / false = 隠れていなかった
    /// </summary>
    public static bool Reveal(Unit unit)
    {
        if (!concealedEnemies.Remove(unit))
        {
            return false;
        }

        // The unit may already be in enemies. This check stops a duplicate entry.
        if (!enemies.Contains(unit))
        {
            enemies.Add(unit);
        }

        return true;
    }

    public static IReadOnlyList<Unit> GetOpponents(Faction faction)
    {
        // Every faction other than Ally is handed the allied list.
        return faction != Faction.Ally ? allies : enemies;
    }

    /// <summary>
    /// そのユニットの場にいる数。
    /// 生きている味方と、拠点のスロットにいる倒れた分、敵の側に寝返った分をあわせて数える
    /// </summary>
    public static int CountOnField(UnitData data)
    {
        if (data == null)
        {
            return 0;
        }

        int count = CountLivingAllies(data);

        // 拠点のスロットにいる、倒れた分
        var bases = DefenseBase.ActiveBases;
        for (int i = 0; i < bases.Count; i++)
        {
            DefenseBase baseItem = bases[i];
            if (baseItem == null)
            {
                continue;
            }

            for (int slot = 0; slot < baseItem.SlotCount; slot++)
            {
                Unit unit = baseItem.GetSlotUnit(slot);
                // A dead unit is counted only while a base slot still holds it.
                if (unit != null && unit.IsDead && unit.Data == data)
                {
                    count++;
                }
            }
        }

        // 敵の側に寝返った分
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit unit = enemies[i];
            // A living DefectedAlly that shares the UnitData in the enemy list adds one to the
            // count.
            if (unit != null && !unit.IsDead && unit.Form == UnitForm.DefectedAlly && unit.Data == data)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// 生きている味方の人数（Form==Ally の分だけ）。敵の側にいる分は、ここには含まれない
    /// </summary>
    public static int CountLivingAllies(UnitData data)
    {
        if (data == null)
        {
            return 0;
        }

        int count = 0;
        for (int i = 0; i < allies.Count; i++)
        {
            Unit unit = allies[i];
            // Units whose Form is not Ally are skipped, even when they sit in the allied list.
            if (unit != null && !unit.IsDead && unit.Form == UnitForm.Ally && unit.Data == data)
            {
                count++;
            }
        }

        return count;
    }

    public static void Register(Unit unit)
    {
        // Any faction other than Ally goes to the enemy list.
        List<Unit> list = unit.Faction == Faction.Ally ? allies : enemies;
        if (list == enemies && concealedEnemies.Contains(unit))
        {
            return;
        }

        // Repeated calls add no duplicate.
        if (!list.Contains(unit))
        {
            list.Add(unit);
        }
    }

    public static void Unregister(Unit unit)
    {
        allies.Remove(unit);
        enemies.Remove(unit);
        concealedEnemies.Remove(unit);  // 隠したまま消えた時も消す（残ると Reveal で復活してしまう）
    }
}
