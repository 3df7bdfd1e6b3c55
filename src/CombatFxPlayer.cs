/*
 * Plays purely visual combat effects in response to game events: sparks and dust at impacts, a
 * dust burst on death, a blob shadow under each spawned unit, a short emission flash on damaged
 * units, and ambient dust placed in front of the camera. Initialize builds the textures,
 * materials, quad mesh and particle systems once. The event handlers then feed positions into
 * PlayImpact and PlayDeathDust, which emit particles by hand into world-space systems whose own
 * emission is off. Flash state lives in two index-aligned lists that Update expires and Forget
 * clears, and only units whose renderers were captured at spawn can flash. Ambient dust is
 * switched on or off by quality level at Start and on quality changes, and LateUpdate moves it
 * along the camera's view.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// 戦いの演出を起こす。見た目だけで、ゲームの結果にもデータにも触れない。
///
/// 出すもの:
/// - 火花。着弾(ゲームのダメージ)のとき、そこから飛び散らせる
/// - 土ぼこり。着弾と、撃破のとき、その一度きり
/// - 足元の影。出現したユニットに、円盤状に
/// - 被弾の光。ユニットのモデルを、一体あたり同時に一つだけ光らせる
/// - 空気中の塵。画質レベルで出し分け、カメラの見ている先に置く
///
/// 約束事:
/// - 負荷の歯止めは、同時に出せる粒の数の上限
/// - 設定の保存をしない。画質が変わった時だけ塵の出し分けを直す
/// </summary>
public class CombatFxPlayer : MonoBehaviour
{
    [Header("着弾の火花")]
    [Tooltip("火花の材質(光を足して描く、粒用の材質)。空なら火花を出さない")]
    [SerializeField] private Material sparkMaterial;
    [Tooltip("1回の着弾で出す火花の数")]
    [SerializeField, Min(0)] private int sparksPerHit = 6;
    [SerializeField] private Color sparkColor = new Color(1f, 0.72f, 0.38f, 1f);
    [SerializeField, Min(0f)] private float sparkSpeedMin = 3f;
    [SerializeField, Min(0f)] private float sparkSpeedMax = 7f;
    /// <summary>
    /// PlayImpact multiplies this by a random 0.6–1.2 for each spark, so 0.22 s gives lifetimes of
    /// 0.132–0.264 s; sparkSize is scaled the same way.
    /// </summary>
    [SerializeField, Min(0.01f)] private float sparkLifetime = 0.22f;
    [SerializeField, Min(0.005f)] private float sparkSize = 0.06f;
    [Tooltip("キャラが撃たれた時、足元からどれだけ上に火花を出すか(m)。胸のあたり")]
    [SerializeField, Min(0f)] private float unitHitHeight = 1.0f;
    [Tooltip("着弾の位置を毎回少しずらす幅(m)。同じ点ばかりに出ると不自然なため")]
    [SerializeField, Min(0f)] private float hitJitter = 0.25f;

    [Header("土ぼこり")]
    [SerializeField] private Color dustColor = new Color(0.62f, 0.58f, 0.52f, 0.35f);
    [Tooltip("1回の着弾で出す土ぼこりの数")]
    [SerializeField, Min(0)] private int dustPerHit = 1;
    [Tooltip("撃破の時に足元へ広げる土ぼこりの数")]
    [SerializeField, Min(0)] private int dustPerDeath = 10;
    [SerializeField, Min(0.05f)] private float dustSize = 0.6f;
    [SerializeField, Min(0.05f)] private float dustLifetime = 0.9f;
    [Tooltip("同時に出せる粒の上限(火花・土ぼこりそれぞれ。負荷の歯止め)")]
    [SerializeField, Min(16)] private int maxParticles = 400;

    [Header("被弾の光")]
    [Tooltip("撃たれた瞬間に体へ足す光の色(VRM のキャラだけ。黒で光らせない)")]
    [SerializeField] private Color hitFlashColor = new Color(0.45f, 0.4f, 0.35f, 1f);
    [SerializeField, Min(0.01f)] private float hitFlashDuration = 0.07f;

    [Header("足元の影")]
    [SerializeField] private bool blobShadowEnabled = true;
    [Tooltip("影の直径(m)。ボスはモデルの大きさに合わせて自動で大きくなる")]
    [SerializeField, Min(0.1f)] private float blobShadowSize = 1.1f;
    [Tooltip("影の濃さ。基地の床は紺色で暗いので、薄いと見えない(0.45 では見えなかった)")]
    [SerializeField, Range(0f, 1f)] private float blobShadowAlpha = 0.7f;
    [Tooltip("地面から浮かせる高さ(m)。地面と重なってちらつかないように")]
    [SerializeField, Min(0f)] private float blobShadowLift = 0.03f;

    [Header("空気中の塵")]
    [Tooltip("この番号より低い画質レベルでは出さない(0=低、1=中、2=高)")]
    [SerializeField, Min(0)] private int ambientDustMinQuality = 1;
    [SerializeField] private Color ambientDustColor = new Color(1f, 0.95f, 0.85f, 0.22f);
    /// <summary>
    /// Also sets the ambient emission rate (value / 8 per second): 140 gives 17.5 per second, and
    /// with lifetimes averaging about 8 s the live count settles near 140.
    /// </summary>
    [SerializeField, Min(0)] private int ambientDustMaxParticles = 140;
    [Tooltip("塵を漂わせる範囲(m)。カメラの見ている所を中心にする")]
    [SerializeField] private Vector3 ambientDustArea = new Vector3(40f, 8f, 40f);
    [Tooltip("カメラから、塵の範囲の中心までの距離(m)")]
    [SerializeField, Min(0f)] private float ambientDustDistance = 20f;

    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Holds only units seen through HandleUnitSpawned, mapped to the skinned renderers found then;
    /// HandleUnitDamaged and SetFlash ignore any other unit, and Forget drops entries.
    /// </summary>
    private readonly Dictionary<Unit, Renderer[]> unitRenderers = new Dictionary<Unit, Renderer[]>();
    /// <summary>
    /// flashingUnits[i] and flashEndTimes[i] describe the same flash, so every add and remove
    /// touches both lists at the same index.
    /// </summary>
    private readonly List<Unit> flashingUnits = new List<Unit>();
    private readonly List<float> flashEndTimes = new List<float>();

    private ParticleSystem sparkSystem;
    private ParticleSystem dustSystem;
    private ParticleSystem ambientDustSystem;
    private Material softMaterial;
    private Material blobMaterial;
    private Texture2D softTexture;
    private Texture2D blobTexture;
    private Mesh blobMesh;
    private Transform cameraTransform;
    /// <summary>
    /// Makes Initialize idempotent, so Awake and any external call share one set of generated
    /// objects.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// One block is reused for every renderer; SetFlash clears it before each use so no stale
    /// properties carry over.
    /// </summary>
    private MaterialPropertyBlock flashBlock;

    private void Awake()
    {
        // Runs in Awake so the particle systems exist before OnEnable subscribes handlers and
        // before Start sets the ambient dust state.
        Initialize();
    }

    private void OnEnable()
    {
        GameEvents.OnDamageDealt += HandleDamageDealt;
        GameEvents.OnUnitDamaged += HandleUnitDamaged;
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnUnitRemoved += HandleUnitRemoved;
        GameEvents.OnUnitSpawned += HandleUnitSpawned;
        QualitySettings.activeQualityLevelChanged += HandleQualityChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnDamageDealt -= HandleDamageDealt;
        GameEvents.OnUnitDamaged -= HandleUnitDamaged;
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnUnitRemoved -= HandleUnitRemoved;
        GameEvents.OnUnitSpawned -= HandleUnitSpawned;
        QualitySettings.activeQualityLevelChanged -= HandleQualityChanged;
    }

    private void Start()
    {
        // 塵を作り終えてから、いまの画質で出し分ける
        UpdateAmbientDustActive(QualitySettings.GetQualityLevel());
    }

    private void Update()
    {
        // 後ろから数えて、途中で消しても番号がずれないようにする
        for (int i = flashingUnits.Count - 1; i >= 0; i--)
        {
            // A destroyed unit compares equal to null here; SetFlash then returns early and the
            // entry is just removed.
            if (flashingUnits[i] == null || Time.time >= flashEndTimes[i])
            {
                SetFlash(flashingUnits[i], false);
                flashingUnits.RemoveAt(i);
                flashEndTimes.RemoveAt(i);
            }
        }
    }

    private void LateUpdate()
    {
        // Runs after every Update, so the dust area is placed from the camera's position for this
        // frame.
        FollowCamera();
    }

    private void OnDestroy()
    {
        // Only the generated assets are released here; the particle system objects are children of
        // this object and go with it.
        DestroyGenerated(softMaterial);
        DestroyGenerated(blobMaterial);
        DestroyGenerated(softTexture);
        DestroyGenerated(blobTexture);
        DestroyGenerated(blobMesh);
    }

    /// <summary>
    /// 粒のシステムなどを作る。同じものは二度作らない。
    /// </summary>
    public void Initialize()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        flashBlock = new MaterialPropertyBlock();
        // The soft texture uses power 2 for a gentle falloff; the blob texture uses 1.1 for a
        // firmer shadow edge.
        softTexture = CreateRadialTexture(32, 2f);
        blobTexture = CreateRadialTexture(64, 1.1f);
        softMaterial = CreateAlphaMaterial("CombatFx_Soft", softTexture, Color.white);
        blobMaterial = CreateAlphaMaterial("CombatFx_Blob", blobTexture,
            new Color(0.02f, 0.03f, 0.06f, blobShadowAlpha));
        blobMesh = CreateQuad();

        if (sparkMaterial != null)
        {
            // Without a spark material sparkSystem stays null, and each place that uses it checks
            // for that.
            sparkSystem = CreateSystem("Sparks", sparkMaterial, maxParticles);
            var sparkRenderer = sparkSystem.GetComponent<ParticleSystemRenderer>();
            // 火花は進む向きに伸ばして描く(Billboard のままだと、横に飛ぶ粒が見えない)
            sparkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            sparkRenderer.velocityScale = 0.03f;
            sparkRenderer.lengthScale = 1.5f;
            var sparkMain = sparkSystem.main;
            // Gravity above 1 pulls sparks down into short arcs within their brief lifetime.
            sparkMain.gravityModifier = 1.2f;
        }

        dustSystem = CreateSystem("Dust", softMaterial, maxParticles);
        var dustSize = dustSystem.sizeOverLifetime;
        dustSize.enabled = true;
        // Size runs linearly from 0.5 to 1.6 of the start size, so a 0.6 m puff grows from 0.3 m
        // to 0.96 m.
        dustSize.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 0.5f, 1f, 1.6f));
        var dustColor = dustSystem.colorOverLifetime;
        dustColor.enabled = true;
        // Alpha goes 0 → 1 by 15% of life and back to 0 at death, multiplied with each puff's own
        // color.
        dustColor.color = FadeGradient(0.15f);

        CreateAmbientDust();
    }

    private void HandleDamageDealt(Vector3 position, float damage, DamageTargetKind kind)
    {
        // 回復には火花を出さない / ユニットはモデルの胸のあたり、建物は当たった所にそのまま
        if (kind == DamageTargetKind.Heal)
        {
            return;
        }

        if (kind != DamageTargetKind.StructureHit)
        {
            position.y += unitHitHeight;
        }

        PlayImpact(position);
    }

    private void HandleUnitDamaged(Unit unit)
    {
        if (unit == null || !unitRenderers.ContainsKey(unit))
        {
            // 出現を見届けたユニットだけ
            return;
        }

        // If the unit is already flashing, only its end time is moved; the property block is
        // already applied.
        int existing = flashingUnits.IndexOf(unit);
        if (existing >= 0)
        {
            // 光っている最中にまた当たったら、光る時間を延ばすだけにする
            flashEndTimes[existing] = Time.time + hitFlashDuration;
            return;
        }

        // The block is applied before the unit is listed, so Update never expires a flash that was
        // not set.
        SetFlash(unit, true);
        flashingUnits.Add(unit);
        flashEndTimes.Add(Time.time + hitFlashDuration);
    }

    private void HandleUnitDied(Unit unit)
    {
        if (unit == null)
        {
            return;
        }

        // Dust is played before Forget, at the unit's root position as the ground point.
        PlayDeathDust(unit.transform.position);
        Forget(unit);
    }

    private void HandleUnitRemoved(Unit unit)
    {
        Forget(unit);
    }

    private void HandleUnitSpawned(Unit unit)
    {
        if (unit == null)
        {
            return;
        }

        // Both the shadow and the flash target follow the model root when one exists, otherwise
        // the unit itself.
        var visual = unit.GetComponent<UnitVisual>();
        // 見た目のモデルがあれば、足元の影と光る先はそちらにそろえる
        Transform modelRoot = visual != null && visual.ModelRoot != null
            ? visual.ModelRoot
            : unit.transform;

        // Inactive children are included, and the list is fixed at spawn. Only skinned renderers
        // are taken, so the blob shadow's MeshRenderer added next is never flashed.
        unitRenderers[unit] = modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        AttachBlobShadow(modelRoot);
    }

    private void HandleQualityChanged(int previousLevel, int currentLevel)
    {
        UpdateAmbientDustActive(currentLevel);
    }

    /// <summary>
    /// 指定した点で火花と土ぼこりを出す。実際の着弾と、演出プレビューの両方から呼ばれる。
    /// </summary>
    public void PlayImpact(Vector3 position)
    {
        // Jitter is applied once, so the sparks and the hit dust share the same shifted point.
        position += Random.insideUnitSphere * hitJitter;

        if (sparkSystem != null)
        {
            var emit = new ParticleSystem.EmitParams();
            for (int i = 0; i < sparksPerHit; i++)
            {
                Vector3 direction = Random.onUnitSphere;
                // 真下へは撒かない(地面に隠れるため)
                direction.y = Mathf.Abs(direction.y) * 0.8f + 0.2f;
                emit.position = position;
                // Normalized after the y change so speed stays within sparkSpeedMin–sparkSpeedMax.
                emit.velocity = direction.normalized * Random.Range(sparkSpeedMin, sparkSpeedMax);
                emit.startSize = sparkSize * Random.Range(0.6f, 1.2f);
                emit.startLifetime = sparkLifetime * Random.Range(0.6f, 1.2f);
                emit.startColor = sparkColor;
                sparkSystem.Emit(emit, 1);
            }
        }

        // Hit dust uses a small spread (0.6) and slow speed (0.5) compared with the death burst.
        EmitDust(position, dustPerHit, 0.6f, 0.5f);
    }

    /// <summary>
    /// 指定した地面の点で土ぼこりを広げる。撃破の演出と、プレビューから呼ばれる。
    /// </summary>
    public void PlayDeathDust(Vector3 groundPosition)
    {
        // Raised 0.15 m off the ground, with wider spread and faster puffs than hit dust.
        EmitDust(groundPosition + Vector3.up * 0.15f, dustPerDeath, 1.4f, 1.2f);
    }

    /// <summary>
    /// モデルの足元へ影を付ける。同じ名前の影が既にあれば付け直さない。
    /// </summary>
    public void AttachBlobShadow(Transform modelRoot)
    {
        // Find looks only at direct children by name, so calling this again on the same root adds
        // nothing.
        if (!blobShadowEnabled || modelRoot == null || modelRoot.Find("BlobShadow") != null)
        {
            return;
        }

        var shadow = new GameObject("BlobShadow");
        shadow.transform.SetParent(modelRoot, false);
        shadow.transform.localPosition = new Vector3(0f, blobShadowLift, 0f);
        // The quad lies in XY; a 90° turn about X lays it flat on the ground plane of the model
        // root.
        shadow.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        shadow.transform.localScale = Vector3.one * blobShadowSize;

        var filter = shadow.AddComponent<MeshFilter>();
        // Every shadow shares the one generated mesh and material, so no per-unit copies are made.
        filter.sharedMesh = blobMesh;
        var renderer = shadow.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = blobMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// 火花と土ぼこりをすべて消して、最初から出し直せるようにする。
    /// 演出プレビューから呼ぶ。
    /// </summary>
    public void ClearForPreview()
    {
        if (sparkSystem != null)
        {
            // Clear removes live particles; Play keeps the system running so newly emitted
            // particles are updated.
            sparkSystem.Clear();
            sparkSystem.Play();
        }

        // Not null-checked, since Initialize creates the dust system unconditionally; this needs
        // Initialize to have run.
        dustSystem.Clear();
        dustSystem.Play();
    }

    /// <summary>
    /// 指定した秒数だけ進めたかのように粒の動きを計算する。
    /// 演出プレビューのフレーム送りから呼ぶ。
    /// </summary>
    public void SimulateForPreview(float seconds, float ambientSeconds)
    {
        if (sparkSystem != null)
        {
            // restart is false, so sparks and dust advance from their current state by the given
            // seconds.
            sparkSystem.Simulate(seconds, true, false, false);
        }

        dustSystem.Simulate(seconds, true, false, false);
        if (ambientDustSystem != null && ambientDustSystem.gameObject.activeSelf)
        {
            // 塵は画質レベルで出し分けているので、切っている画質では進めない
            ambientDustSystem.Simulate(ambientSeconds, true, true, false);
        }
    }

    /// <summary>
    /// 指定した画質レベルで塵の出し分けを当て、塵が漂う範囲をこの視点へ動かす。
    /// 演出プレビューがそれぞれの画質レベルで見せるときに使う。
    /// </summary>
    public void SetQualityForPreview(int level, Transform previewCamera)
    {
        // This replaces the cached camera; later LateUpdate calls keep following it, since
        // Camera.main is used only when the field is null.
        cameraTransform = previewCamera;
        UpdateAmbientDustActive(level);
        FollowCamera();
    }

    private void EmitDust(Vector3 position, int count, float spread, float speed)
    {
        var emit = new ParticleSystem.EmitParams();
        for (int i = 0; i < count; i++)
        {
            // 地面の上を広がるように、下へは行かせない
            Vector3 direction = Random.insideUnitSphere;
            direction.y = Mathf.Abs(direction.y) * 0.4f;
            // Horizontal offset is the random direction scaled by 30% of spread, so a spread of
            // 1.4 places puffs up to 0.42 m out.
            emit.position = position + new Vector3(direction.x, 0f, direction.z) * spread * 0.3f;
            // Adds a steady 0.2 m/s lift; e.g. direction (0.5, 0.1, 0) at speed 1.2 gives (0.6,
            // 0.32, 0).
            emit.velocity = direction * speed + Vector3.up * 0.2f;
            emit.startSize = dustSize * Random.Range(0.7f, 1.3f) * (count > 2 ? 1.5f : 1f);
            emit.startLifetime = dustLifetime * Random.Range(0.8f, 1.2f);
            emit.startColor = dustColor;
            emit.rotation = Random.Range(0f, 360f);
            dustSystem.Emit(emit, 1);
        }
    }

    private void SetFlash(Unit unit, bool on)
    {
        // Units not captured at spawn have no renderers here, so nothing is changed for them.
        if (unit == null || !unitRenderers.TryGetValue(unit, out Renderer[] renderers))
        {
            return;
        }

        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer target = renderers[i];
            if (target == null)
            {
                // 取り除かれた部分が混じっていたら、そこは飛ばす
                continue;
            }

            if (on)
            {
                flashBlock.Clear();
                flashBlock.SetColor(EmissionColorId, hitFlashColor);
                // Setting the block replaces any block already on the renderer with just the
                // emission color.
                target.SetPropertyBlock(flashBlock);
            }
            else
            {
                // 材質には触れない。そこを書き換えると共有材質やキャラの色まで残る
                target.SetPropertyBlock(null);
            }
        }
    }

    private void Forget(Unit unit)
    {
        if (unit == null)
        {
            return;
        }

        // The renderers are restored before the unit's entries are dropped, so a unit that dies
        // mid-flash does not stay lit.
        int index = flashingUnits.IndexOf(unit);
        if (index >= 0)
        {
            SetFlash(unit, false);
            flashingUnits.RemoveAt(index);
            flashEndTimes.RemoveAt(index);
        }

        unitRenderers.Remove(unit);
    }

    private void CreateAmbientDust()
    {
        ambientDustSystem = CreateSystem("AmbientDust", softMaterial, ambientDustMaxParticles);
        var main = ambientDustSystem.main;
        main.loop = true;
        // Long 6–10 s lifetimes with slow speeds keep the motes drifting instead of flying.
        main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
        main.startColor = ambientDustColor;

        ParticleSystem.EmissionModule emission = ambientDustSystem.emission;
        emission.enabled = true;
        emission.rateOverTime = ambientDustMaxParticles / 8f;

        ParticleSystem.ShapeModule shape = ambientDustSystem.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = ambientDustArea;

        ParticleSystem.NoiseModule noise = ambientDustSystem.noise;
        noise.enabled = true;
        // Weak, low-frequency noise gives each mote a slow wander.
        noise.strength = 0.25f;
        noise.frequency = 0.2f;
        noise.scrollSpeed = 0.1f;

        var colorOverLifetime = ambientDustSystem.colorOverLifetime;
        colorOverLifetime.enabled = true;
        colorOverLifetime.color = FadeGradient(0.25f);
        ambientDustSystem.Play();
    }

    private void UpdateAmbientDustActive(int qualityLevel)
    {
        if (ambientDustSystem == null)
        {
            return;
        }

        bool on = qualityLevel >= ambientDustMinQuality;
        // An inactive object neither draws nor simulates; FollowCamera and SimulateForPreview
        // check activeSelf before touching it.
        ambientDustSystem.gameObject.SetActive(on);
        // Restarts playback when the object is turned back on and the system is not playing.
        if (on && !ambientDustSystem.isPlaying)
        {
            ambientDustSystem.Play();
        }
    }

    private void FollowCamera()
    {
        if (ambientDustSystem == null || !ambientDustSystem.gameObject.activeSelf)
        {
            return;
        }

        if (cameraTransform == null)
        {
            // Falls back to Camera.main and caches it; with no main camera, this frame is skipped
            // and the lookup is tried again next frame.
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            cameraTransform = camera.transform;
        }

        // 見ている向きの先に塵の範囲を置く
        Vector3 viewVector = cameraTransform.forward;
        // The dust box centre sits ambientDustDistance metres along the view direction, e.g. 20 m
        // ahead of the camera.
        Vector3 pos = cameraTransform.position + viewVector * ambientDustDistance;
        ambientDustSystem.transform.position = pos;
    }

    private ParticleSystem CreateSystem(string objectName, Material material, int maxParticles)
    {
        var holder = new GameObject(objectName);
        // Parented to this object, but world simulation space keeps particles from moving with it.
        holder.transform.SetParent(transform, false);
        var particleSystem = holder.AddComponent<ParticleSystem>();
        // A freshly added system is stopped and emptied so it is configured from an idle state.
        particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = particleSystem.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = maxParticles;
        // With zero start speed and emission and shape off, the system shows only particles given
        // to Emit; the ambient system turns both modules back on.
        main.startSpeed = 0f;

        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = particleSystem.shape;
        shape.enabled = false;

        var renderer = holder.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // Left playing so particles passed to Emit are simulated and drawn.
        particleSystem.Play();
        return particleSystem;
    }

    private Material CreateAlphaMaterial(string materialName, Texture2D texture, Color color)
    {
        Material material;
        // Copies the spark material and overrides its blend factors to ordinary alpha blending
        // (SrcAlpha, OneMinusSrcAlpha), its texture and tint, and turns culling off.
        if (sparkMaterial != null)
        {
            // 粒用の材質を下敷きにして、両面表示・透明重ねだけ足す
            material = new Material(sparkMaterial);
            material.SetFloat("_Blend", 0f);
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            material.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
            material.SetFloat("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
            material.SetTexture("_BaseMap", texture);
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Cull", (float)CullMode.Off);
        }
        else
        {
            // 粒用の材質が無いときの代わり
            material = new Material(Shader.Find("Sprites/Default")) { mainTexture = texture, color = color };
        }

        material.name = materialName;
        // Resources.UnloadUnusedAssets で消さず、保存もしない
        material.hideFlags = HideFlags.HideAndDontSave;
        return material;
    }

    private static Gradient FadeGradient(float fadeInEnd)
    {
        var gradient = new Gradient();
        // Both color keys are white, so the gradient only fades alpha and leaves each particle's
        // start color intact.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, fadeInEnd),
                new GradientAlphaKey(0f, 1f),
            });
        return gradient;
    }

    private static Texture2D CreateRadialTexture(int size, float power)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // Resources.UnloadUnusedAssets で消さない
        texture.hideFlags = HideFlags.HideAndDontSave;
        // Clamp keeps edge pixels from wrapping onto the opposite side.
        texture.wrapMode = TextureWrapMode.Clamp;
        // For size 32 the centre is 15.5; distance is divided by it, so it is 1 at an edge
        // midpoint and beyond 1 in the corners, which clamp to alpha 0.
        float center = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center;
                // At distance 0.5, power 2 gives 0.25 and power 1.1 gives about 0.47, which is why
                // the blob texture looks denser.
                float alpha = Mathf.Pow(Mathf.Clamp01(1f - distance), power);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        // Apply uploads the SetPixel writes to the GPU; without it the texture would not show
        // them.
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// 足元の影を描く四角の面(XY 平面、1m角)。
    /// </summary>
    private static Mesh CreateQuad()
    {
        var mesh = new Mesh { name = "CombatFx_BlobQuad", hideFlags = HideFlags.HideAndDontSave };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f),
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f),
            new Vector2(1f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
        };
        mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        // Two triangles cover the four corners: (0, 2, 1) and (2, 3, 1).
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void DestroyGenerated(Object target)
    {
        if (target == null)
        {
            return;
        }

        // Destroy is used in play mode and DestroyImmediate in edit mode, where Destroy is not
        // allowed.
        if (Application.isPlaying)
        {
            Destroy(target);
        }
        else
        {
            DestroyImmediate(target);
        }
    }
}
