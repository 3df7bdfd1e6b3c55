/*
 * Marks a given list of enemies for a fixed duration. Setup makes each living mark vulnerable and
 * creates a ring and a diamond line for it; lines of marks already dead start disabled. Each frame
 * UpdateSnipes fires one shot from the owner at the next living mark per ShotInterval, and
 * UpdateMarks moves, spins, shrinks and fades the lines and pops those whose target died. When age
 * reaches the duration, or on Despawn, FinishDespawn logs shots and kills and destroys the object.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 撃ち屋の狩り:選ばれた相手の頭上に回る輪とダイヤの印を出し、効果時間の間
/// 受けるダメージを増やし(<see cref="Unit.ApplyVulnerability"/>)、短い間隔で1体ずつ狙撃する。
/// 印は終わりに近づくほど縮んで薄れ、印を受けた相手が倒れたら印も弾けて消える。
/// </summary>
public class SkillHuntMarks : SkillSummon
{
    private const int RingPoints = 16;

    /// <summary>印の輪が回る速さ(度/秒)。</summary>
    private const float SpinSpeed = 120f;

    private UnitSkillHuntSettings settings;
    private float power;
    private float duration;

    private Unit[] targets = new Unit[0];
    private LineRenderer[] rings = new LineRenderer[0];
    private LineRenderer[] diamonds = new LineRenderer[0];
    private float age;
    private float shotTimer;
    /// <summary>
    /// This is the index of the next mark to snipe. It only moves forward, so each mark is shot at
    /// most once.
    /// </summary>
    private int nextShot;
    private bool isDespawned;

    private int kills;
    private int shotsFired;

    public void Setup(Unit owner, UnitSkillData skill, IReadOnlyList<Unit> marks, float damage)
    {
        settings = skill.Hunt;
        power = damage;
        duration = Mathf.Max(0.5f, skill.Duration);
        // The first shot comes after FirstShotDelay and later ones every ShotInterval.
        shotTimer = settings.FirstShotDelay;

        int count = marks.Count;
        targets = new Unit[count];
        rings = new LineRenderer[count];
        diamonds = new LineRenderer[count];

        Material material = UnitSkillFx.Current != null ? UnitSkillFx.Current.LineMaterial : null;
        int marked = 0;
        for (int i = 0; i < count; i++)
        {
            Unit target = marks[i];
            targets[i] = target;
            rings[i] = CreateLine(string.Format("MarkRing{0}", i), material, RingPoints, 0.06f);
            diamonds[i] = CreateLine(string.Format("MarkDiamond{0}", i), material, 4, 0.05f);
            // Only marks alive now get vulnerability and count as marked. A dead one keeps its
            // array slot, but its lines stay off, which also keeps it out of the kill count.
            if (SkillTargeting.IsAlive(target)) { target.ApplyVulnerability(settings.Vulnerability, duration); marked++; }
            else { rings[i].enabled = false; diamonds[i].enabled = false; }
        }
        RegisterSummon(owner, skill);
        SkillTally.AddControl(skill, marked);
        Debug.Log(string.Format("[スキル] {0} の狂犬の狩り:{1}体に印(受けるダメージ ×{2:F2}、{3:F0}秒)、狙撃1発 {4:F0}", owner.name, marked, settings.Vulnerability, duration, power), this);
    }

    private void Update()
    {
        if (isDespawned || settings == null) { return; }
        float dt = Time.deltaTime;
        age += dt;
        UpdateSnipes(dt);
        UpdateMarks();
        if (age >= duration) { FinishDespawn(); }
    }

    /// <summary>間隔ごとに、まだ生きている次の印1体へ狙撃1発(持ち主がいなくなったら撃たない)。</summary>
    private void UpdateSnipes(float dt)
    {
        if (nextShot >= targets.Length || IsOwnerGone) { return; }
        shotTimer -= dt;
        if (shotTimer > 0f) { return; }
        // The timer resets before a target is sought, so if every remaining mark is dead this
        // interval passes without a shot.
        shotTimer = settings.ShotInterval;

        while (nextShot < targets.Length && !SkillTargeting.IsAlive(targets[nextShot])) { nextShot++; }
        if (nextShot >= targets.Length) { return; }

        Unit target = targets[nextShot];
        nextShot++;
        Vector3 aim = target.transform.position + Vector3.up;
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null)
        {
            // Shots start 1.4 units above the owner; Owner is read only after the IsOwnerGone
            // check at the top.
            Vector3 muzzle = Owner.transform.position + Vector3.up * 1.4f;
            fx.PlayShot(muzzle, aim, settings.MarkColor, 0.14f, 1.1f);
            fx.PlayFlash(aim, 1.4f, settings.MarkColor, 0.12f);
        }
        SkillTally.Hit(Skill, target, power);
        shotsFired++;
        GameEvents.RaiseSoundRequested(SoundId.SkillShot);
    }

    /// <summary>印を標的に追従させて回し、時間とともに縮めて終わり際に薄くする。
    /// 倒れた標的の印は弾けて消える。</summary>
    private void UpdateMarks()
    {
        // fade goes from 1 to 0 over the duration. The ring shrinks to 45% of MarkSize, and alpha
        // drops only in the last 15%; for example, fade 0.075 halves it.
        float fade = Mathf.Clamp01(1f - age / duration);
        float ringRadius = settings.MarkSize * Mathf.Lerp(0.45f, 1f, fade);
        float spin = age * SpinSpeed;
        Color wanted = settings.MarkColor;
        wanted.a *= fade < 0.15f ? fade / 0.15f : 1f;

        for (int m = 0; m < targets.Length; m++)
        {
            LineRenderer ring = rings[m];
            // Disabled rings are skipped, so each death is counted and burst only once.
            if (ring == null || !ring.enabled) { continue; }
            Unit target = targets[m];
            if (!SkillTargeting.IsAlive(target))
            {
                ring.enabled = false;
                diamonds[m].enabled = false;
                kills++;
                UnitSkillFx fx = UnitSkillFx.Current;
                if (fx != null)
                {
                    // The ring still holds last frame's points, so point 0 minus MarkHeight lies
                    // one ring radius from where the target stood last frame, at its base height.
                    fx.PlayBurst(ring.GetPosition(0) - Vector3.up * settings.MarkHeight, 2.5f, settings.MarkColor);
                }
                continue;
            }

            Vector3 center = target.transform.position + Vector3.up * settings.MarkHeight;
            for (int i = 0; i < RingPoints; i++)
            {
                float t = (spin + i * 360f / RingPoints) * Mathf.Deg2Rad;
                ring.SetPosition(i, center + new Vector3(Mathf.Cos(t) * ringRadius, 0f, Mathf.Sin(t) * ringRadius));
            }
            for (int i = 0; i < 4; i++)
            {
                // The diamond turns the opposite way at 1.5 times the ring's speed, with its
                // corners at 55% of the ring radius.
                float t = (-spin * 1.5f + i * 90f) * Mathf.Deg2Rad;
                float arm = ringRadius * 0.55f;
                diamonds[m].SetPosition(i, center + new Vector3(Mathf.Cos(t) * arm, 0f, Mathf.Sin(t) * arm));
            }
            ring.startColor = wanted;
            ring.endColor = wanted;
            diamonds[m].startColor = wanted;
            diamonds[m].endColor = wanted;
        }
    }

    private LineRenderer CreateLine(string objectName, Material material, int points, float width)
    {
        GameObject lineObject = new GameObject(objectName);
        lineObject.transform.SetParent(transform, false);
        LineRenderer lr = lineObject.AddComponent<LineRenderer>();
        // Points are in world space, so the lines follow the targets rather than this object. loop
        // closes both the 16-point ring and the 4-point diamond.
        lr.useWorldSpace = true;
        lr.loop = true;
        lr.positionCount = points;
        lr.widthMultiplier = width;
        lr.numCapVertices = 0;
        lr.numCornerVertices = 0;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.sharedMaterial = material;
        return lr;
    }

    /// <summary>効果時間が切れたときと同じ終わり方をする。</summary>
    public override void Despawn(bool immediate)
    {
        FinishDespawn();
    }

    private void FinishDespawn()
    {
        if (isDespawned) { return; }
        isDespawned = true;
        Debug.Log(string.Format("[スキル] 狂犬の狩りが終わった:狙撃 {0}発、印の付いた敵が {1}体 倒れた", shotsFired, kills), this);
        Destroy(gameObject);
    }
}
