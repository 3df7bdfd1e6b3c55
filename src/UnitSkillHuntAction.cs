/*
 * Chooses the highest-HP living enemies to mark, shows a charge and a ring on each during the
 * cast, then hands the chosen list to a SkillHuntMarks object. TryPlan fills the reused marked
 * list that BeginTelegraph and Execute read, so it has to run first. ringHandles gains one handle
 * per ring and is emptied by CancelTelegraph.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 獣狩り(Hunt Mark): マリエが HP が高い敵へ順に印(Mark)を付け、印の付いた敵が受けるダメージが増える。
///
/// 狙い: 生きている敵を HP の多い順に MaxMarks 体選ぶ(生きている敵が MinTargets 体未満なら撃たない)。
/// 予兆: 足元のチャージ + 各対象の位置に円の照準。発動後の狙撃と印は SkillHuntMarks が受け持つ。
/// </summary>
public class UnitSkillHuntAction : UnitSkillAction
{
    // 選定の作業用
    private readonly List<Unit> candidates = new List<Unit>();
    private readonly List<Unit> marked = new List<Unit>();

    // 予兆の見た目
    private int chargeHandle = -1;
    private readonly List<int> ringHandles = new List<int>();

    public override bool TryPlan()
    {
        var enemies = UnitRegistry.GetOpponents(Owner.Faction);
        candidates.Clear();
        for (int i = 0; i < enemies.Count; i++)
        {
            if (SkillTargeting.IsAlive(enemies[i])) candidates.Add(enemies[i]);
        }
        // The Count == 0 test still refuses an empty field when MinTargets is 0 or less.
        if (candidates.Count < Skill.MinTargets || candidates.Count == 0) return false;

        // HP の多い順に上位 N 体
        candidates.Sort((a, b) => b.CurrentHp.CompareTo(a.CurrentHp));
        marked.Clear();
        // The number of marks is the extra-count-adjusted MaxMarks capped by the living enemies,
        // e.g. 5 marks with 3 living enemies marks 3. List.Sort is not stable, so enemies with
        // equal HP have no fixed order.
        int count = Mathf.Min(UnitSkillData.AddExtraCount(Skill.Hunt.MaxMarks, Owner), candidates.Count);
        for (int i = 0; i < count; i++) marked.Add(candidates[i]);
        return true;
    }

    public override void BeginTelegraph(float castTime)
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            Color markColor = Skill.Hunt.MarkColor;
            chargeHandle = fx.PlayCharge(OwnerPosition, 2f, markColor, castTime);
            for (int i = 0; i < marked.Count; i++)
            {
                // 対象の位置に円の照準(床の矢印は出さない)
                ringHandles.Add(fx.ShowArea(marked[i].transform.position, 1.2f, markColor, castTime,
                    false, false));
            }
        }
        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            for (int i = 0; i < ringHandles.Count; i++) fx.HideRing(ringHandles[i]);
        }
        chargeHandle = -1;
        ringHandles.Clear();
    }

    public override Vector3 Execute()
    {
        CancelTelegraph(); // 各標的の照準は SkillHuntMarks が付け替える
        float power = Skill.GetPower(Owner);
        GameObject marks = new GameObject("HuntMarks_" + Owner.name);
        marks.transform.position = OwnerPosition;
        marks.AddComponent<SkillHuntMarks>().Setup(Owner, Skill, marked, power);
        // The aim point is the top-HP target's position, falling back to the owner when nothing
        // was marked or the first entry is gone.
        return (marked.Count > 0 && marked[0] != null) ? marked[0].transform.position : OwnerPosition;
    }
}
