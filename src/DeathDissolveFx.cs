/*
 * Sets up the break-apart effect for defeated enemy bodies. When an enemy's body is detached, it
 * gathers the body's mesh renderers and adds a BodyDissolve, passing itself, the body lifetime,
 * those renderers and whether the unit is a boss. It exposes the flash, glow, dissolve timing,
 * sink depth and end scale through read-only properties. It also owns one shared world-space
 * particle system, which EmitMotes fills with rising light motes spread over a body's combined
 * bounds. Without a mote material the system is never created, and EmitMotes returns at once.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 倒されたユニットの体(分解された後の本体)を、崩して消す演出の受け口。
/// 倒れた瞬間の白いフラッシュと、消える手前の、体のふちが光る演出の設定をここに置く。
/// 体ごとの演出は BodyDissolve に任せ、ここには光の粒(DissolveMotes)を置く。
///
/// ■流れ
/// 　敵の体が切り離されたイベントを受けたら、体に BodyDissolve を足して、描画コンポーネントと寿命を渡す。
/// 　BodyDissolve はここの設定(光・崩れる時間・沈む深さ・最後の大きさ)を読み、
/// 　光の粒は EmitMotes でここから出す。
/// </summary>
public class DeathDissolveFx : MonoBehaviour
{
    // 倒れた瞬間の光(体の分解と同時に一瞬)
    [Header("光")]
    [Tooltip("倒れた瞬間の白い光の色(発光の色。1 より大きくすると強く光る)と、消えるまでの時間")]
    [SerializeField, ColorUsage(false, true)] private Color flashColor = new Color(1.2f, 1.2f, 1.2f, 1f);
    [SerializeField, Min(0.01f)] private float flashSeconds = 0.12f;

    // 消える手前の予備光
    [Tooltip("消える前に、体のふちを光らせる水色(発光の色)と、光り始めてから崩れ始めるまでの時間")]
    [SerializeField, ColorUsage(false, true)] private Color glowColor = new Color(0.35f, 0.85f, 1.1f, 1f);
    [SerializeField, Min(0f)] private float preGlowSeconds = 0.25f;

    // 崩れ方
    [Header("崩れる")]
    [Tooltip("崩れ始めてから消えるまでの時間(秒)。体が消える時間(2 秒)の、この秒数前から崩れ始める")]
    [SerializeField, Min(0.05f)] private float dissolveSeconds = 0.4f;

    [Tooltip("崩れる間に沈む深さ(m)と、最後の大きさの倍率")]
    [SerializeField, Min(0f)] private float sinkDepth = 0.5f;
    [SerializeField, Range(0.1f, 1f)] private float endScale = 0.7f;

    // 光の粒
    [Header("光の粒の材質(KillFeedbackSetup が入れる)")]
    [Tooltip("光を足して描く、粒用の材質。空なら粒を出さない(光と沈みだけ)")]
    [SerializeField] private Material moteMaterial;

    [Header("光の粒")]
    [SerializeField, Min(0)] private int motesPerBody = 16;

    [SerializeField, Min(0)] private int motesPerBoss = 40;

    [SerializeField] private Color moteColorA = new Color(0.75f, 0.96f, 1f, 1f);
    [SerializeField] private Color moteColorB = Color.white;
    /// <summary>
    /// These Vector2 fields hold a minimum in x and a maximum in y, each passed to Random.Range.
    /// </summary>
    [SerializeField] private Vector2 moteRiseSpeed = new Vector2(0.8f, 1.6f);
    [SerializeField, Min(0f)] private float moteSideSpeed = 0.3f;
    [SerializeField] private Vector2 moteLifetime = new Vector2(0.7f, 1.2f);
    [SerializeField] private Vector2 moteSize = new Vector2(0.06f, 0.14f);

    [Tooltip("この画質の番号以下なら、粒を半分にする(0 = 低)")]
    [SerializeField] private int lowQualityLevel = 0;

    private ParticleSystem moteSystem;
    /// <summary>
    /// Reused on every event to avoid allocating a new list. ToArray then hands BodyDissolve its
    /// own array.
    /// </summary>
    private readonly List<Renderer> rendererBuffer = new List<Renderer>();

    // BodyDissolve から読む
    public Color FlashColor { get { return flashColor; } }
    public float FlashSeconds { get { return flashSeconds; } }
    public Color GlowColor { get { return glowColor; } }
    public float PreGlowSeconds { get { return preGlowSeconds; } }
    public float DissolveSeconds { get { return dissolveSeconds; } }
    public float SinkDepth { get { return sinkDepth; } }
    public float EndScale { get { return endScale; } }

    private void Awake()
    {
        // 光の粒(常駐する 1 つのシステムから出す)
        if (moteMaterial != null)
        {
            // maxParticles of 600 caps how many motes can be alive at once across all dissolving
            // bodies together.
            moteSystem = CreateSystem("DissolveMotes", moteMaterial, 600);
        }
    }

    private void OnEnable()
    {
        GameEvents.OnUnitBodyDetached += HandleUnitBodyDetached;
    }

    private void OnDisable()
    {
        GameEvents.OnUnitBodyDetached -= HandleUnitBodyDetached;
    }

    private void HandleUnitBodyDetached(Unit unit, Transform body, float lifetime)
    {
        // A body that already has a BodyDissolve is skipped, so a repeated event does not stack a
        // second effect.
        if (unit == null || body == null || unit.Faction != Faction.Enemy
            || body.GetComponent<BodyDissolve>() != null)
        {
            return;
        }

        // 描画コンポーネント(SkinnedMeshRenderer / MeshRenderer だけ。見た目ではない粒は数えない)
        rendererBuffer.Clear();
        // Passing true includes inactive children, so renderers that are hidden right now still
        // join the effect.
        body.GetComponentsInChildren(true, rendererBuffer);
        rendererBuffer.RemoveAll(r => !(r is SkinnedMeshRenderer) && !(r is MeshRenderer));
        BodyDissolve dissolve = body.gameObject.AddComponent<BodyDissolve>();
        dissolve.Begin(this, lifetime, rendererBuffer.ToArray(), unit.Form == UnitForm.Boss);
    }

    // BodyDissolve から呼ばれる
    public void EmitMotes(Renderer[] renderers, bool isBoss)
    {
        if (moteSystem == null || renderers == null || renderers.Length == 0)
        {
            return;
        }

        // 描画コンポーネントが 1 つ以上あるかで見る(どれか 1 つの有効状態では決めない)
        bool any = false;
        // The bounds become the union of every non-null renderer's bounds. Starting from the first
        // renderer avoids including the origin of an empty Bounds.
        Bounds bounds = new Bounds();
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] == null) continue;
            if (!any)
            {
                bounds = renderers[i].bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
        }
        if (!any)
        {
            return;
        }

        int count = isBoss ? motesPerBoss : motesPerBody;
        // 画質を下げた時は粒の数も下げる(低は 0。Inspector で決める)
        if (QualitySettings.GetQualityLevel() <= lowQualityLevel)
        {
            count /= 2;
        }

        ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams();
        // Each mote is emitted on its own so that its position, velocity, lifetime, size and color
        // can each be random.
        for (int i = 0; i < count; i++)
        {
            // Positions are uniform inside the axis-aligned bounds, so motes can also appear in
            // empty space around the mesh.
            emitParams.position = new Vector3(
                Random.Range(bounds.min.x, bounds.max.x),
                Random.Range(bounds.min.y, bounds.max.y),
                Random.Range(bounds.min.z, bounds.max.z));
            emitParams.velocity = new Vector3(
                Random.Range(-moteSideSpeed, moteSideSpeed),
                Random.Range(moteRiseSpeed.x, moteRiseSpeed.y),
                Random.Range(-moteSideSpeed, moteSideSpeed));
            emitParams.startLifetime = Random.Range(moteLifetime.x, moteLifetime.y);
            emitParams.startSize = Random.Range(moteSize.x, moteSize.y);
            // 白と水色を混ぜる
            emitParams.startColor = Random.value < 0.6f ? moteColorA : moteColorB;
            moteSystem.Emit(emitParams, 1);
        }
    }

    // 光の粒用のパーティクルシステムを作る
    private ParticleSystem CreateSystem(string objectName, Material material, int max)
    {
        var systemObject = new GameObject(objectName);
        systemObject.transform.SetParent(transform, false);
        var system = systemObject.AddComponent<ParticleSystem>();
        // The new system is first stopped and cleared, so nothing plays before its modules are
        // configured; Play at the end starts it.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = system.main;
        main.loop = true;                                           // 粒は Emit で出すので、システムは止めずに回し続ける
        main.playOnAwake = false;
        // World simulation space keeps motes where they were emitted, even if this object moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = max;
        main.startSpeed = 0f;                                       // 速度は EmitParams で渡す

        var emission = system.emission;
        // With emission and shape both disabled, only explicit Emit calls create particles.
        emission.enabled = false;

        var shape = system.shape;
        shape.enabled = false;

        // 寿命の終わりに向けて 0.2 倍まで小さくなる
        var sizeOverLifetime = system.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Size falls linearly from 1 to 0.2 of the start size, so a 0.1 mote ends at 0.02.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

        var colorOverLifetime = system.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });  // 後半でフェードアウト(消え残しを作らない)
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);

        var rend = systemObject.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = material;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;

        system.Play();
        return system;
    }
}
