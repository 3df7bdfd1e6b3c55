/*
 * Drops a blade along a straight band in front of the owner. Setup records the line, starts the
 * drop countdown and asks the effects system for a falling-blade line. When the countdown reaches
 * zero, Update calls Strike and then removes the object. Strike damages the opponents collected in
 * the band, then adds the scar, explosions, shake and sound.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 処刑官の断頭台:前へ細長い刃が立ち、まっすぐ落ちて帯の中の敵を斬り、
/// 地面に残る細い焦げ跡に消える。動くものではない(撃つ・追う・回る いずれもしない)ので、
/// <see cref="SkillGunSummon"/> の銃の経路は使わず、<see cref="SkillSummon"/> を直接継いでいる。
/// 消えるのは自分、焦げ跡は <see cref="UnitSkillFx"/> が決められた時間で消す。
/// </summary>
public class SkillGuillotineStrike : SkillSummon
{
    /// <summary>地面に残る焦げ跡の色。</summary>
    private static readonly Color ScarColor = new Color(0.6f, 0.05f, 0.08f, 0.85f);

    private UnitSkillGuillotineSettings settings;
    private Faction faction;
    private Vector3 start;
    private Vector3 direction;
    private float power;
    private Color color;
    private float dropTimer;
    private bool isDespawned;

    private readonly List<Unit> hits = new List<Unit>();

    /// <summary>数値・見た目は <see cref="UnitSkillData"/> の <see cref="UnitSkillGuillotineSettings"/> から読む。</summary>
    public void Setup(Unit owner, UnitSkillData skill, Vector3 lineStart, Vector3 lineDirection, float bladePower)
    {
        settings = skill.Guillotine;
        faction = owner.Faction;
        start = lineStart;
        direction = lineDirection;
        power = bladePower;
        color = skill.EffectColor;
        // This is the countdown to impact. The blade line shown below lasts DropTime + 0.45 s, so
        // it stays visible briefly after the hit.
        dropTimer = settings.DropTime;
        RegisterSummon(owner, skill);

        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            Vector3 end = start + direction * settings.Length;
            fx.ShowLine(UnitSkillFx.LineStyle.Blade, start, end, settings.BladeHeight, color, settings.DropTime + 0.45f, settings.DropHeight, settings.DropTime);
        }
    }

    private void Update()
    {
        if (isDespawned || settings == null) { return; }
        dropTimer -= Time.deltaTime;
        if (dropTimer > 0f) { return; }

        Strike();
        // Despawn sets isDespawned at once, so Strike runs exactly once.
        Despawn(false);
    }

    /// <summary>落ち切った刃:帯の中の敵にダメージ、焦げ跡・爆発・揺れ・音。
    /// 爆発は決められた数だけ起こし、命中した敵の位置から順に使い、足りない分は帯の上に等間隔で置く。</summary>
    private void Strike()
    {
        float length = settings.Length;
        // The band is Width wide, so half of it is passed as the side distance; the results go
        // into the reused hits list.
        SkillTargeting.CollectInBand(UnitRegistry.GetOpponents(faction), start, direction, length, settings.Width * 0.5f, hits);
        int struck = SkillTally.HitAll(Skill, hits, power);

        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            Vector3 end = start + direction * length;
            fx.ShowLine(UnitSkillFx.LineStyle.GroundScar, start, end, settings.Width * 0.6f, ScarColor, settings.ScarSeconds, 0f, 0f);
            int blasts = settings.ExplosionCount;
            for (int i = 0; i < blasts; i++)
            {
                // With 3 blasts and 1 hit, blast 0 lands on the hit enemy and blasts 1 and 2 at
                // 2/4 and 3/4 of the length. A null entry also falls back to this even spacing.
                Vector3 point = (i < hits.Count && hits[i] != null)
                    ? hits[i].transform.position
                    : start + direction * (length * (i + 1) / (blasts + 1));
                fx.PlayExplosion(point, settings.Width);
                fx.PlayBurst(point, settings.Width * 1.5f, color);
            }
        }
        UnitSkillFx.Shake(settings.ShakeStrength, settings.ShakeSeconds);
        GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);
        Debug.Log(string.Format("[スキル] {0} の断頭台:{1}体に命中、1体 {2:F0} ダメージ", Owner != null ? Owner.name : "?", struck, power), this);
    }

    /// <summary>即時かどうかに関わらず、その場で消える。</summary>
    public override void Despawn(bool immediate)
    {
        if (isDespawned) { return; }
        isDespawned = true;
        Destroy(gameObject);
    }
}
