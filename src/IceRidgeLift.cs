/*
 * Runs the arena's reinforcement lifts. The director gathers its child lifts. At each Prepare
 * phase it rolls whether the next wave gets reinforcements, and if so it picks a free lift and
 * turns on that lift's forecast marks. When that wave's Combat phase starts, the director waits a
 * random delay. It then sizes the group from the highest remaining-enemy count seen, samples types
 * from the normal enemies on the map, and passes the list to the lift. The lift runs one
 * coroutine: it sounds the warning, lowers the cage, spawns the enemies one at a time, clears the
 * warning and forecast, and raises the cage again. The lift's IsBusy flag stops the director from
 * handing a second job to a lift still running one.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// 氷壁アリーナの増援リフト。氷壁の上の駅で待つかごが、警告(サイレン・赤い回転灯・点滅する灯り・
/// 頭の上の文字)の後に足もと(台地)まで下り、雪けむりを舞わせて敵を降ろしてから駅へ戻る。
///
/// 準備の間には、次のウェーブで増援が来るリフトに予告(光の柱・地面の輪・画面のふちの矢印)を出す。
/// </summary>
public class IceRidgeLift : MonoBehaviour
{
    /// <summary>
    /// Cached shader property ID, so Update can set the forecast colour every frame without a
    /// string lookup.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    [Tooltip("ギミックの数値(Assets/Data/IceRidgeGimmickData)")]
    [SerializeField] private IceRidgeGimmickData data;

    [Header("動く部品")]
    [Tooltip("上下に動くかご")]
    [SerializeField] private Transform cage;
    [Tooltip("かごが氷壁の上の駅にある時の高さ(ローカルの Y)")]
    [SerializeField] private float parkedY = 16f;
    [Tooltip("かごが足もと(台地)に着いた時の高さ(ローカルの Y)")]
    [SerializeField] private float landedY;
    [Tooltip("敵を出す範囲(かごの床の上の、ローカルの X・Z の半分の幅)")]
    [SerializeField] private Vector2 spawnHalfSize = new Vector2(2f, 1.5f);
    /// <summary>
    /// SetLamps swaps these onto warningLamps. If either is null, that half of the blink does
    /// nothing.
    /// </summary>
    [SerializeField] private Material lampOff;
    [SerializeField] private Material lampOn;
    [Header("演出")]
    [Tooltip("警告の間だけ回る、赤い回転灯(オフの間は隠す)")]
    [SerializeField] private GameObject[] warningBeacons = new GameObject[0];
    [Tooltip("警告の間、点滅させる灯り")]
    [SerializeField] private Renderer[] warningLamps = new Renderer[0];
    [Tooltip("かごが足もとに着いた時に舞う雪けむり")]
    [SerializeField] private ParticleSystem landingPowder;
    [Tooltip("頭の上の文字(増援接近)")]
    [SerializeField] private TextMeshPro label;

    [Header("音")]
    [Tooltip("警告のサイレン")]
    [SerializeField] private AudioClip sirenClip;
    [Tooltip("かごが動く間の巻き上げ機の音(ループ)")]
    [SerializeField] private AudioClip winchClip;
    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private UnityEngine.Audio.AudioMixerGroup output;

    [Header("【FB-9】予告(次のウェーブで増援が来る時、準備の間から出す)。数値は仮置き")]
    [Tooltip("光の柱と地面の輪のマテリアル(足し算で光る半透明。敵の来る道の矢印と同じ M_CV_ApproachArrow)")]
    [SerializeField] private Material forecastMaterial;
    [Tooltip("光の柱と輪の色(明るさ込み)")]
    [SerializeField, ColorUsage(false, true)] private Color forecastColor = new Color(2.2f, 0.3f, 0.15f, 1f);
    [Tooltip("光の柱の太さ(m)")]
    [SerializeField, Min(0.1f)] private float forecastPillarWidth = 2.5f;
    [Tooltip("地面の輪の大きさ(直径 m)")]
    [SerializeField, Min(0.5f)] private float forecastRingDiameter = 9f;
    [Tooltip("光が脈打つ速さ(1秒に何回)")]
    [SerializeField, Min(0.1f)] private float forecastPulseRate = 1.2f;
    [Tooltip("画面の外にある時、画面のふちに矢印を出すか")]
    [SerializeField] private bool forecastPointer = true;

    /// <summary>
    /// Full on/off cycles per second. Update flips the lamps every 1 / 3 / 2 ≈ 0.167 s.
    /// </summary>
    private const float LampBlinkRate = 3f;
    /// <summary>
    /// A blend of 0.5 mixes 2D and 3D output, so the siren keeps part of its volume beyond the 3D
    /// distance falloff.
    /// </summary>
    private const float SirenSpatialBlend = 0.5f;
    private const float SoundMinDistance = 20f;
    private const float SoundMaxDistance = 180f;

    private Camera mainCamera;
    private AudioSource sirenSource;
    private AudioSource winchSource;

    /// <summary>
    /// True from the start of RunReinforcement until the cage is back at parkedY.
    /// BeginReinforcement refuses work while it is set, and the director skips such lifts.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// Set on game end, or when the phase leaves Combat and Prepare. Only BeginReinforcement clears
    /// it. RunReinforcement checks it between steps.
    /// </summary>
    private bool cancelled;
    private bool lampsLit;
    private bool warningOn;
    private float blinkTimer;
    private int spawnCount;
    private Coroutine routine;

    private bool forecastOn;
    private Transform forecastRoot;
    private Transform forecastPoint;
    private Renderer[] forecastRenderers;
    private MaterialPropertyBlock forecastBlock;
    /// <summary>
    /// Created only when forecastPointer is on. Otherwise it stays null, and SetForecast skips the
    /// tracking calls.
    /// </summary>
    private BountyPointer pointer;

    public bool IsBusy => isBusy;

    private void Awake()
    {
        // Cached once. LateUpdate turns the label only when a main camera was found.
        mainCamera = Camera.main;
        sirenSource = SpatialAudio.CreateSource(transform, "LiftSiren", output);
        SpatialAudio.Make3D(sirenSource, SoundMinDistance, SoundMaxDistance);
        sirenSource.spatialBlend = SirenSpatialBlend;
        // Both sources loop, so the Play/Stop calls in SetWarning and MoveCage hold the sound for
        // the whole warning or cage movement.
        sirenSource.loop = true;
        sirenSource.clip = sirenClip;

        winchSource = SpatialAudio.CreateSource(transform, "LiftWinch", output);
        SpatialAudio.Make3D(winchSource, SoundMinDistance, SoundMaxDistance);
        winchSource.loop = true;
        winchSource.clip = winchClip;

        // かごは駅で待たせておく
        SetCageHeight(parkedY);
        // Hides the beacons and label, sets the lamps to off and stops the siren, so the lift
        // starts idle.
        SetWarning(false);
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // 戦闘でも準備の間でもなくなったら、増援は出さずに止める
        if (phase != WavePhase.Combat && phase != WavePhase.Prepare)
        {
            cancelled = true;
        }
    }

    /// <summary>予告。まとめ役が準備の始まりで「次のウェーブで来る」と決めた時だけ出す。</summary>
    public void SetForecast(bool on)
    {
        // A repeated call with the same value returns here, so the pointer is not re-tracked and
        // the label not rewritten.
        if (forecastOn == on)
        {
            return;
        }

        forecastOn = on;

        if (on)
        {
            // Visuals are built on the first true only. A false before any true finds forecastRoot
            // null and skips the next step.
            EnsureForecastVisuals();
        }

        if (forecastRoot != null)
        {
            forecastRoot.gameObject.SetActive(on);
        }

        if (pointer != null)
        {
            if (on)
            {
                // forecastPoint is the forecast root, so the pointer aims at the cage's landing
                // spot, raised by PointerHeight.
                pointer.TrackPoint(forecastPoint, PointerHeight);
            }
            else
            {
                pointer.Stop();
            }
        }

        // 警告を今出しているなら、予告ではなく警告のまま(奪わない)
        if (!isBusy)
        {
            // On an idle lift, the beacons and label also serve as forecast marks, showing the
            // forecast text. SetWarning later overwrites the beacon states and the label text.
            if (warningBeacons != null)
            {
                foreach (GameObject beacon in warningBeacons)
                {
                    if (beacon != null)
                    {
                        beacon.SetActive(on);
                    }
                }
            }

            if (label != null)
            {
                label.gameObject.SetActive(on);
                if (on)
                {
                    label.text = Loc.Get("gimmick.lift.forecast");
                }
            }
        }
    }

    private const float PointerHeight = 4f;

    /// <summary>予告の光の柱・地面の輪・矢印を、最初の予告の時に作る(一度作った物は残す)。</summary>
    private void EnsureForecastVisuals()
    {
        if (forecastRoot != null)
        {
            return;
        }

        forecastRoot = new GameObject("Forecast").transform;
        forecastRoot.SetParent(transform, false);
        // 指し示す先は、かごが着く足もと(台地)
        forecastRoot.localPosition = new Vector3(0f, landedY, 0f);
        // The pointer target is the root itself, which sits at the landing height below the lift.
        forecastPoint = forecastRoot;

        var parts = new List<Renderer>();
        if (forecastMaterial != null)
        {
            // The pillar spans from landing to station, with a minimum of 1. For parkedY 16 and
            // landedY 0, height is 16. Unity's cylinder is 2 units tall, so a Y scale of 8 makes
            // it 16 m, and centring it at 8 starts it at ground level.
            float height = Mathf.Max(1f, parkedY - landedY);
            parts.Add(CreateForecastPart("Pillar", new Vector3(0f, height * 0.5f, 0f),
                new Vector3(forecastPillarWidth, height * 0.5f, forecastPillarWidth)));
            // The unit-diameter cylinder scaled to the ring diameter. A Y scale of 0.01 leaves it
            // 0.02 m thick, lifted 0.08 m off the ground.
            parts.Add(CreateForecastPart("Ring", new Vector3(0f, 0.08f, 0f),
                new Vector3(forecastRingDiameter, 0.01f, forecastRingDiameter)));
        }
        else
        {
            Debug.LogWarning($"[リフト] {name}:予告のマテリアル(Forecast Material)が無いので、光の柱は出しません。", this);
        }

        // Stays empty when the material is missing, so the pulse loop in Update touches nothing.
        forecastRenderers = parts.ToArray();
        // One property block is shared by all parts, because they all get the same pulsing colour.
        forecastBlock = new MaterialPropertyBlock();

        if (forecastPointer)
        {
            pointer = CreatePointer();
        }
    }

    private Renderer CreateForecastPart(string partName, Vector3 localPosition, Vector3 localScale)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        part.name = partName;
        // The primitive's collider is removed so the pillar and ring take no part in physics.
        Object.Destroy(part.GetComponent<Collider>());
        part.transform.SetParent(forecastRoot, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = localScale;

        MeshRenderer mesh = part.GetComponent<MeshRenderer>();
        // Shares the material asset. The per-frame colour goes through the property block, so the
        // asset itself is never modified.
        mesh.sharedMaterial = forecastMaterial;
        mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mesh.receiveShadows = false;
        return mesh;
    }

    /// <summary>予告のリフトを指す矢印(画面の外にある時、画面のふちに出す)。</summary>
    private BountyPointer CreatePointer()
    {
        GameObject canvasObject = new GameObject("LiftForecastCanvas",
            typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
        // The arrow gets its own screen-overlay canvas, parented to this lift so it goes away with
        // it.
        canvasObject.transform.SetParent(transform, false);
        Canvas canvas = canvasObject.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 5;
        UiRuntimeKit.SetupScaler(canvasObject.GetComponent<UnityEngine.UI.CanvasScaler>());

        StoryCatalog catalog = StoryCatalog.Get();
        // Falls back to a null font when the catalog or its UI theme is missing.
        TMP_FontAsset font = catalog != null && catalog.UiTheme != null ? catalog.UiTheme.Font : null;
        Color color = new Color(1f, 0.35f, 0.25f, 1f);
        return BountyPointer.Create((RectTransform)canvasObject.transform, color, font,
            56f, new Vector2(80f, 150f), "gimmick.lift.pointer");
    }

    private void HandleGameEnded(bool isVictory)
    {
        // Only a flag; a running RunReinforcement sees it at its next check.
        cancelled = true;
    }

    /// <summary>増援を送る(まとめ役が呼ぶ)。使っている最中なら何もしない。</summary>
    public void BeginReinforcement(List<UnitData> enemies)
    {
        // Also ignores missing data and a null or empty enemy list.
        if (isBusy || data == null || enemies == null || enemies.Count == 0)
        {
            return;
        }

        // Clears any cancel left over from an earlier wave end, so this run starts clean.
        cancelled = false;
        // Copies the list, because the director reuses its picked buffer for later sends.
        routine = StartCoroutine(RunReinforcement(new List<UnitData>(enemies)));
    }

    /// <summary>予告の光の柱・輪(マテリアルの光を毎フレーム脈打たせる)と、警告の灯りの点滅</summary>
    private void Update()
    {
        if (forecastOn && forecastRenderers != null)
        {
            // A sine pulse mapped to 0..1, with forecastPulseRate cycles per second. The alpha
            // therefore swings between 0.25 and 0.8: at a sine peak it is 0.8, at a zero crossing
            // 0.525.
            float wave = 0.5f + 0.5f * Mathf.Sin(Time.time * forecastPulseRate * Mathf.PI * 2f);
            Color color = forecastColor;
            color.a = Mathf.Lerp(0.25f, 0.8f, wave);
            forecastBlock.SetColor(BaseColorId, color);
            foreach (Renderer part in forecastRenderers)
            {
                part.SetPropertyBlock(forecastBlock);
            }
        }

        if (!warningOn || warningLamps.Length == 0)
        {
            return;
        }

        blinkTimer -= Time.deltaTime;
        if (blinkTimer <= 0f)
        {
            // A half period. At 3 blinks per second each lamp state lasts about 0.167 s.
            // SetWarning resets the timer to 0, so the first flip to lampOn happens on the next
            // frame.
            blinkTimer = 1f / LampBlinkRate / 2f;
            lampsLit = !lampsLit;
            SetLamps(lampsLit ? lampOn : lampOff);
        }
    }

    private void LateUpdate()
    {
        // TextMeshPro を常にカメラへ向ける
        if (label != null && label.gameObject.activeSelf && mainCamera != null)
        {
            // Copying the camera's rotation keeps the text parallel to the screen rather than
            // aimed at the camera's position.
            label.transform.rotation = mainCamera.transform.rotation;
        }
    }

    private IEnumerator RunReinforcement(List<UnitData> enemies)
    {
        isBusy = true;

        SetWarning(true);
        GameEvents.RaiseReinforcementWarned("fx.reinforcement.lift");

        Debug.Log($"[リフト] {name}:警告。{data.LiftWarningSeconds:0.#}秒後に、増援 {enemies.Count}体が下りてくる。", this);

        // かごが下りる時間のぶんを引いて待つ(下り終えた時に警告の時間が終わる)
        float waitSeconds = Mathf.Max(0f, data.LiftWarningSeconds - data.LiftTravelSeconds);
        yield return new WaitForSeconds(waitSeconds);

        // A cancel during the wait skips the descent, and the cage stays at the station.
        if (!cancelled)
        {
            // Yielding the nested coroutine makes this routine wait until the cage has landed.
            yield return MoveCage(parkedY, landedY, data.LiftTravelSeconds);
            if (landingPowder != null)
            {
                landingPowder.Play(true);
            }
        }

        if (!cancelled)
        {
            // Each spawn, including the last, is followed by the spawn interval before the return
            // delay begins.
            for (int i = 0; i < enemies.Count; i++)
            {
                if (cancelled)
                {
                    break;
                }

                SpawnEnemy(enemies[i]);
                yield return new WaitForSeconds(data.LiftSpawnInterval);
            }

            yield return new WaitForSeconds(data.LiftReturnDelay);
        }
        else
        {
            Debug.Log($"[リフト] {name}:戦闘が終わったので、増援は出さずに止めた。", this);
        }

        SetWarning(false);
        // Runs while isBusy is still true, so SetForecast leaves the beacons and label as
        // SetWarning just set them, which is off.
        SetForecast(false);

        // かごを駅へ戻す
        yield return MoveCage(cage != null ? cage.localPosition.y : landedY, parkedY, data.LiftTravelSeconds);

        // Cleared only after the cage is back, so the director can't reuse the lift mid-climb.
        isBusy = false;
        routine = null;
    }

    /// <summary>かごを高さからなめらかに動かす(動く間は巻き上げ機の音を鳴らす)</summary>
    private IEnumerator MoveCage(float fromY, float toY, float seconds)
    {
        // With equal heights there is nothing to move and the winch stays silent.
        if (Mathf.Approximately(fromY, toY))
        {
            yield break;
        }

        if (winchSource != null && winchClip != null)
        {
            winchSource.Play();
        }

        float elapsed = 0f;
        while (elapsed < seconds)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases in and out. If seconds is zero or less, the loop never runs and the
            // cage snaps to toY below.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / seconds));
            SetCageHeight(Mathf.Lerp(fromY, toY, t));
            yield return null;
        }

        // Sets the exact end height, since the last frame's step may stop short of it.
        SetCageHeight(toY);
        if (winchSource != null)
        {
            winchSource.Stop();
        }
    }

    private void SetCageHeight(float y)
    {
        if (cage == null)
        {
            return;
        }

        Vector3 position = cage.localPosition;
        position.y = y;
        cage.localPosition = position;
    }

    /// <summary>かごの床の上の範囲に、ふつうの敵を1体出す</summary>
    private void SpawnEnemy(UnitData unitData)
    {
        if (unitData == null || !unitData.HasModel)
        {
            return;
        }

        // A random point inside the spawn box at landing height. TransformPoint applies the lift's
        // position, rotation and scale.
        Vector3 local = new Vector3(
            Random.Range(-spawnHalfSize.x, spawnHalfSize.x),
            landedY,
            Random.Range(-spawnHalfSize.y, spawnHalfSize.y));
        Vector3 position = transform.TransformPoint(local);

        Unit unit = Instantiate(unitData.Prefab, position, transform.rotation);
        // The per-lift counter keeps names apart, for example "<id>_Lift_0", "<id>_Lift_1". It
        // still advances when the unit is then destroyed.
        unit.name = $"{unitData.Id}_Lift_{spawnCount}";
        spawnCount++;

        // A unit that fails to initialize as a normal enemy is removed rather than left in the
        // scene.
        if (!unit.Initialize(unitData, UnitForm.NormalEnemy))
        {
            Destroy(unit.gameObject);
        }
    }

    private void SetWarning(bool on)
    {
        if (warningBeacons != null)
        {
            foreach (GameObject beacon in warningBeacons)
            {
                if (beacon != null)
                {
                    beacon.SetActive(on);
                }
            }
        }

        if (label != null)
        {
            label.gameObject.SetActive(on);
            if (on)
            {
                label.text = Loc.Get("gimmick.lift.label");
            }
        }

        // Resetting lampsLit and the timer makes a new warning start with lamps off and flip on at
        // the next frame. Turning it off leaves them on lampOff.
        warningOn = on;
        lampsLit = false;
        blinkTimer = 0f;
        SetLamps(lampOff);

        if (sirenSource != null && sirenClip != null)
        {
            if (on)
            {
                sirenSource.Play();
            }
            else
            {
                sirenSource.Stop();
            }
        }
    }

    private void SetLamps(Material material)
    {
        // A missing material leaves the lamps as they are.
        if (material == null)
        {
            return;
        }

        foreach (Renderer lamp in warningLamps)
        {
            if (lamp != null)
            {
                lamp.sharedMaterial = material;
            }
        }
    }
}

/// <summary>
/// 氷壁アリーナの増援リフト(複数)を統率する中心。増援「ありのウェーブ」だけ警告を出し、空いている
/// リフトのうち1つに増援を送る。
/// <br/>
/// 送る数はウェーブの敵の数 × <see cref="IceRidgeGimmickData.LiftReinforcementRatio"/> を、最小・最大の
/// 数で挟んだもの。種類はマップにいるふつうの敵から引く
/// </summary>
public class IceRidgeLiftDirector : MonoBehaviour
{
    [Tooltip("ギミックの数値(Assets/Data/IceRidgeGimmickData)")]
    [SerializeField] private IceRidgeGimmickData data;

    private IceRidgeLift[] lifts;
    private WavePhase currentPhase;
    private int currentWave;
    /// <summary>
    /// The highest remaining-enemy count reported during the current Combat phase. It is reset to 0
    /// when each Combat phase starts.
    /// </summary>
    private int waveEnemyTotal;
    private bool isGameEnded;
    /// <summary>
    /// The delay coroutine before a send. Stopped on a new Combat phase or on game end.
    /// </summary>
    private Coroutine pending;
    /// <summary>今の準備の間の予告(出さないウェーブでは null)</summary>
    private IceRidgeLift forecastLift;
    /// <summary>予告を出しているウェーブの番号(出していなければ -1)</summary>
    private int forecastWave = -1;

    // 増援に回す敵の種類を集めるバッファ(GC アロケーションを起こさない)
    private readonly List<UnitData> candidates = new List<UnitData>();
    /// <summary>
    /// Filled by PickEnemies and handed to the lift, which copies it.
    /// </summary>
    private readonly List<UnitData> picked = new List<UnitData>();
    // 空いているリフトを集めるバッファ(GC アロケーションを起こさない)
    private readonly List<IceRidgeLift> free = new List<IceRidgeLift>();

    private void Awake()
    {
        // Includes inactive children, so lifts that are switched off are still counted.
        lifts = GetComponentsInChildren<IceRidgeLift>(true);

        if (data == null || lifts.Length == 0)
        {
            Debug.LogWarning("[リフト] 数値(IceRidgeGimmickData)か、リフト(子の IceRidgeLift)が無いので、増援は出しません。", this);
            // Without data or lifts nothing can be sent, so the director switches itself off.
            enabled = false;
        }
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnEnemyRemainingChanged += HandleEnemyRemainingChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnEnemyRemainingChanged -= HandleEnemyRemainingChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        currentPhase = phase;
        currentWave = waveNumber;

        // Prepare decides the forecast for the wave number it carries. Any other phase besides
        // Combat clears it.
        if (phase == WavePhase.Prepare)
        {
            // 準備の間に入ったら、次のウェーブの増援を決めて予告を出す
            DecideForecast(waveNumber);
            return;
        }

        if (phase != WavePhase.Combat)
        {
            ClearForecast();
            return;
        }

        // ウェーブ開始:敵の数を数え直し、予告したウェーブなら警告までの待ちを始める
        waveEnemyTotal = 0;

        // Drops a delay still running from an earlier Combat phase.
        if (pending != null)
        {
            StopCoroutine(pending);
            pending = null;
        }

        // Only sends when the Combat event carries the same wave number that the Prepare event
        // stored.
        if (isGameEnded || forecastWave != waveNumber)
        {
            return;
        }

        // Max guards a reversed range: with (5, 3) the delay is always 5.
        float delay = Random.Range(data.LiftDelayRange.x, Mathf.Max(data.LiftDelayRange.x, data.LiftDelayRange.y));
        Debug.Log($"[リフト] ウェーブ{waveNumber}:増援あり。{delay:0.#}秒後に警告を出す。", this);
        pending = StartCoroutine(SendAfter(delay, waveNumber));
    }

    /// <summary>準備の間に入った時に、次のウェーブで増援を出すかを決め、出すなら予告する</summary>
    private void DecideForecast(int waveNumber)
    {
        // Clears the previous forecast before a new roll, so at most one forecast is shown.
        ClearForecast();

        if (isGameEnded || waveNumber < data.LiftFirstWave)
        {
            return;
        }

        // With LiftChance 0.3, a roll of 0.25 sends and a roll of 0.3 does not.
        float roll = Random.value;
        if (roll >= data.LiftChance)
        {
            Debug.Log($"[リフト] ウェーブ{waveNumber}:増援なし(抽選 {roll:0.00} ≥ {data.LiftChance:0.00})", this);
            return;
        }

        // Chosen now from the lifts that are free at this moment; SendAfter checks again whether
        // it is still free.
        forecastLift = PickFreeLift();
        if (forecastLift == null)
        {
            // 空いているリフトが無い
            return;
        }

        forecastWave = waveNumber;
        forecastLift.SetForecast(true);
        Debug.Log($"[リフト] ウェーブ{waveNumber}:増援あり({forecastLift.name})。準備の間に予告を出す。", this);
    }

    /// <summary>予告を止める(増援を送っている最中のリフトはそのまま)</summary>
    private void ClearForecast()
    {
        // A busy lift keeps its marks, because RunReinforcement turns them off itself when it
        // ends.
        if (forecastLift != null && !forecastLift.IsBusy)
        {
            forecastLift.SetForecast(false);
        }

        forecastLift = null;
        forecastWave = -1;
    }

    private void HandleEnemyRemainingChanged(int remaining)
    {
        // Keeps the peak, so kills don't shrink the group: reports of 12, 11 and 10 leave 12.
        if (currentPhase == WavePhase.Combat && remaining > waveEnemyTotal)
        {
            waveEnemyTotal = remaining;
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;

        if (pending != null)
        {
            StopCoroutine(pending);
            pending = null;
        }

        ClearForecast();
    }

    private IEnumerator SendAfter(float delay, int waveNumber)
    {
        yield return new WaitForSeconds(delay);
        // Cleared first, so a later StopCoroutine does not target a coroutine that is already
        // done.
        pending = null;

        // The wave must still be this one, still in combat and still have enemies, or nothing is
        // sent.
        if (isGameEnded || currentPhase != WavePhase.Combat || currentWave != waveNumber
            || UnitRegistry.Enemies.Count == 0)
        {
            Debug.Log($"[リフト] ウェーブ{waveNumber}:警告の前に戦闘が終わったので、増援は出さない。", this);
            yield break;
        }

        // Uses the forecast lift if it is free; otherwise any free lift, even one that had no
        // forecast.
        IceRidgeLift lift = forecastLift != null && !forecastLift.IsBusy ? forecastLift : PickFreeLift();
        if (lift == null)
        {
            Debug.Log($"[リフト] ウェーブ{waveNumber}:空いているリフトが無いので、増援は出さない。", this);
            yield break;
        }

        // Peak count times ratio, clamped to min..max. For example, 20 × 0.25 = 5 with min 2 and
        // max 4 gives 4. Mathf.RoundToInt rounds halves to even, so 2.5 becomes 2. A max below the
        // min is raised to the min.
        int count = Mathf.Clamp(Mathf.RoundToInt(waveEnemyTotal * data.LiftReinforcementRatio), data.LiftMinCount, Mathf.Max(data.LiftMinCount, data.LiftMaxCount));
        if (!PickEnemies(count))
        {
            Debug.Log($"[リフト] ウェーブ{waveNumber}:マップにふつうの敵がいないので、増援は出さない。", this);
            yield break;
        }

        Debug.Log($"[リフト] ウェーブ{waveNumber}:{lift.name} から増援 {picked.Count}体(ウェーブの敵 {waveEnemyTotal}体 × {data.LiftReinforcementRatio:0.##})", this);
        lift.BeginReinforcement(picked);
    }

    private IceRidgeLift PickFreeLift()
    {
        free.Clear();
        foreach (IceRidgeLift lift in lifts)
        {
            if (lift != null && !lift.IsBusy)
            {
                free.Add(lift);
            }
        }

        // Picks uniformly at random among the lifts that are not busy, or returns null when all
        // are busy.
        return free.Count > 0 ? free[Random.Range(0, free.Count)] : null;
    }

    /// <summary>
    /// マップにいるふつうの敵(モデルを持つもの)から種類を集めて count 体を引く。
    /// 1体もいなければ false(出さない)
    /// </summary>
    private bool PickEnemies(int count)
    {
        candidates.Clear();
        picked.Clear();

        IReadOnlyList<Unit> registered = UnitRegistry.Enemies;
        for (int i = 0; i < registered.Count; i++)
        {
            Unit unit = registered[i];
            // Skips dead units, non-normal forms, bounty units and units without a model.
            if (unit == null || unit.IsDead || unit.Form != UnitForm.NormalEnemy || unit.Bounty != null
                || unit.Data == null || !unit.Data.HasModel)
            {
                continue;
            }

            // Each living unit adds its own data, so types with more units on the map are drawn
            // more often.
            candidates.Add(unit.Data);
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < count; i++)
        {
            // Draws with replacement, so the same type can fill the whole group.
            picked.Add(candidates[Random.Range(0, candidates.Count)]);
        }

        return true;
    }
}
