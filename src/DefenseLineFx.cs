/*
 * Builds a ground strip for each line of the current map and plays the breach effects. The grid
 * comes either in Start, from MapContext.Current, or later through OnMapReady. Build ignores a
 * repeat of the same grid, so both paths can fire without doubling the strips. On LineBreached it
 * breaks that line's strip, starts smoke at each occupied base and requests a camera glide toward
 * the line. Once OnGameEnded has fired, breach events are ignored. settings is assigned only in
 * Create, which substitutes a fresh default instance when given null.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 防衛ラインの見た目。
/// MapContext.Current からラインを引き取り、地面へ帯を敷く。
///
/// 抜かれたラインでは帯を崩し、占領された基地から煙を上げ、
/// 画面をそちらへ少し寄せて見せる
/// </summary>
public class DefenseLineFx : MonoBehaviour
{
    /// <summary>
    /// Keyed by line so HandleLineBreached can find the strip to break. A line whose strip could
    /// not be built has no entry.
    /// </summary>
    private readonly Dictionary<DefenseLine, DefenseLineStrip> strips =
        new Dictionary<DefenseLine, DefenseLineStrip>();

    private WaveEventFxSettings settings;
    /// <summary>
    /// The grid the strips were last built for. It is also the parent for smoke objects.
    /// </summary>
    private DefenseGrid builtGrid;

    // 勝敗が決まったら、抜けたラインの演出をしない
    private bool isGameEnded;

    // 煙の粒の上限
    private const int SmokeMaxParticles = 80;

    /// <summary>
    /// 演出役を作る。設定が渡されなければ既定の設定を作って使う
    /// </summary>
    public static DefenseLineFx Create(WaveEventFxSettings settings)
    {
        GameObject go = new GameObject("DefenseLineFx");
        DefenseLineFx fx = go.AddComponent<DefenseLineFx>();
        fx.settings = settings;

        if (fx.settings == null)
        {
            // A freshly created instance carries the defaults declared in WaveEventFxSettings, so
            // the later reads of settings always have an object to read.
            fx.settings = ScriptableObject.CreateInstance<WaveEventFxSettings>();
        }

        return fx;
    }

    private void OnEnable()
    {
        GameEvents.OnMapReady += HandleMapReady;
        GameEvents.OnLineBreached += HandleLineBreached;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnMapReady -= HandleMapReady;
        GameEvents.OnLineBreached -= HandleLineBreached;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void Start()
    {
        // Covers a map that was already ready before this component started, after OnMapReady had
        // been raised.
        if (MapContext.Current != null)
        {
            Build(MapContext.Current.Grid);
        }
    }

    private void HandleMapReady(MapContext context)
    {
        if (context != null)
        {
            Build(context.Grid);
        }
    }

    /// <summary>ラインごとの帯を作る。同じグリッドでは作り直さない</summary>
    private void Build(DefenseGrid grid)
    {
        if (grid == null || grid == builtGrid)
        {
            return;
        }

        builtGrid = grid;
        // The map is cleared before the material check. A grid with no material therefore leaves
        // no strips registered, and its breaches skip the strip break.
        strips.Clear();

        // 帯の材質が差されていなければ、警告だけ出して飛ばす
        if (settings.LineStripMaterial == null)
        {
            Debug.LogWarning(
                "[ライン] WaveEventFx の Line Strip Material が空なので、地面の帯は出しません。");
            return;
        }

        int built = 0;
        foreach (DefenseLine line in grid.Lines)
        {
            if (line == null)
            {
                continue;
            }

            DefenseLineStrip strip = DefenseLineStrip.Create(grid.transform, line, settings);
            if (strip != null)
            {
                strips[line] = strip;
                built++;
            }
        }

        Debug.Log($"[ライン] 地面の帯を {built} 本作りました。");
    }

    private void HandleLineBreached(DefenseLine line)
    {
        if (isGameEnded || line == null)
        {
            return;
        }

        // A missing entry leaves strip null, so the break is skipped but the smoke and the camera
        // glide still run.
        strips.TryGetValue(line, out DefenseLineStrip strip);
        if (strip != null)
        {
            strip.PlayBreak();
        }

        // 占領された基地の足元から煙を立てる
        foreach (DefenseBase defenseBase in line.Bases)
        {
            // Only bases occupied at the moment of the breach get smoke. For example, with a
            // threshold of 2 on a three-base line, two plumes appear.
            if (defenseBase != null && defenseBase.IsOccupied)
            {
                PlaySmoke(defenseBase.AttackPoint);
            }
        }

        // 画面を抜かれたラインへ少し寄せる
        if (settings.BreachGlideSeconds > 0f)
        {
            // The glide targets the strip when it exists and otherwise the line's own transform. A
            // duration of zero or less turns the glide off.
            GameEvents.RaiseCameraGlideRequested(
                strip != null ? strip.transform : line.transform,
                settings.BreachGlideDistance,
                settings.BreachGlideSeconds);
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        // Set on a win or a loss and never cleared here, so a breach after the game ends plays
        // nothing.
        isGameEnded = true;
    }

    /// <summary>基地の足元から煙を立ち上らせて消える</summary>
    private void PlaySmoke(Vector3 position)
    {
        Material material = settings.BreachSmokeMaterial;
        float seconds = settings.BreachSmokeSeconds;
        // A missing smoke material or a duration of zero or less turns smoke off entirely.
        if (material == null || seconds <= 0f)
        {
            return;
        }

        GameObject go = new GameObject("BreachSmoke");
        // Parenting to the grid keeps the smoke with the map; without a grid it sits at the scene
        // root. SetParent with false keeps local values, so the world position is set afterwards.
        Transform parent = builtGrid != null ? builtGrid.transform : null;
        go.transform.SetParent(parent, false);
        go.transform.position = position;

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Unity does not allow main.duration to change while a system is playing. The new system
        // is therefore stopped and cleared before it is configured.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // 粒の寿命の範囲(x = 最小、y = 最大)
        Vector2 lifetime = new Vector2(2.0f, 3.2f);

        ParticleSystem.MainModule main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = seconds;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime.x, lifetime.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.0f, 1.8f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f); // 上へゆっくり昇る
        main.maxParticles = SmokeMaxParticles;
        // Hierarchy scaling makes the particle sizes follow the scale of the parent grid.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(14f);

        // 上向きに広がる円すい
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 12f;
        shape.radius = 0.5f;
        // A cone emits along local Z, so turning it -90° about X points the emission upward.
        shape.rotation = new Vector3(-90.0f, 0f, 0f);

        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(settings.BreachSmokeColor);

        // 立ち上るにつれて粒を大きくする
        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Over each particle's life the size multiplier eases from 0.6 to 2.4, on top of a start
        // size between 1.0 and 1.8.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(
            1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2.4f));

        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        ps.Play();

        // The object waits for the emission time plus the longest particle lifetime plus a margin,
        // so no particle is cut off. For example, 1.5 s of smoke keeps it for 1.5 + 3.2 + 0.5 =
        // 5.2 s.
        Destroy(go, seconds + lifetime.y + 0.5f);
    }
}
