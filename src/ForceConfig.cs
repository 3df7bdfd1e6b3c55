using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 管理可能戦力の設定(Assets/Data/ForceConfig)。
///
/// 名簿(味方になりうる全員。ボスも入る)と、1種類ごとの戦力コスト・最初の配備数・1種類の上限、
/// 部隊の上限(管理可能戦力)の基本の値を持つ。部隊の上限は施設(Facility Catalog)の分だけ増える。
/// 配備数そのものはセーブに持ち、読み書きは SquadService が行う。
///
/// 1種類の上限は、メタ成長のレベルで決まる:
/// 名簿の Max Count に、そのユニットの強化の段階の合計 Levels Per Extra Count 段ごとに 1 を足し、
/// Max Count Cap で止める。
/// </summary>
[CreateAssetMenu(fileName = "ForceConfig", menuName = "Defense/Force Config")]
public class ForceConfig : ScriptableObject
{
    [Header("部隊の上限")]
    [Tooltip("管理可能戦力の基本の値(配備数 × 戦力コストの合計が、これを超えると出撃できない)。施設の分はあとから足す")]
    [SerializeField, Min(0)] private int baseCapacity = 20;

    [Tooltip("部隊の上限を増やす施設を探すカタログ(Assets/Data/FacilityCatalog)。空なら施設の分は足さない")]
    [SerializeField] private FacilityCatalog facilityCatalog;

    [Header("名簿")]
    [Tooltip("味方になりうる全員(上から順に、部隊の画面に並ぶ)。ボスも入れる(仲間になるまでは出ない)")]
    [SerializeField] private UnitEntry[] units = new UnitEntry[0];

    [Header("1種類の上限の伸び")]
    [Tooltip("強化の段階(攻撃・攻撃速度・射程の合計)がこの数だけ上がるごとに、1種類の上限を 1 増やす。0 なら増やさない")]
    [SerializeField, Min(0)] private int levelsPerExtraCount = 3;

    [Tooltip("1種類の上限は、強化してもこの数より上にはならない")]
    [SerializeField, Min(1)] private int maxCountCap = 12;

    /// <summary>名簿の1行。</summary>
    [Serializable]
    public class UnitEntry
    {
        [SerializeField] private UnitData unit;
        [Tooltip("1人ぶんの戦力コスト(例:戦力 3)")]
        [SerializeField, Min(0)] private int cost = 2;
        [Tooltip("部隊をまだ決めていない時(初めて)の配備数")]
        [SerializeField, Min(0)] private int defaultCount = 2;
        [Tooltip("強化していない時の、1種類の上限")]
        [SerializeField, Min(0)] private int maxCount = 4;

        public UnitData Unit => unit;
        public int Cost => cost;
        public int DefaultCount => defaultCount;
        public int MaxCount => maxCount;
    }

    /// <summary>管理可能戦力の基本の値(施設の分は含まない。合計は SquadService.GetCapacity)。</summary>
    public int BaseCapacity => baseCapacity;

    public FacilityCatalog FacilityCatalog => facilityCatalog;

    /// <summary>
    /// 名簿の全員(空の行は除く)。毎回作り直すので、受け取った側で並べ替え・削ってよい。
    /// </summary>
    public List<UnitData> BuildRoster()
    {
        var roster = new List<UnitData>();
        if (units == null)
        {
            return roster;
        }
        foreach (UnitEntry entry in units)
        {
            // A unit listed twice is kept once, at its first place.
            if (entry != null && entry.Unit != null && !roster.Contains(entry.Unit))
            {
                roster.Add(entry.Unit);
            }
        }
        return roster;
    }

    /// <summary>
    /// 名簿のうち、いま持っている子(ボスは仲間になった子だけ)。毎回作り直す。
    /// </summary>
    public List<UnitData> BuildOwnedRoster()
    {
        List<UnitData> roster = BuildRoster();
        roster.RemoveAll(unit => !MetaUpgradeService.IsUnlocked(unit));
        return roster;
    }

    /// <summary>1人ぶんの戦力コスト。名簿にいなければ 0。</summary>
    public int GetCost(UnitData unit)
    {
        UnitEntry entry = Find(unit);
        return entry != null ? entry.Cost : 0;
    }

    /// <summary>部隊をまだ決めていない時の配備数。名簿にいなければ 0。</summary>
    public int GetDefaultCount(UnitData unit)
    {
        UnitEntry entry = Find(unit);
        return entry != null ? entry.DefaultCount : 0;
    }

    /// <summary>
    /// 1種類の上限。名簿の Max Count に、強化の段階で増えた分を足す(Max Count Cap まで)。名簿にいなければ 0。
    /// </summary>
    public int GetMaxPerType(UnitData unit)
    {
        UnitEntry entry = Find(unit);
        if (entry == null)
        {
            return 0;
        }

        int extra = 0;
        if (levelsPerExtraCount > 0)
        {
            int levels = MetaUpgradeService.GetLevel(unit.Id, UpgradeType.Attack)
                + MetaUpgradeService.GetLevel(unit.Id, UpgradeType.AttackSpeed)
                + MetaUpgradeService.GetLevel(unit.Id, UpgradeType.Range);
            // Example: 7 levels with 3 per step adds 2, so a Max Count of 4 becomes 6.
            extra = levels / levelsPerExtraCount;
        }
        // The cap only holds back growth; a Max Count written above the cap is kept as is.
        return Mathf.Max(entry.MaxCount, Mathf.Min(entry.MaxCount + extra, maxCountCap));
    }

    private UnitEntry Find(UnitData unit)
    {
        if (unit == null || units == null)
        {
            return null;
        }
        foreach (UnitEntry entry in units)
        {
            if (entry != null && entry.Unit == unit)
            {
                return entry;
            }
        }
        return null;
    }
}
