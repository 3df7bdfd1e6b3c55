/*
 * Drives a shield unit's effects every frame. Glow renderers pulse through one shared
 * MaterialPropertyBlock; the pulse speeds up while the EnemyAbilityRunner's remaining cooldown is
 * within the warning time and brightens briefly after Unit.FrontGuarded. On the runner's Activated
 * event, an expanding, fading ring starts and a BarrierDome is attached to each target. The
 * runner, found in Start, supplies the color and ring radius; without it the glow never enters
 * warning mode, the ring uses 5 m, and the color stays cyan. While the unit is dead, Update only
 * hides the ring.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// シールド兵が持つ物に付ける演出。
///
/// - 盾のふちと発生器がふだんから光る。バリアを張る直前は速く点滅して知らせる
///   (能力の cooldown 残りを EnemyAbilityRunner から読む。プレイヤーは止めに来られる)。
/// - 正面で攻撃を防いだ時、盾のふちが一瞬明るくなる(Unit.FrontGuarded)。
/// - バリアを張った瞬間、発生器から半透明の輪が広がる。
/// - バリアを張っている味方には半透明のドーム(BarrierDome)が付く。
///
/// 光る部品は MaterialPropertyBlock で、広がる輪は色を変えて光らせる。
/// </summary>
[RequireComponent(typeof(Unit))]
public class ShieldFx : MonoBehaviour
{
    [Header("部品(ツールが入れる)")]
    [Tooltip("光らせる部品(盾のふち・発生器の輪)")]
    [SerializeField] private Renderer[] glowRenderers;

    [Tooltip("バリアの膜に使う形(球)")]
    [SerializeField] private Mesh domeMesh;

    [Tooltip("バリアの膜のマテリアル(半透明の加算)")]
    [SerializeField] private Material domeMaterial;

    [Tooltip("広がる輪に使う、半透明の線のマテリアル(AbilityLine.mat を使い回す)")]
    [SerializeField] private Material lineMaterial;

    [Header("光り方")]
    [Tooltip("光る部品の色(HDR。明るいほど光って見える)")]
    [ColorUsage(false, true)]
    [SerializeField] private Color glowColor = new Color(0.4f, 1.6f, 2.6f, 1f);

    [Tooltip("ふだんの光の強弱の間隔(秒)")]
    [SerializeField, Min(0.05f)] private float glowPeriod = 1.6f;

    [Tooltip("バリアを張る直前の、速い点滅の間隔(秒)")]
    [SerializeField, Min(0.05f)] private float chargeBlinkPeriod = 0.2f;

    [Tooltip("バリアを張る何秒前から、速く点滅させるか(プレイヤーへの予告)")]
    [SerializeField, Min(0f)] private float chargeWarnTime = 1.2f;

    [Tooltip("正面で防いだ時に、盾が明るくなる倍率")]
    [SerializeField, Min(1f)] private float guardFlashBoost = 3f;

    [Tooltip("正面で防いだ時の光が、元に戻るまでの秒数")]
    [SerializeField, Min(0.01f)] private float guardFlashTime = 0.15f;

    [Header("バリアを張った瞬間の演出")]
    [Tooltip("輪が広がりきるまでの秒数")]
    [SerializeField, Min(0.05f)] private float pulseDuration = 0.6f;

    [Tooltip("輪の線の太さ(m)")]
    [SerializeField, Min(0.01f)] private float pulseWidth = 0.25f;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    private Unit unit;
    private EnemyAbilityRunner runner;
    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// Cyan until Start copies the ability's color from the runner.
    /// </summary>
    private Color effectColor = Color.cyan;

    // 光り方
    private float glowClock;
    private float guardFlashTimer;

    // バリアを張った瞬間の輪
    private AbilityRangeCircle pulseRing;
    private float pulseTimer;
    private float pulseRadius;

    private void Awake()
    {
        unit = GetComponent<Unit>();
        propertyBlock = new MaterialPropertyBlock();
    }

    private void OnEnable()
    {
        // FrontGuarded follows enable and disable, while the runner subscription lasts from Start
        // to OnDestroy.
        unit.FrontGuarded += HandleFrontGuarded;
    }

    private void OnDisable()
    {
        unit.FrontGuarded -= HandleFrontGuarded;
    }

    private void Start()
    {
        runner = GetComponent<EnemyAbilityRunner>();
        if (runner != null)
        {
            runner.Activated += HandleActivated;
            effectColor = runner.Ability.EffectColor;
        }

        if (lineMaterial == null || domeMaterial == null || domeMesh == null)
        {
            Debug.LogWarning(
                $"[シールド兵] {name}: 輪か膜の設定が足りません。Tools → Defense → 敵:妨害兵・シールド兵を作る を実行してください。",
                this);
        }
    }

    private void OnDestroy()
    {
        if (runner != null)
        {
            runner.Activated -= HandleActivated;
        }
    }

    private void Update()
    {
        if (unit.IsDead)
        {
            // The glow is not updated while dead, so the renderers keep the last property block
            // they were given.
            HideEffects();
            return;
        }

        var dt = Time.deltaTime;
        UpdateGlow(dt);
        UpdatePulse(dt);
    }

    private void HandleFrontGuarded()
    {
        guardFlashTimer = guardFlashTime;
    }

    // ───────────────────────── 光り方 ─────────────────────────

    // 光る部品はレンダラー単位なので、MaterialPropertyBlock で光らせる。
    private void UpdateGlow(float dt)
    {
        if (glowRenderers == null || glowRenderers.Length == 0)
        {
            return;
        }

        // バリアを張る直前は速く点滅させる(EnemyAbilityRunner の残りクールダウンで分かる)
        var warning = runner != null && runner.CooldownRemaining <= chargeWarnTime;
        var period = warning ? chargeBlinkPeriod : glowPeriod;

        glowClock += dt / period;
        // The sine is mapped to 0..1 and then into 0.4..1, so the glow never falls below 40
        // percent.
        var strength = Mathf.Lerp(0.4f, 1f, 0.5f + 0.5f * Mathf.Sin(glowClock * Mathf.PI * 2f));

        if (guardFlashTimer > 0f)
        {
            guardFlashTimer -= dt;
            // The multiplier starts near guardFlashBoost (3) and falls linearly to 1 over
            // guardFlashTime as the timer counts down.
            strength *= Mathf.Lerp(1f, guardFlashBoost, Mathf.Clamp01(guardFlashTimer / guardFlashTime));
        }

        var color = glowColor * strength;
        propertyBlock.SetColor(EmissionColorId, color);
        // Base color is capped at 1 per channel because the HDR emission can exceed it. The
        // default glowColor at strength 1 gives a base of (0.4, 1, 1).
        propertyBlock.SetColor(BaseColorId, new Color(Mathf.Min(1f, color.r), Mathf.Min(1f, color.g), Mathf.Min(1f, color.b), 1f));
        for (var i = 0; i < glowRenderers.Length; i++)
        {
            if (glowRenderers[i] != null)
            {
                // One block is reused for every renderer, so all of them glow in step.
                glowRenderers[i].SetPropertyBlock(propertyBlock);
            }
        }
    }

    // ───────────────────────── バリアの演出 ─────────────────────────

    private void HandleActivated(IReadOnlyList<Unit> targets)
    {
        StartPulse();
        for (var i = 0; i < targets.Count; i++)
        {
            // Each unit reported by the activation gets a dome in the ability's color.
            BarrierDome.Attach(targets[i], domeMesh, domeMaterial, effectColor);
        }
    }

    // 発生器から広がる輪(AbilityRangeCircle を動かしているだけ)
    private void StartPulse()
    {
        if (lineMaterial == null)
        {
            return;
        }

        if (pulseRing == null)
        {
            // The ring is created once and reused. A new activation only resets radius and timer,
            // restarting the animation.
            pulseRing = AbilityRangeCircle.Create("BarrierPulse", transform, lineMaterial, pulseWidth);
        }

        // The ring expands to the ability's radius, or 5 m without a runner.
        pulseRadius = runner != null ? runner.Ability.Radius : 5f;
        pulseTimer = pulseDuration;
        pulseRing.SetVisible(true);
    }

    private void UpdatePulse(float dt)
    {
        if (pulseRing == null || pulseTimer <= 0f)
        {
            return;
        }

        pulseTimer -= dt;
        // t rises from 0 to 1 as the timer counts down. Example: duration 0.6 and radius 5; after
        // 0.3 s, t = 0.5, so the radius is 2.5 and alpha is 0.5.
        var t = 1f - Mathf.Clamp01(pulseTimer / pulseDuration);
        // The center is reset each frame so the ring follows a moving unit.
        pulseRing.SetCenter(transform.position);
        pulseRing.SetRadius(Mathf.Max(0.1f, pulseRadius * t));

        var color = effectColor;
        color.a = 1f - t;
        pulseRing.SetColor(color);

        if (pulseTimer <= 0f)
        {
            pulseRing.SetVisible(false);
        }
    }

    private void HideEffects()
    {
        if (pulseRing != null)
        {
            pulseRing.SetVisible(false);
        }

        // Zeroing the timer makes UpdatePulse return early until the next activation.
        pulseTimer = 0f;
    }
}
