/*
 * Shows a camera-facing ✕ over each defeated enemy and plays a kill sound whose pitch rises with
 * the kill chain, driven only by GameEvents callbacks that are subscribed in OnEnable. Awake
 * builds fixed pools up front: quad GameObjects when a marker material is set, and AudioSource
 * components when a clip is set. When a pool is not built, its arrays stay at length zero, and
 * each handler checks this to turn that half off. HandleUnitDied only fills a marker slot's state
 * arrays, and LateUpdate animates every playing slot each frame from those arrays. Marker slots
 * and sound sources are both reused round-robin, so the oldest one is overwritten once the pool is
 * full.
 */
using UnityEngine;

/// <summary>
/// 気持ちいい撃破演出:
///  - 撃破で ✕ のカットイン(「+」から ✕ に回って決まる。倒れた場所の上に、カメラに向けた板で出す)
///  - 連続撃破の音(鳴らした数だけ音が少し高くなる。見た目のコンボ数字とは別)
/// すべて GameEvents.OnUnitDied / OnKillChainChanged にだけ反応する。✕ は敵の撃破ならどれにも出す。
/// 見た目のコンボ数字は KillCounterHud. ✕ のマテリアルは KillFeedbackSetup が作る。
/// </summary>
public class KillFeedbackPlayer : MonoBehaviour
{
    [Header("撃破マーク ✕(KillFeedbackSetup が入れる)")]
    [Tooltip("✕ を描くマテリアル(シェーダー TowerGirls/KillMarker)。空なら ✕ を出さない")]
    [SerializeField] private Material markerMaterial;

    [Tooltip("3D の位置を見るカメラ。空なら Main Camera を使う")]
    [SerializeField] private Camera targetCamera;

    [Tooltip("同時に出せる ✕ の数。足りない時は、一番古い ✕ を使い回す")]
    [SerializeField, Min(1)] private int poolSize = 16;

    [Tooltip("✕ の大きさ(m。カメラが基準の距離にある時)")]
    [SerializeField, Min(0.1f)] private float markerSize = 1.3f;

    [Tooltip("倒れた場所(足元)から、✕ を出す高さ(m)。胸のあたり")]
    [SerializeField, Min(0f)] private float markerHeight = 1.1f;

    [Tooltip("ボスの時の、✕ を出す高さ(m)。ボスは体が大きいので高めにする")]
    [SerializeField, Min(0f)] private float bossMarkerHeight = 2.0f;

    [Tooltip("ボスの時の、✕ の大きさの倍率")]
    [SerializeField, Min(1f)] private float bossScale = 1.6f;

    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color bossColor = new Color(1f, 0.65f, 0.14f, 1f);

    [Header("✕ の動き")]
    [Tooltip("「+」から ✕ に決まるまでの時間(秒)")]
    [SerializeField, Min(0.01f)] private float snapTime = 0.08f;

    [Tooltip("出た瞬間の大きさの倍率(ここから 1 に縮んで決まる)")]
    [SerializeField, Min(1f)] private float startScale = 1.6f;

    [Tooltip("出た瞬間の傾き(度)。45 なら「+」の形から ✕ に回る")]
    [SerializeField, Range(0f, 90f)] private float startAngle = 45f;

    [Tooltip("✕ が消え始めるまでの時間(秒。出た瞬間から数える)")]
    [SerializeField, Min(0f)] private float holdTime = 0.25f;

    [Tooltip("✕ が消えていく時間(秒)")]
    [SerializeField, Min(0.01f)] private float fadeTime = 0.25f;

    [Header("カメラからの距離による大きさ")]
    [Tooltip("この距離(m)にカメラがある時を、大きさ1とする。これより遠いと大きく、近いと小さくなる(ダメージ数字と同じ考え方)")]
    [SerializeField, Min(1f)] private float referenceDistance = 25f;

    [Tooltip("距離による大きさの倍率の下限と上限")]
    [SerializeField] private Vector2 distanceScaleRange = new Vector2(0.6f, 2.5f);

    [Header("撃破音(KillFeedbackSetup が入れる)")]
    [Tooltip("撃破の音。空なら鳴らさない")]
    [SerializeField] private AudioClip killClip;

    [SerializeField, Range(0f, 1f)] private float killVolume = 0.7f;

    [Tooltip("連続撃破1回ごとに上げる音の高さ(半音の数)")]
    [SerializeField, Min(0f)] private float semitonesPerStep = 1.0f;

    [Tooltip("音を上げる段の上限。12 段 × 半音 = 1オクターブ(音の高さ 2 倍)で止める")]
    [SerializeField, Min(0)] private int maxSteps = 12;

    [Tooltip("同時に鳴らせる撃破音の数")]
    [SerializeField, Min(1)] private int audioPoolSize = 4;

    [Tooltip("音を流す先(SE のグループ)。オプションの SE の音量が効くように、SePlayer と同じものにする")]
    [SerializeField] private UnityEngine.Audio.AudioMixerGroup outputGroup;

    /// <summary>
    /// Parallel arrays indexed by marker slot. CreateMarkers sizes all of them to poolSize
    /// together, and they stay empty when no material is set.
    /// </summary>
    private Transform[] markers = new Transform[0];
    private MeshRenderer[] markerRenderers = new MeshRenderer[0];
    private Vector3[] markerOrigins = new Vector3[0];
    private float[] markerElapsed = new float[0];
    private float[] markerScales = new float[0];
    private Color[] markerColors = new Color[0];
    private bool[] markerPlaying = new bool[0];
    /// <summary>
    /// Next slot to hand out. It wraps around, so it points to the slot that was started longest
    /// ago.
    /// </summary>
    private int nextMarker;
    /// <summary>
    /// One block is reused for every renderer. Each SetPropertyBlock call applies the current color
    /// to that renderer only, so all markers share markerMaterial without creating material copies.
    /// </summary>
    private MaterialPropertyBlock propertyBlock;
    private Mesh quadMesh;
    private AudioSource[] audioSources = new AudioSource[0];
    private int nextAudio;

    // 複数のユニットが同じフレームに倒れたら、音は1回だけ鳴らす
    private int lastSoundFrame = -1;

    /// <summary>
    /// Cached ID for the shader color property, so LateUpdate does not look up the string each
    /// frame.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private void Awake()
    {
        propertyBlock = new MaterialPropertyBlock();
        // The pools are built only here, so assigning markerMaterial or killClip after Awake does
        // not create them.
        CreateMarkers();
        CreateAudioSources();
    }

    private void OnEnable()
    {
        GameEvents.OnUnitDied += HandleUnitDied;
        GameEvents.OnKillChainChanged += HandleKillChainChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnUnitDied -= HandleUnitDied;
        GameEvents.OnKillChainChanged -= HandleKillChainChanged;
    }

    private void OnDestroy()
    {
        // The quad is made at runtime and is not an asset, so it is destroyed here. The marker
        // GameObjects are children of this transform and are removed along with it.
        if (quadMesh != null)
        {
            Destroy(quadMesh);
        }
    }

    private void CreateMarkers()
    {
        if (markerMaterial == null)
        {
            Debug.LogWarning("[撃破マーク] Marker Material が未設定のため、✕ を出しません。", this);
            return;
        }

        quadMesh = CreateQuadMesh();
        markers = new Transform[poolSize];
        markerRenderers = new MeshRenderer[poolSize];
        markerOrigins = new Vector3[poolSize];
        markerElapsed = new float[poolSize];
        markerScales = new float[poolSize];
        markerColors = new Color[poolSize];
        markerPlaying = new bool[poolSize];

        // Each marker starts hidden with shadows off. HandleUnitDied enables its renderer, and
        // LateUpdate hides it again when its time runs out.
        for (var i = 0; i < poolSize; i++)
        {
            var go = new GameObject($"KillMarker{i}");
            go.transform.SetParent(transform, false);
            var meshFilter = go.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = quadMesh;
            var meshRenderer = go.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = markerMaterial;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.enabled = false;
            markers[i] = go.transform;
            markerRenderers[i] = meshRenderer;
        }
    }

    /// <summary>一辺 1 の板。原点を中心に置く</summary>
    private static Mesh CreateQuadMesh()
    {
        var mesh = new Mesh { name = "KillMarkerQuad" };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f)
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f),
            new Vector2(1f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f)
        };
        // Winding 0-2-1 and 2-3-1 is clockwise when seen from the -Z side. Once a marker copies
        // the camera's rotation, that is the side facing the camera, so the front face is the one
        // that shows.
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateBounds();
        return mesh;
    }

    private void CreateAudioSources()
    {
        if (killClip == null)
        {
            Debug.LogWarning("[撃破音] Kill Clip が未設定のため、撃破音を鳴らしません。", this);
            return;
        }

        audioSources = new AudioSource[audioPoolSize];
        for (var i = 0; i < audioPoolSize; i++)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f; // 2D(音の出る位置の感覚は付けない)
            source.outputAudioMixerGroup = outputGroup;
            audioSources[i] = source;
        }
    }

    private void LateUpdate()
    {
        if (markers.Length == 0)
        {
            return;
        }

        // カメラは必要になってから探す(Awake の時点では、カメラがまだいないかもしれない)
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }

        // Total lifetime of a marker: with holdTime 0.25 and fadeTime 0.25 it is shown for 0.5 s.
        // holdTime counts from spawn, so it includes snapTime.
        var deltaTime = Time.deltaTime;
        var totalTime = holdTime + fadeTime;
        for (var i = 0; i < markers.Length; i++)
        {
            if (!markerPlaying[i])
            {
                continue;
            }

            // Uses scaled time, so a hit stop also slows the ✕ animation.
            markerElapsed[i] += deltaTime;
            var elapsed = markerElapsed[i];
            if (elapsed >= totalTime)
            {
                markerPlaying[i] = false;
                markerRenderers[i].enabled = false;
                continue;
            }

            // 0 → 1 へ「カチッと決まる」(出てくる時だけ減速。見えなくなる時はふわっと消える)
            var settle = Mathf.Clamp01(elapsed / snapTime);
            // Cubic ease-out on settle. For example, elapsed 0.04 with snapTime 0.08 gives settle
            // 0.5 and eased 0.875. The scale factor then goes from 1.6 to 1.075, and the tilt from
            // 45° to 5.625°. Once elapsed reaches snapTime, eased stays at 1.
            var eased = 1f - (1f - settle) * (1f - settle) * (1f - settle);

            var scale = markerScales[i] * Mathf.Lerp(startScale, 1f, eased);
            var tilt = Mathf.Lerp(startAngle, 0f, eased);
            var pivot = markers[i];
            // The position is rewritten from the stored origin every frame, so the ✕ stays where
            // the unit fell even if the unit later moves.
            pivot.position = markerOrigins[i];
            if (targetCamera != null)
            {
                var camTransform = targetCamera.transform;
                // Copying the camera rotation keeps the quad parallel to the screen. The extra Z
                // rotation adds the remaining tilt.
                pivot.rotation = camTransform.rotation * Quaternion.Euler(0f, 0f, tilt);

                // 遠い敵の ✕ は小さく見えるので大きくする(ダメージ数字と同じ考え方)
                var distance = Vector3.Distance(camTransform.position, markerOrigins[i]);
                // Clamped distance ratio. With referenceDistance 25, a marker 50 m away is drawn
                // at 2× size. One 10 m away gets 0.4, which is raised to the 0.6 minimum. Without
                // a camera this factor and the billboard rotation are both skipped.
                scale *= Mathf.Clamp(distance / referenceDistance, distanceScaleRange.x, distanceScaleRange.y);
            }

            pivot.localScale = Vector3.one * scale;

            var color = markerColors[i];
            if (elapsed > holdTime)
            {
                // Linear fade after holdTime. With the defaults, at elapsed 0.375 the alpha is
                // halved. It reaches zero at totalTime, where the slot is stopped above.
                color.a *= 1f - (elapsed - holdTime) / fadeTime;
            }

            propertyBlock.SetColor(ColorId, color);
            markerRenderers[i].SetPropertyBlock(propertyBlock);
        }
    }

    /// <summary>
    /// Any enemy death starts a marker, including a boss death. Friendly units and an empty pool
    /// are ignored.
    /// </summary>
    private void HandleUnitDied(Unit unit)
    {
        // ✕ は敵の撃破にだけ出す
        if (markers.Length == 0 || unit == null || unit.Faction != Faction.Enemy)
        {
            return;
        }

        var boss = unit.Form == UnitForm.Boss;
        var index = nextMarker;
        // Round-robin: with poolSize 16, the 17th death reuses slot 0 and restarts it, even if
        // that marker is still showing.
        nextMarker = (nextMarker + 1) % markers.Length;

        // The fall position is captured once here. Boss markers sit higher and are scaled by
        // bossScale, so 1.3 × 1.6 = 2.08 m before distance scaling.
        markerOrigins[index] = unit.transform.position + Vector3.up * (boss ? bossMarkerHeight : markerHeight);
        markerElapsed[index] = 0f;
        markerScales[index] = markerSize * (boss ? bossScale : 1f);
        markerColors[index] = boss ? bossColor : normalColor;
        markerPlaying[index] = true;
        var marker = markers[index];
        marker.position = markerOrigins[index];
        // Zero scale keeps a reused slot from showing at its old size and angle until LateUpdate
        // sets the real transform.
        marker.localScale = Vector3.zero;
        markerRenderers[index].enabled = true;
    }

    /// <summary>
    /// Plays one kill sound per chain update. The pitch follows chainCount, not how many units died
    /// in that frame.
    /// </summary>
    private void HandleKillChainChanged(int chainCount, Vector3 position)
    {
        if (audioSources.Length == 0)
        {
            return;
        }

        // lastSoundFrame starts at -1, so the first event always plays. Later events in the same
        // frame return below.
        var frame = Time.frameCount;
        if (frame == lastSoundFrame)
        {
            return; // 同じフレームの撃破:鳴らすのは1回だけ
        }

        lastSoundFrame = frame;

        // chainCount 1 maps to step 0, which is normal pitch. chainCount 4 with 1 semitone per
        // step gives 2^(3/12) ≈ 1.19. From chainCount 13 on, the step stays at 12, which is pitch
        // 2. A chainCount of 0 or less also gives step 0.
        var step = Mathf.Clamp(chainCount - 1, 0, maxSteps);
        var pitch = Mathf.Pow(2f, step * semitonesPerStep / 12f);
        var source = audioSources[nextAudio];
        nextAudio = (nextAudio + 1) % audioSources.Length;
        // Stop restarts a reused source, cutting off its current sound when more than
        // audioPoolSize sounds overlap.
        source.Stop();
        source.clip = killClip;
        source.volume = killVolume;
        source.pitch = pitch;
        source.Play();
    }
}
