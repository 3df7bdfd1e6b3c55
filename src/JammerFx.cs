/*
 * Drives the jammer enemy's visuals each frame: an orbiting, bobbing drone, and a glow blink that
 * speeds up as the ability's cooldown nears its end. When the EnemyAbilityRunner raises Activated,
 * a one-shot burst plays: an expanding ring, one lightning line per target, and a JamMarker on
 * each target. The Start methods set timers that Update counts down, and line objects are created
 * lazily and then reused between bursts. When the unit dies, every effect is hidden and the
 * per-frame updates stop.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 妨害兵の演出。ドローンが回って、光が点滅して、能力を使った瞬間は
/// 電波の輪が広がって・相手へ目で追える稲妻が伸びる。
/// **点滅が速くなったら、能力がもうすぐ使われるという合図** にもなる。
/// </summary>
[RequireComponent(typeof(Unit))]
public class JammerFx : MonoBehaviour
{
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>稲妻のジグザグを作り直す間隔(秒)</summary>
    private const float BeamJitterInterval = 0.05f;

    [Header("部品(ツールが入れる)")]
    [Tooltip("ドローンが回る中心。ユニットの子に置く")]
    [SerializeField] private Transform dronePivot;

    [Tooltip("ドローン本体(Drone Pivot の子)。上下に揺らす")]
    [SerializeField] private Transform drone;

    [Tooltip("ドローンのプロペラ。回す")]
    [SerializeField] private Transform droneRotor;

    [Tooltip("稲妻の線を出す位置(アンテナの先)")]
    [SerializeField] private Transform antennaTip;

    [Tooltip("点滅させる光る部品(アンテナの先・ドローンの目)")]
    [SerializeField] private Renderer[] glowRenderers;

    [Tooltip("電波の輪・稲妻・妨害の印に使う、半透明の線のマテリアル" +
             "(AbilityLine.mat を使い回す)")]
    [SerializeField] private Material lineMaterial;

    [Header("ドローンの動き")]
    [Tooltip("ドローンが回る速さ(度/秒)")]
    [SerializeField] private float orbitSpeed = 120f;

    [Tooltip("ドローンが上下に揺れる幅(m)")]
    [SerializeField, Min(0f)] private float bobHeight = 0.08f;

    [Tooltip("ドローンが上下に揺れる速さ(1秒あたりの回数)")]
    [SerializeField, Min(0f)] private float bobSpeed = 1.5f;

    [Tooltip("プロペラが回る速さ(度/秒)")]
    [SerializeField] private float rotorSpeed = 1080f;

    [Header("点滅")]
    [Tooltip("光る部品の色(HDR。明るいほど光って見える)")]
    [SerializeField, ColorUsage(false, true)]
    private Color glowColor = new Color(2.5f, 0.4f, 1.2f, 1f);

    [Tooltip("ふだんの点滅の間隔(秒)")]
    [SerializeField, Min(0.05f)] private float blinkPeriod = 1.2f;

    [Tooltip("妨害の直前の、速い点滅の間隔(秒)")]
    [SerializeField, Min(0.05f)] private float chargeBlinkPeriod = 0.18f;

    [Tooltip("妨害の何秒前から、速く点滅させるか(プレイヤーへの予告)")]
    [SerializeField, Min(0f)] private float chargeWarnTime = 1.5f;

    [Header("妨害した瞬間の演出")]
    [Tooltip("電波の輪が広がりきるまでの秒数")]
    [SerializeField, Min(0.05f)] private float pulseDuration = 0.5f;

    [Tooltip("電波の輪の線の太さ(m)")]
    [SerializeField, Min(0.01f)] private float pulseWidth = 0.2f;

    [Tooltip("稲妻の線が見えている秒数")]
    [SerializeField, Min(0.05f)] private float beamDuration = 0.35f;

    [Tooltip("稲妻の線の太さ(m)")]
    [SerializeField, Min(0.01f)] private float beamWidth = 0.06f;

    [Tooltip("稲妻の線の、ジグザグの点の数")]
    [SerializeField, Min(2)] private int beamPoints = 8;

    [Tooltip("稲妻のジグザグの振れ幅(m)")]
    [SerializeField, Min(0f)] private float beamJitter = 0.25f;

    [Tooltip("稲妻が当たる高さ(相手の足元から、m)")]
    [SerializeField, Min(0f)] private float beamTargetHeight = 1.1f;

    private Unit unit; // RequireComponent(毎フレーム見るので Awake で1回だけ引く)
    private EnemyAbilityRunner runner;

    /// <summary>
    /// Stays magenta unless the runner's ability supplies a color in Start; the ring, the lightning
    /// and the markers all use it.
    /// </summary>
    private Color effectColor = Color.magenta;
    /// <summary>
    /// One block is reused every frame, so the glow changes without creating per-renderer material
    /// instances.
    /// </summary>
    private MaterialPropertyBlock propertyBlock;

    private float blinkClock;
    /// <summary>
    /// The bob is applied as an offset from this captured rest position, so it never drifts.
    /// </summary>
    private Vector3 droneBaseLocalPosition;

    // 妨害した瞬間の演出(電波の輪・稲妻)
    private AbilityRangeCircle pulseRing;
    private float pulseTimer;
    private float pulseRadius;
    private float beamTimer;
    private float beamJitterTimer;
    private readonly List<LineRenderer> beams = new List<LineRenderer>();
    private readonly List<Unit> beamTargets = new List<Unit>();

    private void Awake()
    {
        unit = GetComponent<Unit>();
        propertyBlock = new MaterialPropertyBlock();
        // Captured in Awake, before any bobbing has moved the drone.
        if (drone != null)
            droneBaseLocalPosition = drone.localPosition;
    }

    private void Start()
    {
        // The runner is optional. Without it there is no burst and no fast blink, and the pulse
        // radius falls back to 5.
        runner = GetComponent<EnemyAbilityRunner>();
        if (runner != null)
        {
            runner.Activated += HandleActivated; // 能力を使うたびに、妨害の演出を出す
            effectColor = runner.Ability.EffectColor;
        }

        if (lineMaterial == null)
        {
            Debug.LogWarning($"[妨害兵] {name}: Line Material が未設定です。" +
                "Tools → Defense → 敵:妨害兵・シールド兵を作る を実行してください。", this);
        }
    }

    private void OnDestroy()
    {
        // Unsubscribing stops the runner from calling into a destroyed component.
        if (runner != null)
            runner.Activated -= HandleActivated;
    }

    private void Update()
    {
        if (unit.IsDead)
        {
            HideEffects();
            return; // 倒されたら演出を止める
        }

        float dt = Time.deltaTime;
        UpdateDrone(dt);
        UpdateBlink(dt);
        UpdatePulse(dt);
        UpdateBeams(dt);
    }

    // ドローンの動き -----------------------------------------------

    private void UpdateDrone(float dt)
    {
        if (dronePivot != null)
            dronePivot.Rotate(0f, orbitSpeed * dt, 0f, Space.Self);

        if (drone != null)
        {
            // Time × bobSpeed × 2π gives bobSpeed full up-and-down cycles per second, peaking at
            // ±bobHeight; for example, 1.5 gives one cycle about every 0.67 s.
            float bob = Mathf.Sin(Time.time * bobSpeed * Mathf.PI * 2f) * bobHeight;
            drone.localPosition = droneBaseLocalPosition + new Vector3(0f, bob, 0f);
        }

        if (droneRotor != null)
            droneRotor.Rotate(0f, rotorSpeed * dt, 0f, Space.Self);
    }

    // 点滅 ----------------------------------------------------------

    private void UpdateBlink(float dt)
    {
        if (glowRenderers == null || glowRenderers.Length == 0)
            return;

        // 妨害の直前だけ速く点滅させる
        float period = runner != null && runner.CooldownRemaining <= chargeWarnTime
            ? chargeBlinkPeriod : blinkPeriod;
        // The clock advances in cycles, not seconds, so switching periods changes the speed
        // without jumping the phase.
        blinkClock += dt / period;
        // The sine is mapped to 0–1 and then to 0.25–1, so the glow dims but never goes fully
        // dark.
        float strength = Mathf.Lerp(0.25f, 1f, 0.5f + 0.5f * Mathf.Sin(blinkClock * Mathf.PI * 2f));

        Color c = glowColor * strength;
        propertyBlock.SetColor(EmissionColorId, c);
        // The base color is the HDR glow clamped to 1 per channel, while emission keeps the values
        // above 1; for example, (2.5, 0.4, 1.2) at full strength gives a base of (1, 0.4, 1).
        propertyBlock.SetColor(BaseColorId,
            new Color(Mathf.Min(1f, c.r), Mathf.Min(1f, c.g), Mathf.Min(1f, c.b), 1f));

        for (int i = 0; i < glowRenderers.Length; i++)
        {
            if (glowRenderers[i] != null)
                glowRenderers[i].SetPropertyBlock(propertyBlock);
        }
    }

    // 妨害した瞬間の演出(電波の輪・稲妻) -------------------------------

    private void HandleActivated(IReadOnlyList<Unit> targets)
    {
        // The ring, the beams and the markers all draw with lineMaterial; the markers are skipped
        // inside Attach when it is null.
        StartPulse();
        StartBeams(targets);

        // かかった相手には、妨害のマーク(頭の上に回る輪)を付ける
        for (int i = 0; i < targets.Count; i++)
            JamMarker.Attach(targets[i], lineMaterial, effectColor);
    }

    private void StartPulse()
    {
        if (lineMaterial == null)
            return;
        // Created on the first activation and reused for later pulses.
        if (pulseRing == null)
            pulseRing = AbilityRangeCircle.Create("JamPulse", transform, lineMaterial, pulseWidth);

        pulseRadius = runner != null ? runner.Ability.Radius : 5f; // 能力が無い時の目安の半径
        pulseTimer = pulseDuration;
        pulseRing.SetVisible(true);
    }

    private void UpdatePulse(float dt)
    {
        if (pulseRing == null || pulseTimer <= 0f)
            return;

        pulseTimer -= dt;
        // For example, halfway through a 0.5 s pulse t = 0.5, so the radius is half the ability
        // radius and the alpha is 0.5.
        float t = 1f - Mathf.Clamp01(pulseTimer / pulseDuration); // 0 → 1 に増える
        // Re-centered every frame so the ring follows the moving jammer.
        pulseRing.SetCenter(transform.position);
        // The 0.1 floor keeps the ring from collapsing to a zero radius on its first frame.
        pulseRing.SetRadius(Mathf.Max(0.1f, pulseRadius * t));

        Color c = effectColor;
        c.a = 1f - t; // 広がるほど薄く消える
        pulseRing.SetColor(c);

        if (pulseTimer <= 0f)
            pulseRing.SetVisible(false);
    }

    private void StartBeams(IReadOnlyList<Unit> targets)
    {
        if (lineMaterial == null)
            return;

        // Targets are replaced on each activation. Beam objects are only added when this burst has
        // more targets than any earlier one, and any beams beyond the target count stay hidden in
        // UpdateBeams.
        beamTargets.Clear();
        for (int i = 0; i < targets.Count; i++)
        {
            beamTargets.Add(targets[i]);
            if (beams.Count <= i)
                beams.Add(CreateBeam(i));
        }

        beamTimer = beamDuration;
        // Zero forces the first UpdateBeams call to draw the zigzag at once.
        beamJitterTimer = 0f;
    }

    private LineRenderer CreateBeam(int index)
    {
        GameObject beamObject = new GameObject($"JamBeam{index}");
        beamObject.transform.SetParent(transform, false);

        LineRenderer line = beamObject.AddComponent<LineRenderer>();
        // Uses world space because the line spans from this unit to another unit.
        line.useWorldSpace = true;
        line.positionCount = beamPoints;
        line.widthMultiplier = beamWidth;
        line.numCapVertices = 0;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.sharedMaterial = lineMaterial;
        // Starts hidden; UpdateBeams enables it only while time remains and its target is alive.
        line.enabled = false;
        return line;
    }

    private void UpdateBeams(float dt)
    {
        if (beamTimer <= 0f)
            return;

        beamTimer -= dt;
        beamJitterTimer -= dt;
        bool reshape = beamJitterTimer <= 0f;
        if (reshape)
            beamJitterTimer = BeamJitterInterval; // 稲妻のジグザグを時々作り直す

        Color fade = effectColor;
        // Alpha fades linearly with the remaining beam time; for example, 0.175 s left of 0.35 s
        // gives 0.5.
        fade.a = Mathf.Clamp01(beamTimer / beamDuration);

        // Without an antenna tip, the beam starts 1.5 m above the unit's origin.
        Vector3 from = antennaTip != null ? antennaTip.position : transform.position + Vector3.up * 1.5f;

        for (int i = 0; i < beams.Count; i++)
        {
            LineRenderer line = beams[i];
            Unit target = i < beamTargets.Count ? beamTargets[i] : null;

            // Beams past the current target count, or whose target has died, are hidden. On the
            // final tick beamTimer reaches 0 or below, which disables every beam.
            bool alive = beamTimer > 0f && target != null && !target.IsDead;
            line.enabled = alive;
            if (!alive)
                continue;

            line.startColor = fade;
            line.endColor = fade;

            // Colors update every frame, but the points move only when the reshape interval has
            // elapsed, so the zigzag changes in 0.05 s steps.
            if (!reshape)
                continue;

            // 相手の胸へ、ジグザグの線を引く
            Vector3 to = target.transform.position + Vector3.up * beamTargetHeight;
            for (int p = 0; p < beamPoints; p++)
            {
                // along runs from 0 to 1 across the points; with 8 points each step is 1/7.
                float along = (float)p / (beamPoints - 1);
                Vector3 point = Vector3.Lerp(from, to, along);
                // The endpoints stay fixed, so the beam always joins the antenna to the target;
                // only the inner points are jittered.
                if (p > 0 && p < beamPoints - 1)
                    point += Random.insideUnitSphere * beamJitter;
                line.SetPosition(p, point);
            }
        }
    }

    private void HideEffects()
    {
        if (pulseRing != null)
            pulseRing.SetVisible(false);
        // Clearing the timers ends any burst that is in progress.
        pulseTimer = 0f;
        beamTimer = 0f;
        for (int i = 0; i < beams.Count; i++)
            beams[i].enabled = false;
    }
}
