/*
 * Shows rings, explosions and sounds for abilities and unit skills by listening to GameEvents
 * while the component is enabled. Awake builds a fixed pool of burst rings and four warning rings
 * up front. After that, the handlers only move, recolor and show rings, and Update animates them
 * each frame. A bombard first places a blinking warning ring at the target, and each missile
 * impact hides the nearest active warning and plays an explosion and a burst. Mines, slows, ally
 * buffs and skills play bursts straight away. Both pools hand out slots in turn, so when they are
 * full the oldest ring is overwritten.
 */
using UnityEngine;

/// <summary>
/// 【アビリティ】アビリティの効果が出る場所に、演出を出す。
/// GameEvents.OnAbilityUsed / OnAbilityMineExploded / OnAbilityMissileImpact / OnUnitSkillActivated を聞き、
/// 輪を描き直す CustomAttack.AbilityRangeCircle を使い回して演出を出す。
/// - 砲撃:狙った場所に「ここに落ちる」の円を出し、着弾で爆発と輪を出す
/// - 地雷:置いた場所に輪が広がっていき、爆発した時は爆発の演出と輪が大きく広がる
/// - 足止め:狙った場所に、遅くする範囲の輪を広げる
/// - 味方の強化:いる味方の上に輪を出す
/// 輪は作りかけておき、色と大きさと表示を切り替えて使い回す(毎回 new すると Play のたびに
/// 作り直して重くなるため、CLAUDE.md の性能指針に従う)。
/// 単発の演出は一定秒数で消えるように自分で消す。
/// </summary>
public class AbilityEffectPlayer : MonoBehaviour
{
    [Tooltip("輪を描くマテリアル(Particles/Unlit の半透明。AbilitySetup が入れる)")]
    [SerializeField] private Material lineMaterial;

    [Tooltip("同時に出せる輪の数。足りない時は、一番古い輪を使い回す")]
    [SerializeField, Min(1)] private int poolSize = 24;

    [Tooltip("輪が広がって消えるまでの秒数")]
    [SerializeField, Min(0.05f)] private float burstDuration = 0.6f;

    [Tooltip("輪の線の太さ(m)")]
    [SerializeField, Min(0.01f)] private float burstLineWidth = 0.35f;

    [Tooltip("味方の強化で、味方1体ごとに出す輪の半径(m)")]
    [SerializeField, Min(0.1f)] private float allyBurstRadius = 1.2f;

    [Tooltip("味方の強化で輪を出す味方の数の上限(多すぎると、画面がうるさく重くなるため)")]
    [SerializeField, Min(0)] private int maxAllyBursts = 20;

    [Header("爆発")]
    [Tooltip("砲撃の着弾・地雷の爆発で出す、爆発の演出(同じオブジェクトの AbilityExplosionFx。AbilitySetup が入れる)")]
    [SerializeField] private AbilityExplosionFx explosionFx;

    [Tooltip("【LX-3】大型ミサイルの爆発の強さ(粒の数と光の倍率。ふつうの1発は 1)。仮置き")]
    [SerializeField, Min(1f)] private float heavyExplosionPower = 1.6f;

    [Tooltip("砲撃を使ってから砲弾が着くまで、狙った場所に出す「ここに落ちる」の円の色")]
    [SerializeField] private Color warningColor = new Color(1f, 0.2f, 0.15f, 1f);

    [Tooltip("「ここに落ちる」の円を点滅させる速さ(1秒に何回か)")]
    [SerializeField, Min(0f)] private float warningBlinkSpeed = 6f;

    // 同時に出す「ここに落ちる」の円の数
    private const int WarningCount = 4;

    // 予告の円(着弾で消す)
    private AbilityRangeCircle[] warnings = new AbilityRangeCircle[0];
    /// <summary>
    /// These share their index with warnings: the center is used to match impacts, and the flag
    /// marks which slots are blinking.
    /// </summary>
    private Vector3[] warningCenters = new Vector3[0];
    private bool[] isWarning = new bool[0];
    /// <summary>
    /// A single running clock means every active warning blinks in the same phase.
    /// </summary>
    private float warningTime;
    private int nextWarning;

    // 輪のプール(作るのは Awake。描き直しと表示のオンオフだけ)
    private AbilityRangeCircle[] circles = new AbilityRangeCircle[0];
    /// <summary>
    /// radii stores the final radius and colors stores the base color. Update grows from the radius
    /// and fades the alpha of the base color.
    /// </summary>
    private float[] radii = new float[0];
    private Color[] colors = new Color[0];
    private float[] elapsed = new float[0];
    private bool[] isPlaying = new bool[0];
    /// <summary>
    /// This is the next pool slot to hand out. It wraps with modulo.
    /// </summary>
    private int nextIndex;

    private void Awake()
    {
        // The fields start as empty arrays, so PlayBurst and ShowWarning return early until these
        // pools exist.
        circles = new AbilityRangeCircle[poolSize];
        radii = new float[poolSize];
        colors = new Color[poolSize];
        elapsed = new float[poolSize];
        isPlaying = new bool[poolSize];
        for (int i = 0; i < poolSize; i++)
        {
            circles[i] = AbilityRangeCircle.Create("Burst" + i, transform, lineMaterial, burstLineWidth);
            circles[i].SetVisible(false);
        }

        warnings = new AbilityRangeCircle[WarningCount];
        warningCenters = new Vector3[WarningCount];
        isWarning = new bool[WarningCount];
        for (int i = 0; i < WarningCount; i++)
        {
            warnings[i] = AbilityRangeCircle.Create("Warning" + i, transform, lineMaterial, burstLineWidth);
            warnings[i].SetVisible(false);
        }

        // 爆発の演出(同じオブジェクトに付いているもの。入っていなければ探す)
        if (explosionFx == null)
        {
            // This can still be null after the lookup, which is why every explosion call checks it
            // first.
            explosionFx = GetComponent<AbilityExplosionFx>();
        }
    }

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable means a disabled player keeps no
        // handlers on these events.
        GameEvents.OnAbilityUsed += HandleAbilityUsed;
        GameEvents.OnAbilityMineExploded += HandleMineExploded;
        GameEvents.OnAbilityMissileImpact += HandleMissileImpact;
        GameEvents.OnUnitSkillActivated += HandleUnitSkillActivated;
    }

    private void OnDisable()
    {
        GameEvents.OnUnitSkillActivated -= HandleUnitSkillActivated;
        GameEvents.OnAbilityUsed -= HandleAbilityUsed;
        GameEvents.OnAbilityMineExploded -= HandleMineExploded;
        GameEvents.OnAbilityMissileImpact -= HandleMissileImpact;
    }

    private void Update()
    {
        // 予告の円の点滅
        UpdateWarnings();

        for (int i = 0; i < circles.Length; i++)
        {
            if (!isPlaying[i]) continue;

            // This uses scaled time, so a time scale of 0 freezes rings mid-animation.
            elapsed[i] += Time.deltaTime;
            float progress = elapsed[i] / burstDuration;
            if (progress >= 1f)
            {
                isPlaying[i] = false;
                circles[i].SetVisible(false);
                continue;
            }

            // 2割の大きさの輪から広がり、だんだん薄くなって消える
            float eased = 1f - (1f - progress) * (1f - progress);
            circles[i].SetRadius(Mathf.Lerp(radii[i] * 0.2f, radii[i], eased));
            Color c = colors[i];
            c.a *= 1f - progress;
            circles[i].SetColor(c);
        }
    }

    private void HandleAbilityUsed(AbilityData ability, Vector3 point)
    {
        if (ability == null) return;

        switch (ability.Type)
        {
            case AbilityType.Bombard:
                // 砲撃は「予約」。着弾した時に爆発の効果が出る(HandleMissileImpact)
                ShowWarning(point, AbilityLevelService.GetStats(ability).Radius);
                GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
                break;
            case AbilityType.Slow:
                PlayBurst(point, AbilityLevelService.GetStats(ability).Radius, ability.EffectColor);
                GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
                break;
            case AbilityType.Mine:
                // 置いた場所を小さい輪で示す(爆発の演出は、地雷が爆発したとき・HandleMineExploded)
                PlayBurst(point, ability.TriggerRadius, ability.EffectColor);
                GameEvents.RaiseSoundRequested(SoundId.Place);
                break;
            case AbilityType.AllyBuff:
                PlayAllyBursts(ability.EffectColor);
                GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
                break;
        }
    }

    private void HandleUnitSkillActivated(Unit unit, UnitSkillData skill, Vector3 point)
    {
        if (unit == null || skill == null) return;

        // 段階のある能力は、別の所で演出を出す
        if (UnitSkillTypeInfo.IsStaged(skill.Type)) return;

        // A scale of 1 is passed here. The public PlaySkillEffect lets other callers enlarge or
        // shrink the same effect.
        PlaySkillEffect(skill, unit.transform.position, point, 1f);
    }

    /// <summary>
    /// 能力の演出を出す。radiusScale で大きさを変えられる。
    /// </summary>
    public void PlaySkillEffect(UnitSkillData skill, Vector3 selfPosition, Vector3 point, float radiusScale)
    {
        if (skill == null) return;

        switch (skill.Type)
        {
            case UnitSkillType.AreaDamage:
                // 狙った場所で爆発する。地面の円も出す
                if (explosionFx != null)
                {
                    explosionFx.Play(point, skill.Radius * radiusScale);
                }
                PlayBurst(point, skill.Radius * radiusScale, skill.EffectColor);
                GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);
                break;

            case UnitSkillType.AreaDebuff:
                // 足止めは使った場所から広がる
                PlayBurst(selfPosition, skill.Radius * radiusScale, skill.EffectColor);
                GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
                break;

            default:
                // 味方の強さを上げる系は、自分を中心に出す
                PlayBurst(selfPosition, allyBurstRadius * 1.5f * radiusScale, skill.EffectColor);
                GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
                break;
        }
    }

    private void HandleMineExploded(AbilityData ability, Vector3 point)
    {
        if (ability == null) return;

        AbilityStats stats = AbilityLevelService.GetStats(ability);
        if (explosionFx != null)
        {
            // The blast size and strength come from the leveled stats, so a higher mine level
            // gives a bigger explosion.
            explosionFx.Play(point, stats.Radius, stats.ExplosionPower);
        }
        PlayBurst(point, stats.Radius, ability.EffectColor);
        GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);
    }

    /// <summary>
    /// ミサイルの着弾(点と広さが決まる)で、予告を消して、爆発の効果を出す(砲撃。大型ミサイルも含む)
    /// </summary>
    private void HandleMissileImpact(AbilityData ability, Vector3 point, float radius, bool heavy)
    {
        if (ability == null) return;

        // The match is made by the nearest active center alone, not by ability, so impacts close
        // together can clear each other's warnings. If no warning is active, nothing is hidden.
        HideWarningNear(point);

        if (explosionFx != null)
        {
            // 大型は爆発を強くする
            explosionFx.Play(point, radius, heavy ? heavyExplosionPower : 1f);
        }
        PlayBurst(point, radius, ability.EffectColor);
        GameEvents.RaiseSoundRequested(SoundId.AbilityExplosion);
    }

    /// <summary>
    /// 砲撃の「ここに落ちる」予告を出す。着弾するまで、狙った場所に広さの円を出しておく。
    /// 同時に出せる予告の数は WarningCount で、足りなくなったら一番古い予告を使い回す
    /// </summary>
    private void ShowWarning(Vector3 center, float radius)
    {
        if (warnings.Length == 0) return;

        int index = nextWarning;
        // With four slots the order runs 0, 1, 2, 3, 0.
        nextWarning = (nextWarning + 1) % warnings.Length;

        warningCenters[index] = center;
        isWarning[index] = true;
        warnings[index].SetCenter(center);
        // The 0.1 floor keeps a zero-radius warning visible.
        warnings[index].SetRadius(Mathf.Max(radius, 0.1f));
        warnings[index].SetColor(warningColor);
        warnings[index].SetVisible(true);
    }

    private void HideWarningNear(Vector3 point)
    {
        int hit = -1;
        float best = float.MaxValue;
        for (int i = 0; i < warnings.Length; i++)
        {
            if (!isWarning[i]) continue;

            // Squared distance sorts the same way as true distance without a square root.
            float d = (warningCenters[i] - point).sqrMagnitude;
            if (d < best)
            {
                best = d;
                hit = i;
            }
        }

        if (hit >= 0)
        {
            isWarning[hit] = false;
            warnings[hit].SetVisible(false);
        }
    }

    private void UpdateWarnings()
    {
        warningTime += Time.deltaTime;
        // The sine is mapped from 0–1 onto 0.35–1. With a speed of 6, the alpha swings between 35%
        // and 100% of the warning alpha six times per second.
        float blink = Mathf.Lerp(0.35f, 1f, (Mathf.Sin(warningTime * warningBlinkSpeed * Mathf.PI * 2f) + 1f) * 0.5f);
        Color c = new Color(warningColor.r, warningColor.g, warningColor.b, warningColor.a * blink);
        for (int i = 0; i < warnings.Length; i++)
        {
            // Only active slots are recolored. The full-alpha color set in ShowWarning is replaced
            // by the blink value on the next Update.
            if (isWarning[i]) warnings[i].SetColor(c);
        }
    }

    /// <summary>
    /// 味方の強化:いまいる味方 1体ごとに、小さい輪を出す(上限 maxAllyBursts まで)。
    /// 輪は使った時の味方の位置に出る
    /// </summary>
    private void PlayAllyBursts(Color color)
    {
        var allies = UnitRegistry.Allies;
        int shown = 0;
        // Null and dead allies are skipped without counting, so the cap limits rings actually
        // shown. A cap of 0 shows none.
        for (int i = 0; i < allies.Count && shown < maxAllyBursts; i++)
        {
            Unit ally = allies[i];
            if (ally == null || ally.IsDead) continue;

            // The position is taken once, so rings stay where the allies stood when the ability
            // was used.
            PlayBurst(ally.transform.position, allyBurstRadius, color);
            shown++;
        }
    }

    /// <summary>
    /// 輪を広がって消える演出で出す(プールから1つ使う。同時に出せる数を超えたら一番古い輪を使う)
    /// </summary>
    private void PlayBurst(Vector3 center, float radius, Color color)
    {
        if (circles.Length == 0) return;

        int index = nextIndex;
        // A slot that is still playing is taken over, and its elapsed time is reset to 0.
        nextIndex = (nextIndex + 1) % circles.Length;

        radii[index] = Mathf.Max(radius, 0.1f);
        colors[index] = color;
        elapsed[index] = 0f;
        isPlaying[index] = true;

        circles[index].SetCenter(center);
        // Starting at 20% matches the start of the Lerp in Update, so the ring does not jump on
        // its first frame.
        circles[index].SetRadius(radii[index] * 0.2f);
        circles[index].SetColor(color);
        circles[index].SetVisible(true);
    }
}
