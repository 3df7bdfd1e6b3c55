/*
 * Runs a conveyor belt zone. While a wave is in its combat or boss phase, it repeatedly passes a
 * multiplier to ApplySlow on every living enemy standing on the belt. Each frame it also scrolls
 * and tints the belt's arrow texture: the arrows move only during combat and are tinted with
 * IdleColor otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

public class LabConveyor : MonoBehaviour
{
    // 色
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// The alpha values differ, so the idle belt is faint (0.12) and the running belt is much more
    /// opaque (0.55).
    /// </summary>
    private static readonly Color IdleColor = new Color(0.35f, 0.75f, 1f, 0.12f);
    private static readonly Color RunColor = new Color(1f, 0.6f, 0.15f, 0.55f);

    [Header("数値")]
    [Tooltip("ギミックの数値(Assets/Data/LabGimmickData)")]
    [SerializeField] private LabGimmickData data;

    [Tooltip("ベルトの真ん中の X(ワールド)")]
    [SerializeField] private float laneX;

    [Header("ベルト")]
    [Tooltip("ベルトのある区間(Z の始まり・終わり。ワールド)。この中で、レーンの真ん中(X)の近くにいる敵に効く")]
    [SerializeField] private Vector2[] segments = new Vector2[0];

    [Tooltip("ベルトの上の、矢印の模様の面(全部に同じマテリアル)")]
    [SerializeField] private Renderer[] beltSurfaces = new Renderer[0];

    [Tooltip("矢印の模様の、1回分の長さ(m)。模様を流す速さの計算に使う")]
    [SerializeField, Min(0.1f)] private float patternLength = 3f;

    // 0.25 秒ごとにかける。かかった速さは 0.4 秒で切れるので、止めればすぐに元に戻る
    private const float ApplyInterval = 0.25f;
    /// <summary>
    /// The duration is longer than the interval, so coverage overlaps by 0.15 s and never drops out
    /// between ticks.
    /// </summary>
    private const float ApplyDuration = 0.4f;

    /// <summary>
    /// This starts at 0, so the first combat frame applies the effect at once. It is not reset when
    /// combat ends, so the next combat resumes from whatever remains.
    /// </summary>
    private float applyTimer;

    // 模様のずれ(0〜1 に折り返す)
    private float scroll;

    private WavePhase currentPhase;
    private Material beltMaterial;
    /// <summary>
    /// This is only read by the log message written when combat ends.
    /// </summary>
    private int affectedLastTick;

    private void Awake()
    {
        if (data == null)
        {
            Debug.LogWarning($"[コンベア] {name} に数値(LabGimmickData)が付いていないので、動かしません。", this);
            enabled = false;
            return;
        }

        // 色と模様のずれを変えるので、インスタンスを1枚だけ作って全部の面に付ける
        if (beltSurfaces.Length > 0 && beltSurfaces[0] != null)
        {
            // The copy is shared by every surface, and OnDestroy frees it. The sharedMaterial
            // assets are never modified.
            beltMaterial = new Material(beltSurfaces[0].sharedMaterial) { name = "LabConveyorBelt (Runtime)" };
            foreach (Renderer r in beltSurfaces)
            {
                if (r != null) r.sharedMaterial = beltMaterial;
            }
            // The negative V scale flips the texture vertically. UpdateBelt's negative offset is
            // meant to work together with this flip.
            beltMaterial.mainTextureScale = new Vector2(1f, -1f);
        }
    }

    private void OnDestroy()
    {
        if (beltMaterial != null) Destroy(beltMaterial);
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
    }

    private bool IsCombat => currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss;

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        bool wasCombat = IsCombat;
        currentPhase = phase;
        // The message is logged only on a transition out of combat, not on every phase change.
        if (wasCombat && !IsCombat)
        {
            // かかった分は切れるのを待つ(0.4秒)だけなので、ログだけ出す
            Debug.Log($"[コンベア] 戦闘が終わって止まった(最後に速くした敵 {affectedLastTick}体)。", this);
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;

        if (IsCombat)
        {
            applyTimer -= dt;
            if (applyTimer <= 0f)
            {
                applyTimer = ApplyInterval;
                ApplyToEnemies(data.ConveyorBoostMultiplier);
            }
        }

        UpdateBelt(dt);
    }

    // ベルトの上にいる敵に、倍率をかける
    private void ApplyToEnemies(float multiplier)
    {
        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        int affected = 0;
        // The count is rebuilt from zero on each tick, so it reflects only the latest application.
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit enemy = enemies[i];
            if (enemy == null || enemy.IsDead) continue;
            if (!IsOnBelt(enemy.transform.position)) continue;

            enemy.ApplySlow(multiplier, ApplyDuration);
            affected++;
        }
        affectedLastTick = affected;
    }

    // ベルトの上か(レーンの真ん中の近く・区間の中)
    public bool IsOnBelt(Vector3 position)
    {
        // Lateral check first: with a half width of 1, an enemy at laneX + 1.2 fails before any
        // segment is scanned. An empty segments array always returns false.
        if (Mathf.Abs(position.x - laneX) > data.ConveyorHalfWidth) return false;
        foreach (Vector2 segment in segments)
        {
            if (position.z >= segment.x && position.z <= segment.y) return true;
        }
        return false;
    }

    private void UpdateBelt(float dt)
    {
        // When there are no surfaces, Awake creates no material, so the visuals are skipped. The
        // effect on enemies still runs.
        if (beltMaterial == null) return;

        bool run = IsCombat;
        if (run)
        {
            // 1秒に ConveyorBeltSpeed メートル流す
            scroll = Mathf.Repeat(scroll + data.ConveyorBeltSpeed * dt / patternLength, 1f);
        }
        beltMaterial.mainTextureOffset = new Vector2(0f, -scroll);
        beltMaterial.SetColor(BaseColorId, run ? RunColor : IdleColor);
    }
}
