/*
 * Runs one reinforcement cycle on a deck lift. A caller hands it a list of enemy data, and a
 * coroutine then shows the warning, raises the platform from loweredY to raisedY, spawns the
 * enemies one at a time, and lowers the platform again. The isBusy flag stays set for the whole
 * coroutine, so no second cycle can start. The cancelled flag is set by wave-phase and game-end
 * events; it makes a running cycle skip its rise and spawns, but the lowering and warning shutdown
 * still run. Update blinks the lamps while the warning is on, and LateUpdate turns the label to
 * match the camera.
 */
using UnityEngine;

/// <summary>
/// 増援のエレベーター(甲板の端の1つ)。床が格納庫から浮き上がって、敵が降りてくる。
///
/// 見た目(置いて作ったもの。サイズ・位置は、置いたプレハブで調整する):
///   - Platform … 床。ローカルの Y で上下する(サイズに応じて、はみ出さないように)。
///   - WarningBeacons … 警告の間、回る回転灯。
///   - WarningLamps + lampOn/lampOff … 警告の間、点滅させる灯り。
///   - LiftSmoke … 床が動く間、格納庫から吹き上がる煙。
///   - WarningLabel … 頭の上の「増援接近」の文字(カメラに向く)。
/// </summary>
public class CarrierElevator : MonoBehaviour
{
    /// <summary>
    /// Holds every timing the cycle uses. BeginReinforcement does nothing while this is unassigned,
    /// so the coroutine can read it without a null check.
    /// </summary>
    [Tooltip("ギミックの数値(Assets/Data/CarrierGimmickData)")]
    [SerializeField] private CarrierGimmickData data;

    // ---- 置いて作った部品 ----
    [Header("動く部品")]
    [Tooltip("上下に動く床")]
    [SerializeField] private Transform platform;
    /// <summary>
    /// Awake puts the platform at this height, and every cycle ends by moving it back here.
    /// </summary>
    [Tooltip("床が格納庫にある時の高さ(ローカルの Y)")]
    [SerializeField] private float loweredY = -9f;
    /// <summary>
    /// This is both the top of the rise and the local Y of each spawned enemy, so a changed deck
    /// height must be set here too.
    /// </summary>
    [Tooltip("床が甲板と同じ高さの時の高さ(ローカルの Y)")]
    [SerializeField] private float raisedY;
    /// <summary>
    /// These are half-widths, so the default (4, 5) gives local X from -4 to 4 and Z from -5 to 5.
    /// They are measured around this object's origin, not the platform's.
    /// </summary>
    [Tooltip("敵を出す範囲(床の上の、ローカルの X・Z の半分の幅)")]
    [SerializeField] private Vector2 spawnHalfSize = new Vector2(4f, 5f);
    /// <summary>
    /// SetLamps swaps these two onto every lamp; a null material leaves the lamps as they are.
    /// </summary>
    [SerializeField] private Material lampOff;
    [SerializeField] private Material lampOn;
    [Tooltip("床が動く間の、格納庫から吹き上がる煙")]
    [SerializeField] private ParticleSystem liftSmoke;

    // ---- 演出 ----
    [Header("演出")]
    [Tooltip("警告の間だけ回る、赤い回転灯(オフの間は隠す)")]
    [SerializeField] private GameObject[] warningBeacons = new GameObject[0];
    [Tooltip("警告の間、点滅させる灯り")]
    [SerializeField] private Renderer[] warningLamps = new Renderer[0];
    /// <summary>
    /// This counts full on/off cycles per second. Update flips the lamps every 1 / (3 × 2) ≈ 0.167
    /// s.
    /// </summary>
    private const float LampBlinkRate = 3f;
    [Tooltip("頭の上の文字(増援接近)")]
    [SerializeField] private TMPro.TextMeshPro label;

    // ---- 音 ----
    [Header("音")]
    [Tooltip("警告のサイレン")]
    [SerializeField] private AudioClip sirenClip;
    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private UnityEngine.Audio.AudioMixerGroup output;
    /// <summary>
    /// Puts the siren halfway between 2D and 3D playback, on top of the 3D setup from Make3D.
    /// </summary>
    private const float SirenSpatialBlend = 0.5f;
    private const float SoundMinDistance = 20f;
    private const float SoundMaxDistance = 180f;

    /// <summary>
    /// Cached once in Awake; if there is no main camera then, the label is never turned.
    /// </summary>
    private Camera mainCamera;
    private AudioSource sirenSource;

    /// <summary>ウェーブの合間で増援が出ている間は true(この間は、次の増援が二重に出ない)。</summary>
    public bool IsBusy => isBusy;

    /// <summary>
    /// Sets up the siren before SetWarning can use it. It then puts the platform down with the
    /// warning off, so the lift always starts in the hangar whatever pose the prefab has.
    /// </summary>
    private void Awake()
    {
        mainCamera = UnityEngine.Camera.main;
        sirenSource = SpatialAudio.CreateSource(transform, "ElevatorSiren", output);
        SpatialAudio.Make3D(sirenSource, SoundMinDistance, SoundMaxDistance);
        sirenSource.spatialBlend = SirenSpatialBlend;
        sirenSource.loop = true;
        sirenSource.clip = sirenClip;
        SetPlatformHeight(loweredY);
        SetWarning(false);
    }

    /// <summary>
    /// Subscribed only while enabled. These handlers set cancelled, which a running
    /// RunReinforcement checks between its steps.
    /// </summary>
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

    /// <summary>戦闘が終わったら、増援の予定を止める。</summary>
    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // Any phase other than Combat cancels. The flag is cleared only when the next cycle
        // starts.
        if (phase != WavePhase.Combat) cancelled = true;
    }

    private void HandleGameEnded(bool isVictory) => cancelled = true;

    /// <summary>警告を出して、敵を送り出す(もう送り出している・数がゼロなら何もしない)。</summary>
    public void BeginReinforcement(System.Collections.Generic.List<UnitData> enemies)
    {
        // isBusy is checked first, so a running cycle is never restarted. The data check keeps the
        // coroutine from reading a missing asset.
        if (isBusy || data == null || enemies == null || enemies.Count == 0) return;
        // Without this reset, a cancel left over from an earlier wave would stop the new cycle
        // before it rises.
        cancelled = false;
        // The list is copied because the director clears and refills its own list on later picks.
        routine = StartCoroutine(RunReinforcement(new System.Collections.Generic.List<UnitData>(enemies)));
    }

    private bool isBusy;
    private bool cancelled;
    private bool lampsLit;
    private bool warningOn;
    private float blinkTimer;
    private int spawnCount;
    private Coroutine routine;

    /// <summary>灯りを点滅させる。</summary>
    private void Update()
    {
        // SetWarning resets the timer to zero, so the first frame after the warning turns on flips
        // the lamps at once.
        if (!warningOn || warningLamps.Length == 0) return;
        blinkTimer -= Time.deltaTime;
        if (blinkTimer <= 0f)
        {
            // Half a blink period: with a rate of 3, each lit or dark phase lasts 1/6 s.
            blinkTimer = 1f / (LampBlinkRate * 2f);
            lampsLit = !lampsLit;
            SetLamps(lampsLit ? lampOn : lampOff);
        }
    }

    private void LateUpdate()
    {
        // Copies the camera's rotation rather than looking at it, so the text stays parallel to
        // the screen.
        if (label != null && label.gameObject.activeSelf && mainCamera != null)
            label.transform.rotation = mainCamera.transform.rotation;
    }

    /// <summary>警告 → 床を上げる → 敵を出す → 床を下げる。</summary>
    private System.Collections.IEnumerator RunReinforcement(System.Collections.Generic.List<UnitData> enemies)
    {
        isBusy = true;
        SetWarning(true);
        GameEvents.RaiseReinforcementWarned("fx.reinforcement.elevator");
        Debug.Log($"[エレベーター] {name}:警告。{data.ElevatorWarningSeconds:0.#}秒後に、増援 {enemies.Count}体が上がってくる。", this);

        // 警告の時間から、床が上がる時間を引いたぶん待つ。
        float riseStartDelay = Mathf.Max(0f, data.ElevatorWarningSeconds - data.ElevatorRiseSeconds);
        // With a 5 s warning and a 2.5 s rise, this waits 2.5 s, so the rise ends exactly when the
        // warning time does. If the rise is longer than the warning, the rise starts at once.
        yield return new WaitForSeconds(riseStartDelay);

        // 床を上げる(警告の時間の終わりに、床が甲板と同じ高さになる)。
        if (!cancelled)
            yield return MovePlatform(loweredY, raisedY, data.ElevatorRiseSeconds);

        // 敵を出す。
        if (!cancelled)
        {
            // cancelled is checked again before each spawn. A cancel partway through stops further
            // spawns, but enemies already out stay.
            for (int i = 0; i < enemies.Count; i++)
            {
                if (cancelled) break;
                SpawnEnemy(enemies[i]);
                // This wait also follows the last enemy, so lowering starts after one spawn
                // interval plus the lower delay.
                yield return new WaitForSeconds(data.ElevatorSpawnInterval);
            }
            yield return new WaitForSeconds(data.ElevatorLowerDelay);
        }
        else
            Debug.Log($"[エレベーター] {name}:戦闘が終わったので、増援は出さずに止めた。", this);

        // 床を下げて、警告を止める(途中で止まっても、ここは必ず通る)。
        SetWarning(false);
        // Lowering starts from the current height because a cancel can come before or during the
        // rise. If the platform never left loweredY, MovePlatform returns at once and no smoke
        // plays.
        yield return MovePlatform(platform != null ? platform.localPosition.y : raisedY, loweredY, data.ElevatorRiseSeconds);

        // Cleared only once the platform is back down, so the director cannot pick this lift again
        // mid-cycle.
        isBusy = false;
        routine = null;
    }

    /// <summary>床を、fromY から toY まで動かす(ローカルの Y)。動く間、煙を出す。</summary>
    private System.Collections.IEnumerator MovePlatform(float fromY, float toY, float seconds)
    {
        // Equal start and end heights mean no movement and no smoke.
        if (Mathf.Approximately(fromY, toY)) yield break;
        if (liftSmoke != null) liftSmoke.Play();
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases in and out: at half the time t is 0.5, and at a quarter it is about
            // 0.16.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / seconds));
            SetPlatformHeight(Mathf.Lerp(fromY, toY, t));
            yield return null;
        }
        // When seconds is zero or less the loop never runs, and this line is the whole move.
        SetPlatformHeight(toY);
        // StopEmitting lets smoke already in the air fade out instead of vanishing.
        if (liftSmoke != null) liftSmoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    private void SetPlatformHeight(float y)
    {
        // Without a platform the timing and spawns still run; only the visual move is skipped.
        if (platform == null) return;
        var p = platform.localPosition;
        p.y = y;
        platform.localPosition = p;
    }

    /// <summary>床の上に、敵を1体出す。高さは、甲板と同じ高さの床に揃える。</summary>
    private void SpawnEnemy(UnitData unitData)
    {
        // Skipped data does not advance spawnCount, so only instantiated enemies are numbered.
        if (unitData == null || !unitData.HasModel) return;
        Vector3 local = new Vector3(Random.Range(-spawnHalfSize.x, spawnHalfSize.x), raisedY, Random.Range(-spawnHalfSize.y, spawnHalfSize.y));
        Vector3 world = transform.TransformPoint(local);
        // Every enemy faces the way this lift faces.
        Unit spawned = Instantiate(unitData.Prefab, world, transform.rotation);
        // spawnCount is never reset, so names stay distinct across cycles.
        spawned.name = $"{unitData.Id}_Elevator_{spawnCount}";
        spawnCount++;
        // A unit that fails to initialise is destroyed again at once.
        if (!spawned.Initialize(unitData, UnitForm.NormalEnemy))
            Destroy(spawned.gameObject);
    }

    /// <summary>警告の演出のオン/オフ(赤い回転灯・頭の上の文字・サイレンの音も、ここで切り替える)。</summary>
    private void SetWarning(bool on)
    {
        foreach (var beacon in warningBeacons)
            if (beacon != null) beacon.SetActive(on);
        if (label != null)
        {
            label.gameObject.SetActive(on);
            // The text is fetched each time the warning turns on, not once in Awake.
            if (on) label.text = Loc.Get("gimmick.elevator.label");
        }
        warningOn = on;
        // 灯りの色を、いったんもとに戻しておく。
        lampsLit = false;
        // A zero timer makes the next Update flip the lamps to lampOn straight away.
        blinkTimer = 0f;
        SetLamps(lampOff);
        // Without a clip, the siren source stays silent in both states.
        if (sirenSource != null && sirenClip != null)
        {
            if (on) sirenSource.Play();
            else sirenSource.Stop();
        }
    }

    private void SetLamps(Material material)
    {
        if (material == null) return;
        // sharedMaterial swaps the asset reference instead of making a per-renderer material copy.
        foreach (var lamp in warningLamps)
            if (lamp != null) lamp.sharedMaterial = material;
    }
}
