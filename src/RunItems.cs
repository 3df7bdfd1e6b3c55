/*
 * Tracks this run's bag of parts and weapons, plus the share already secured. Parts are counted
 * per definition, with counts and order kept in step, so a part is in order exactly when it has a
 * positive count. Weapons are kept as separate instances. Add and AddWeapon fill the bag. Secure
 * and SecureWeapon move one entry to the secured side and write it to SaveManager at once. TakeAll
 * and TakeAllWeapons hand the unsecured rest to the caller and empty it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 本局零件背包（v0.3.15：计划 F7 方案 B 阶段 2）。
/// 击杀掉落、Boss 礼包统一调 Add() 入袋；Secure() 把单件转为保底并立即入元进度。
/// 与 RunLoot 一样 [RuntimeInitializeOnLoadMethod] 清零。
/// </summary>
public static class RunItems
{
    /// <summary>本局带出的武器实例（v0.3.21）。和零件不同：每把都是实例，不按定义去重。</summary>
    private static readonly List<WeaponInstance> weapons = new List<WeaponInstance>();

    /// <summary>已保底带出的武器（直接入库，不算返回前生存结算）。</summary>
    private static readonly List<WeaponInstance> securedWeapons = new List<WeaponInstance>();

    public static int WeaponCount { get { return weapons.Count; } }
    public static int SecuredWeaponCount { get { return securedWeapons.Count; } }

    /// <summary>背包里按定义去重后的零件计数：part → 数量</summary>
    private static readonly Dictionary<UpgradePartData, int> counts = new Dictionary<UpgradePartData, int>();

    /// <summary>入袋顺序（展示与结算按这个稳定排序，避免面板乱跳）</summary>
    private static readonly List<UpgradePartData> order = new List<UpgradePartData>();

    /// <summary>已保底的零件计数：part → 数量</summary>
    private static readonly Dictionary<UpgradePartData, int> securedCounts = new Dictionary<UpgradePartData, int>();

    /// <summary>保底顺序</summary>
    private static readonly List<UpgradePartData> securedOrder = new List<UpgradePartData>();

    /// <summary>
    /// Sum of all counts; Add, Secure and ClearUnsecured adjust it together with the dictionary.
    /// </summary>
    public static int TotalCount { get; private set; }

    public static int SecuredCount { get; private set; }

    /// <summary>
    /// The found flag lets the first bagged part set the result whatever its rarity; later parts
    /// replace it only when strictly higher. An empty bag returns false with Common.
    /// </summary>
    public static bool TryGetHighestRarity(out ItemRarity rarity)
    {
        rarity = ItemRarity.Common;
        bool found = false;
        foreach (UpgradePartData part in order)
        {
            if (!found || part.Rarity > rarity)
            {
                rarity = part.Rarity;
                found = true;
            }
        }

        return found;
    }

    public static bool TryGetHighestWeaponRarity(out ItemRarity rarity)
    {
        rarity = ItemRarity.Common;
        foreach (WeaponInstance weapon in weapons)
        {
            if (weapon.Rarity > rarity)
            {
                rarity = weapon.Rarity;
            }
        }

        // Succeeds only when at least one weapon is bagged; the rarity starts at Common and is
        // only raised.
        return weapons.Count > 0;
    }

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads on entering play mode, so static
    /// bags from a previous session are cleared even without a domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetOnPlay()
    {
        Reset();
    }

    /// <summary>整局从零开始时清零（首次 Add 前、回城前的残留都归零）。</summary>
    public static void Reset()
    {
        // Unlike TakeAll, this also drops every secured list, so it fits the start of a whole run
        // rather than settlement.
        ClearUnsecured();
        securedCounts.Clear();
        securedOrder.Clear();
        SecuredCount = 0;
        weapons.Clear();
        securedWeapons.Clear();
    }

    /// <summary>撤离/死亡结算后清掉未保底部分；保底部分继续留在本局带出清单里。</summary>
    private static void ClearUnsecured()
    {
        counts.Clear();
        order.Clear();
        TotalCount = 0;
    }

    public static void Add(UpgradePartData part, int amount)
    {
        if (part == null || amount <= 0)
        {
            return;
        }

        int current;
        // current stays 0 for a new part, so the first Add both appends it to order and stores the
        // amount. For example, Add(p, 2) then Add(p, 3) gives one order entry with count 5.
        if (!counts.TryGetValue(part, out current))
        {
            order.Add(part);
        }
        counts[part] = current + amount;
        TotalCount += amount;
    }

    /// <summary>候选清单快照，按稀有度从高到低、同稀有度按入袋顺序：[保险柜入口] 逐件选拔的候选（v0.3.16）</summary>
    public static List<ItemGain> GetCandidates()
    {
        // Example: parts bagged in the order A (rare), B (common), C (rare) come out as A, C, B.
        // Higher rarity goes first, and ties keep their bag position through index.
        List<ItemGain> result = new List<ItemGain>();
        foreach (UpgradePartData part in order)
        {
            result.Add(new ItemGain(part, counts[part]));
        }

        // v0.3.18：保底选拔按稀有度比较价值，同稀有度保持入袋顺序（C# List.Sort 不稳定，直接 Sort 会让同档零件顺序乱跳）
        Dictionary<UpgradePartData, int> index = new Dictionary<UpgradePartData, int>();
        for (int i = 0; i < order.Count; i++)
        {
            index[order[i]] = i;
        }

        result.Sort(
            (ItemGain a, ItemGain b) =>
            {
                if (a.Part.Rarity == b.Part.Rarity)
                {
                    return index[a.Part].CompareTo(index[b.Part]);
                }
                return b.Part.Rarity.CompareTo(a.Part.Rarity);
            });

        return result;
    }

    /// <summary>把 1 件候选移出背包记为保底（v0.3.18：立即进元进度，不攒到撤离——玩家关游戏时钱已经到账）。成功返回 true。</summary>
    public static bool Secure(UpgradePartData part)
    {
        int current;
        if (part == null || !counts.TryGetValue(part, out current) || current <= 0)
        {
            return false;
        }

        // The last copy leaves both counts and order, keeping them in step. Otherwise only the
        // count drops, so a count of 2 becomes 1 and the part stays listed.
        if (current == 1)
        {
            counts.Remove(part);
            order.Remove(part);
        }
        else
        {
            counts[part] = current - 1;
        }
        TotalCount--;

        int securedCurrent;
        if (!securedCounts.TryGetValue(part, out securedCurrent))
        {
            securedOrder.Add(part);
        }
        securedCounts[part] = securedCurrent + 1;
        SecuredCount++;

        // Saved immediately, so the secured part is kept even if the run never reaches settlement.
        SaveManager.AddItem(part.Id, 1);
        return true;
    }

    /// <summary>已保底带出清单快照，按保底顺序。</summary>
    public static List<ItemGain> GetSecured()
    {
        List<ItemGain> result = new List<ItemGain>();
        foreach (UpgradePartData part in securedOrder)
        {
            result.Add(new ItemGain(part, securedCounts[part]));
        }
        return result;
    }

    /// <summary>入袋一把武器实例。同一实例不重复入袋。</summary>
    public static void AddWeapon(WeaponInstance weapon)
    {
        if (weapon != null && !weapons.Contains(weapon))
        {
            weapons.Add(weapon);
        }
    }

    /// <summary>候选武器快照，入袋顺序。</summary>
    public static List<WeaponInstance> GetWeaponCandidates()
    {
        // Returns a copy so callers can walk it while SecureWeapon removes from the live list.
        return new List<WeaponInstance>(weapons);
    }

    /// <summary>把 1 把武器移出背包记为保底并立即入库。成功返回 true。</summary>
    public static bool SecureWeapon(WeaponInstance weapon)
    {
        // Remove fails for a weapon not in the bag, so an instance cannot be secured twice or
        // saved without having been bagged.
        if (weapon == null || !weapons.Remove(weapon))
        {
            return false;
        }

        securedWeapons.Add(weapon);
        SaveManager.AddWeapon(weapon);
        return true;
    }

    /// <summary>已保底带出的武器快照。</summary>
    public static List<WeaponInstance> GetSecuredWeapons()
    {
        return new List<WeaponInstance>(securedWeapons);
    }

    /// <summary>撤离/死亡时交出本局武器清单并清空（不入仓，留给调用方结算）。</summary>
    public static List<WeaponInstance> TakeAllWeapons()
    {
        List<WeaponInstance> taken = new List<WeaponInstance>(weapons);
        weapons.Clear();
        return taken;
    }

    /// <summary>撤离/死亡时交出本局清单（不入仓，留给调用方结算）。</summary>
    public static List<ItemGain> TakeAll()
    {
        List<ItemGain> taken = new List<ItemGain>();
        foreach (UpgradePartData part in order)
        {
            taken.Add(new ItemGain(part, counts[part]));
        }
        ClearUnsecured();
        return taken;
    }
}
