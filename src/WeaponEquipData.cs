/*
 * WeaponEquipEntry is a serializable pair of a unit id and a weapon uid, and save data keeps its
 * equipment as a list of these. WeaponEquipService reads and writes that record through
 * SaveManager.Data and checks unit and weapon classes against the catalog. After each change it
 * saves and raises WeaponEquipChanged once per affected unit. It also turns a weapon's stats into
 * additive bonuses, stat multipliers and card text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>ユニットへの武器の取りつけの1件。</summary>
[Serializable]
public class WeaponEquipEntry
{
    [SerializeField] private string unitId;

    [SerializeField] private string weaponUid;

    public string UnitId => unitId;

    public string WeaponUid
    {
        get => weaponUid;
        // Only the weapon side can be reassigned. An entry keeps its unit and can point to another
        // uid or to null.
        set => weaponUid = value;
    }

    public WeaponEquipEntry(string unitId, string weaponUid)
    {
        this.unitId = unitId;
        this.weaponUid = weaponUid;
    }
}

/// <summary>ユニットへの武器の取りつけを調べて、わり振る係。UIは触らない</summary>
/// <remarks>
/// 1つのユニットに付けられる武器は1つ。付けられるのは、ユニットと武器のクラスが同じときだけ。
/// 装備が変わったら OnWeaponEquipChanged で知らせる。
/// </remarks>
public static class WeaponEquipService
{
    /// <summary>
    /// SubsystemRegistration runs before the first scene loads. Clearing the set here lets warnings
    /// show again in each play session, even when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        warnedMissing.Clear();
    }

    /// <summary>ユニットが付けている武器。</summary>
    /// <remarks>
    /// 装備の記録にある武器が持ち物にないときは、一度だけ警告を出して装備なしとして扱う。
    /// </remarks>
    /// <param name="unitId">聞くユニット。</param>
    /// <param name="weapon">付けている武器。なければ null。</param>
    public static bool TryGetEquipped(string unitId, out WeaponInstance weapon)
    {
        weapon = null;
        if (string.IsNullOrEmpty(unitId))
        {
            return false;
        }

        string uid = SaveManager.Data.GetEquippedWeaponUid(unitId);
        if (uid == null)
        {
            return false;
        }

        weapon = SaveManager.Data.FindWeapon(uid);
        // HashSet.Add returns false for a uid already warned about. So each missing uid logs once
        // per session, even if it is queried every frame.
        if (weapon == null && warnedMissing.Add(uid))
        {
            Debug.LogWarning($"[武器] {unitId} の装備の記録にある武器(番号 {uid})が持ち物にありません。装備なしとして扱います。");
        }

        return weapon != null;
    }

    /// <summary>いまその武器を付けているユニットの印。付けていなければ null。</summary>
    public static string FindEquippedUnitId(WeaponInstance weapon)
    {
        if (weapon == null)
        {
            return null;
        }

        IEnumerable<WeaponEquipEntry> entries = SaveManager.Data.EquippedWeapons;
        // This is a linear scan that returns the first match. If two entries held the same uid,
        // only the first unit would be reported.
        foreach (WeaponEquipEntry t in entries)
        {
            if (t != null && t.WeaponUid == weapon.Uid)
            {
                return t.UnitId;
            }
        }

        return null;
    }

    /// <summary>付けられるか。ユニットが武器を付けられ、クラスが同じか。</summary>
    public static bool CanEquip(UnitData unit, WeaponInstance weapon, ItemCatalog catalog)
    {
        if (unit == null || weapon == null || catalog == null || !unit.CanEquipWeapon)
        {
            return false;
        }

        WeaponData data = catalog.FindWeapon(weapon.WeaponId);
        return data != null && data.WeaponClass == unit.WeaponClass;
    }

    /// <summary>武器を付ける。ほかのユニットが付けていれば、そちらから外して両方に知らせる。</summary>
    public static bool Equip(UnitData unit, WeaponInstance weapon, ItemCatalog catalog)
    {
        // The uid check rejects weapon objects that are no longer in the save.
        if (!CanEquip(unit, weapon, catalog) || SaveManager.Data.FindWeapon(weapon.Uid) == null)
        {
            return false;
        }

        string previousUnit = FindEquippedUnitId(weapon);
        // When a weapon moves, the previous unit's slot is cleared first so the uid is not
        // recorded on two units. Re-equipping the same unit skips this step.
        if (previousUnit != null && previousUnit != unit.Id)
        {
            SaveManager.Data.SetEquippedWeapon(previousUnit, null);
        }

        SaveManager.Data.SetEquippedWeapon(unit.Id, weapon.Uid);
        SaveManager.Save();
        Debug.Log($"[武器] {unit.Id} に装備しました:{weapon.ToLogString()}");
        GameEvents.RaiseWeaponEquipChanged(unit.Id);
        // 前に付けていたユニットにも知らせる
        if (previousUnit != null && previousUnit != unit.Id)
        {
            GameEvents.RaiseWeaponEquipChanged(previousUnit);
        }

        return true;
    }

    /// <summary>武器を外す。付けていなければ何もしない。</summary>
    public static void Unequip(UnitData unit)
    {
        // If nothing is equipped, the method returns without saving or raising an event.
        if (unit == null || SaveManager.Data.GetEquippedWeaponUid(unit.Id) == null)
        {
            return;
        }

        SaveManager.Data.SetEquippedWeapon(unit.Id, null);
        SaveManager.Save();
        Debug.Log($"[武器] {unit.Id} の武器を外しました");
        GameEvents.RaiseWeaponEquipChanged(unit.Id);
    }

    /// <summary>武器が足す強さ。主な効果とおまけの効果を合わせたもの。</summary>
    /// <param name="weapon">見る武器。なければどれも 0。</param>
    /// <param name="catalog">品の表。なければ主な効果は数えない。</param>
    public static void GetBonuses(WeaponInstance weapon, ItemCatalog catalog, out float attack, out float attackSpeed,
        out float range)
    {
        // Every output starts at 0, so a null weapon yields all zeros.
        attack = attackSpeed = range = 0f;
        if (weapon == null)
        {
            return;
        }

        WeaponData data = catalog != null ? catalog.FindWeapon(weapon.WeaponId) : null;
        if (data != null)
        {
            // The main value counts only when the catalog finds the kind, while affixes count
            // regardless. For example, a main attack of 0.2 plus an attack affix of 0.1 gives an
            // attack of 0.3.
            Add(data.MainStat, weapon.MainValue, ref attack, ref attackSpeed, ref range);
        }

        foreach (WeaponAffix affix in weapon.Affixes)
        {
            if (affix != null)
            {
                Add(affix.Stat, affix.Value, ref attack, ref attackSpeed, ref range);
            }
        }
    }

    /// <summary>ユニットが付けている武器による倍率。武器がなければどれも 1。</summary>
    /// <param name="attack">攻撃力の倍率。</param>
    /// <param name="interval">攻撃の間隔の倍率。1より小さいほど速い。</param>
    /// <param name="range">射程の倍率。</param>
    public static void GetMultipliers(string unitId, ItemCatalog catalog, out float attack, out float interval, out float range)
    {
        attack = 1f;
        interval = 1f;
        range = 1f;
        if (catalog == null || !TryGetEquipped(unitId, out WeaponInstance weapon))
        {
            return;
        }

        GetBonuses(weapon, catalog, out float bonusAttack, out float bonusAttackSpeed, out float bonusRange);
        // Attack and range add to 1, so a bonus of 0.3 becomes 1.3.
        attack = 1f + bonusAttack;
        // Speed works as a reciprocal. A bonusAttackSpeed of 0.25 gives 1 / 1.25 = 0.8, so attacks
        // come 25% more often.
        interval = 1f / (1f + bonusAttackSpeed);
        range = 1f + bonusRange;
    }

    /// <summary>カードの効果の欄の文。どの画面でも文言をそろえるためにここに置く。</summary>
    public static string BuildEffectText(WeaponInstance weapon, ItemCatalog catalog)
    {
        if (weapon == null)
        {
            return string.Empty;
        }

        List<string> parts = new List<string>();
        WeaponData data = catalog != null ? catalog.FindWeapon(weapon.WeaponId) : null;
        if (data != null)
        {
            // Each effect is formatted with the "weapon.effect" key, the stat's name and a whole
            // percent. The pieces are joined with " / ".
            parts.Add(Loc.Get("weapon.effect", Loc.Get(StatKey(data.MainStat)), Percent(weapon.MainValue)));
        }

        foreach (WeaponAffix affix in weapon.Affixes)
        {
            if (affix != null)
            {
                parts.Add(Loc.Get("weapon.effect", Loc.Get(StatKey(affix.Stat)), Percent(affix.Value)));
            }
        }

        return string.Join(" / ", parts);
    }

    /// <summary>武器のクラスの名前の、文字の表のキー。</summary>
    public static string ClassKey(WeaponClass weaponClass)
    {
        switch (weaponClass)
        {
            case WeaponClass.SMG: return "weapon.class.smg";
            case WeaponClass.Sniper: return "weapon.class.sniper";
            case WeaponClass.Shotgun: return "weapon.class.shotgun";
            case WeaponClass.MachineGun: return "weapon.class.machinegun";
            case WeaponClass.Launcher: return "weapon.class.launcher";
            // Any class not listed above, including the assault class, falls back to the "ar" key.
            default: return "weapon.class.ar";
        }
    }

    private static string StatKey(UpgradeType stat)
    {
        switch (stat)
        {
            case UpgradeType.Attack: return "weapon.stat.attack";
            case UpgradeType.AttackSpeed: return "weapon.stat.attack_speed";
            // Any stat other than attack or attack speed is labeled range, matching how Add counts
            // it.
            default: return "weapon.stat.range";
        }
    }

    private static string Percent(float value)
    {
        // The value is a fraction shown as a whole percent. For example, 0.234 becomes 23.4 and
        // rounds to 23.
        return Mathf.RoundToInt(value * 100f).ToString();
    }

    private static void Add(UpgradeType stat, float value, ref float attack, ref float attackSpeed, ref float range)
    {
        switch (stat)
        {
            case UpgradeType.Attack: attack += value; break;
            case UpgradeType.AttackSpeed: attackSpeed += value; break;
            // As in StatKey, any stat that is not attack or attack speed is added to range.
            default: range += value; break;
        }
    }

    /// <summary>
    /// Holds the uids already warned about as missing. ResetStatics clears it.
    /// </summary>
    private static readonly HashSet<string> warnedMissing = new HashSet<string>();
}
