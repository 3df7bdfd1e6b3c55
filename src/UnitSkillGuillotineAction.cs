/*
 * Plans, telegraphs and launches a straight light-blade strike from the owner. TryPlan picks the
 * line and keeps its start and direction in fields. BeginTelegraph draws the charge, the band and
 * the core line from those fields. Execute clears those effects and hands the same start and
 * direction to a new SkillGuillotineStrike object. TryPlan must succeed before the other two run,
 * and the line stays where it was planned even if enemies move during the cast.
 */
using UnityEngine;

/// <summary>
/// 断頭(Guillotine): ロザリオが自身から敵の密集方向へ、幅のある延長線へ光の刃を落とす最高出力スキル。
///
/// 予兆: 足元のレーザーチャージ + 貫く直線の地面帯と芯のレーザーを表示。
/// 着弾: 頭上から光の刃が墜ち、線上の敵全員に影響する爆風 1 発 + 線に沿った爆発の列 + 地割れの傷跡。
/// 狙い: 探索範囲内の敵それぞれの方向について、幅・長さの帯に最も多くの敵を入れる向きを選ぶ。
/// 重みはボス 3 体相当。
/// </summary>
public class UnitSkillGuillotineAction : UnitSkillAction
{
    // ボスは「3体ぶん」の価値がある重み
    private const int BossWeight = 3;

    // 着弾の設計値は UnitSkillGuillotineSettings 側に置いている。
    private int chargeHandle = -1;
    /// <summary>
    /// Effect handles returned by UnitSkillFx; -1 means nothing is currently shown, and
    /// CancelTelegraph resets them to that.
    /// </summary>
    private int bandHandle = -1;
    private int coreHandle = -1;
    // 足元の芯レーザーの色(白寄りに飛び道具の線と揃える)
    private static readonly Color CoreLaserColor = new Color(1f, 0.9f, 0.9f, 1f);

    private Vector3 start;      // 実行時の始点(自分の位置)
    private Vector3 direction;  // 実行時の向き

    /// <summary>
    /// Tries one line toward each living enemy that is 0.5 m to SearchRange away on the ground
    /// plane. Each line is scored by the living enemies inside the Length by Width band, with a
    /// boss counting 3. Only a strictly higher score replaces the best, so a tie keeps the earlier
    /// enemy's line.
    /// </summary>
    public override bool TryPlan()
    {
        UnitSkillGuillotineSettings cfg = Skill.Guillotine;
        var enemies = UnitRegistry.GetOpponents(Owner.Faction);
        Vector3 center = OwnerPosition; // 始点は自分の位置

        float halfW = cfg.Width * 0.5f;
        int bestScore = 0;
        int bestCount = 0;
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit c = enemies[i];
            if (!SkillTargeting.IsAlive(c)) continue;
            Vector3 to = c.transform.position - center;
            to.y = 0f;
            float range = to.magnitude;
            if (range < 0.5f || range > SearchRange) continue;
            Vector3 dir = to / range; // その敵の方向へ線を引く
            int count = 0;
            int score = 0;
            for (int j = 0; j < enemies.Count; j++)
            {
                Unit u = enemies[j];
                if (!SkillTargeting.IsAlive(u)) continue;
                if (!SkillTargeting.IsInBand(u.transform.position, center, dir, cfg.Length, halfW)) continue;
                count++;
                score += u.Form == UnitForm.Boss ? BossWeight : 1;
            }
            if (score <= bestScore) continue;
            bestScore = score;
            bestCount = count;
            direction = dir;
            start = new Vector3(center.x, c.transform.position.y, center.z); // Y は狙った敵の高さ
        }

        // A lone boss can meet the minimum: with MinTargets 3, a band holding one boss has count 1
        // but score 3, so it fires. If no line scored above 0, the fields keep their older values
        // and false is returned.
        return bestScore > 0 && (bestCount >= Skill.MinTargets || bestScore >= Skill.MinTargets);
    }

    public override void BeginTelegraph(float castTime)
    {
        UnitSkillGuillotineSettings cfg = Skill.Guillotine;
        Vector3 end = start + direction * cfg.Length;
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            chargeHandle = fx.PlayCharge(OwnerPosition, 2.5f, Skill.EffectColor, castTime);
            // 貫く直線の地面帯(濃いめ)+ 芯レーザー(白い細線)
            Color bandColor = Skill.EffectColor;
            bandColor.a *= 0.45f;
            bandHandle = fx.ShowLine(UnitSkillFx.LineStyle.GroundBand, start, end, cfg.Width, bandColor, castTime);
            coreHandle = fx.ShowLine(UnitSkillFx.LineStyle.GroundBand, start, end, 0.3f, CoreLaserColor, castTime);
        }
        GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
    }

    public override void CancelTelegraph()
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            fx.HideRing(chargeHandle);
            fx.HideLine(bandHandle);
            fx.HideLine(coreHandle);
        }
        chargeHandle = -1;
        bandHandle = -1;
        coreHandle = -1;
    }

    public override Vector3 Execute()
    {
        CancelTelegraph();
        GameObject strike = new GameObject("GuillotineStrike_" + Owner.name);
        strike.transform.position = start;
        strike.AddComponent<SkillGuillotineStrike>().Setup(Owner, Skill, start, direction, Skill.GetPower(Owner));
        // The aim point is the middle of the line, e.g. 20 m out from start for a 40 m Length.
        return start + direction * (Skill.Guillotine.Length * 0.5f);
    }
}
