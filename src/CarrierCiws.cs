/*
 * Runs a pay-to-activate carrier defence gun. A left click that raycasts onto this object during a
 * combat or boss phase spends funds through EconomyManager and starts a state machine that goes
 * from Ready through Starting, Firing and Cooldown back to Ready. Update calls the per-state
 * methods, then spins the barrels and refreshes the overhead label, while GameEvents handlers keep
 * the wave phase, game-over flag and ability-targeting flag that gate clicks and the range circle.
 * While firing it picks the nearest living enemy within a horizontal radius and turns yaw and
 * pitch pivots toward it; tracers, effects, sound and damage happen only on frames when AimAt
 * reports the gun on target. Every cost, timing and damage value comes from the assigned
 * CarrierGimmickData.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

/// <summary>
/// 空母が持つ CIWS(近接防御機関砲)。
/// スキルのように成長・装備はできず、撃てる状態になっているかどうかだけの固定ギミック。
/// 起動のスイッチを押した瞬間に <see cref="EconomyManager"/> からコストを払い、状態を切り替える。
/// StatusManager は参照しない。
/// </summary>
public class CarrierCiws : MonoBehaviour
{
    /// <summary>
    /// ギミックの状態。
    /// </summary>
    private enum State
    {
        /// <summary>
        /// Ready is the only state in which a click can start the gun; Starting and Firing spin the
        /// barrels, and each of the other three states counts stateTimer down to the next one.
        /// </summary>
        Ready,
        Starting,
        Firing,
        Cooldown
    }

    [Header("数値")]
    [Tooltip("ギミックの数値(Assets/Data/CarrierGimmickData)")]
    [SerializeField] private CarrierGimmickData data;

    [Header("動く部品")]
    [Tooltip("左右に回る部分(本体とドーム)")]
    [SerializeField] private Transform yawPivot;

    [Tooltip("上下に動く部分(銃身の付け根)。yawPivot の子")]
    [SerializeField] private Transform pitchPivot;

    [Tooltip("回る銃身の束。pitchPivot の子。前向き(Z)の軸で回す")]
    [SerializeField] private Transform barrelSpin;

    [Tooltip("銃口(弾が出る所)。barrelSpin と一緒に回らないよう、pitchPivot の子にする")]
    [SerializeField] private Transform muzzle;

    [Header("演出")]
    [Tooltip("起動中・射撃中だけ回る警告灯(オフの間は隠す)")]
    [SerializeField] private GameObject beacon;

    [Tooltip("状態を色で見せる灯り(緑=修理できる・橙=起動/射撃中・赤=冷却中)")]
    [SerializeField] private Renderer statusLamp;

    [SerializeField] private Material lampReady;
    [SerializeField] private Material lampActive;
    [SerializeField] private Material lampCooldown;

    [Tooltip("銃口の火(撃っている間だけ出す)")]
    [SerializeField] private ParticleSystem muzzleFlash;

    [Tooltip("銃口の光(撃っている間、ちらつかせる)")]
    [SerializeField] private Light muzzleLight;

    [Tooltip("飛び散る薬莢(撃っている間だけ出す)")]
    [SerializeField] private ParticleSystem casings;

    [Tooltip("起動の時の火花(修理した手ごたえ)")]
    [SerializeField] private ParticleSystem startupSparks;

    [Tooltip("撃ち終わった後の、銃身から立つ湯気")]
    [SerializeField] private ParticleSystem coolingSteam;

    [Tooltip("曳光弾(光る弾の線)のマテリアル。足して明るくする物")]
    [SerializeField] private Material tracerMaterial;

    [Tooltip("撃てる範囲の円のマテリアル(アビリティの円と同じ物)")]
    [SerializeField] private Material rangeMaterial;

    [Tooltip("頭の上の文字(値段・残りの秒)")]
    [SerializeField] private TextMeshPro label;

    [Header("音")]
    [Tooltip("起動の音(警報)")]
    [SerializeField] private AudioClip startClip;

    [Tooltip("1発の射撃の音。高くして、短い間隔で重ねて鳴らす")]
    [SerializeField] private AudioClip shotClip;

    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private AudioMixerGroup output;

    [Tooltip("射撃の音の高さ(1 = そのまま)。機関砲らしく高く・速く聞こえるように")]
    [SerializeField, Range(0.5f, 3f)] private float shotPitch = 1.6f;

    [Tooltip("クリックを調べる光線の長さ(m)")]
    [SerializeField, Min(1f)] private float rayDistance = 400f;

    /// <summary>曳光弾(光る弾の線)の本数。短い間隔でローテーションする。</summary>
    private const int TracerCount = 8;

    /// <summary>曳光弾が残る秒数。</summary>
    private const float TracerLife = 0.05f;

    /// <summary>曳光弾の太さ(m)。</summary>
    private const float TracerWidth = 0.09f;

    /// <summary>弾がそろわずに散る半径(m)。</summary>
    private const float TracerSpread = 0.5f;

    /// <summary>撃つ目標に合わせる高さ(中心からの上げ幅・m)。</summary>
    private const float AimHeight = 1f;

    /// <summary>撃っている時の銃身の回転速度(度/秒)。</summary>
    private const float BarrelSpinSpeed = 2400f;

    /// <summary>銃身が最高速に乗るまでの秒。</summary>
    private const float BarrelSpinUpSeconds = 1.2f;

    /// <summary>銃口がこの角度の中に目標を捉えたら撃つ扱いにする(度)。</summary>
    private const float FireAngle = 8f;

    /// <summary>起動時に首を振る幅(度)。</summary>
    private const float StartupSweepDegrees = 35f;

    /// <summary>起動時に首を振る速さ。</summary>
    private const float StartupSweepSpeed = 4f;

    /// <summary>目標がいない時の首振りの幅(度)。</summary>
    private const float IdleSweepDegrees = 25f;

    /// <summary>目標がいない時の首振りの速さ。</summary>
    private const float IdleSweepSpeed = 0.6f;

    /// <summary>準備できている時、ラベルが光って見える速さ。</summary>
    private const float LabelBlinkSpeed = 2.5f;

    /// <summary>撃てる範囲の線の太さ(m)。</summary>
    private const float RangeWidth = 0.18f;

    /// <summary>射撃が遠くからも聞こえる距離(m)。</summary>
    private const float SoundMinDistance = 15f;

    /// <summary>射撃が消える距離(m)。</summary>
    private const float SoundMaxDistance = 140f;

    /// <summary>
    /// stateTimer holds the seconds left in the current timed state; EnterState sets it and the
    /// per-state update counts it down, while Ready keeps it at zero so the label shows no
    /// countdown.
    /// </summary>
    private State state = State.Ready;
    private float stateTimer;

    /// <summary>
    /// Starts as the prepare phase, so clicks are refused and the ready circle stays hidden until
    /// the first phase-change event arrives.
    /// </summary>
    private WavePhase currentPhase = WavePhase.Prepare;
    private bool isGameEnded;
    private bool isAbilityTargeting;

    private Camera mainCamera;
    /// <summary>
    /// Frame on which ability targeting last ended; a click on that same frame is ignored so the
    /// click that closed the targeting does not also activate the gun.
    /// </summary>
    private int abilityTargetingEndFrame = -1;

    /// <summary>
    /// retargetTimer limits nearest-enemy searches, damageTimer gathers time until a damage tick,
    /// and tracerTimer and soundTimer pace tracers and shot sounds while on target.
    /// </summary>
    private Unit target;
    private float retargetTimer;
    private float damageTimer;
    private float tracerTimer;
    private float soundTimer;

    /// <summary>
    /// barrelSpeed ramps up and down in SpinBarrels; restYaw is the yaw pivot's starting local
    /// rotation that sweeps and cooldown work from; sweepTime feeds the sine sweeps.
    /// </summary>
    private float barrelSpeed;
    private int nextTracer;
    private Quaternion restYaw;
    private float sweepTime;

    /// <summary>ちらつかせる前の、銃口の光の明るさ。</summary>
    private float muzzleBaseIntensity;
    private AbilityRangeCircle rangeCircle;
    private AudioSource voiceSource;
    private AudioSource shotSource;

    /// <summary>
    /// Values that can never match a real state or countdown, so the first UpdateLabel always
    /// writes the text.
    /// </summary>
    private int shownSeconds = -1;
    private State shownState = (State)(-1);
    private Color labelBaseColor = Color.white;

    /// <summary>
    /// tracers and tracerLife are parallel arrays read with the same index; a positive life means
    /// that line is currently drawn.
    /// </summary>
    private readonly LineRenderer[] tracers = new LineRenderer[TracerCount];
    private readonly float[] tracerLife = new float[TracerCount];
    private readonly List<Unit> nearby = new();

    /// <summary>
    /// RangeActiveColor is more opaque than RangeReadyColor so the circle stands out while the gun
    /// is running.
    /// </summary>
    private static readonly Color TracerColor = new(1f, 0.62f, 0.25f, 1f);
    private static readonly Color RangeReadyColor = new(0.30f, 1f, 0.45f, 0.25f);
    private static readonly Color RangeActiveColor = new(1f, 0.55f, 0.15f, 0.7f);

    private void Awake()
    {
        // Cached once; clicking and label turning are skipped if no main camera exists at this
        // point.
        mainCamera = Camera.main;

        // Every later step reads data, so the component stops here rather than fail each frame.
        if (data == null)
        {
            Debug.LogWarning($"[CIWS] {name} に数値(CarrierGimmickData)が付いていないので、動かしません。", this);
            enabled = false;
            return;
        }

        if (yawPivot != null)
        {
            // Captured before any sweep so all later yaw motion is relative to the placed
            // orientation.
            restYaw = yawPivot.localRotation;
        }

        if (muzzleLight != null)
        {
            // The base is stored because firing multiplies it by a random factor each frame; the
            // light stays off until the gun fires on target.
            muzzleBaseIntensity = muzzleLight.intensity;
            muzzleLight.enabled = false;
        }

        if (label != null)
        {
            labelBaseColor = label.color;
        }

        // The circle must exist before EnterState below, because EnterState calls
        // UpdateRangeCircle.
        BuildTracers();
        BuildRangeCircle();
        BuildAudio();

        EnterState(State.Ready);
    }

    private void OnEnable()
    {
        // Subscribed in OnEnable and removed in OnDisable so a disabled or destroyed gun stops
        // receiving static events.
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnAbilityTargetingChanged += HandleAbilityTargetingChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnAbilityTargetingChanged -= HandleAbilityTargetingChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        currentPhase = phase;
        UpdateRangeCircle();
    }

    private void HandleGameEnded(bool isVictory)
    {
        // Forcing the phase to Result blocks further clicks and hides the ready circle; a gun
        // already starting or firing keeps its circle and finishes its cycle.
        isGameEnded = true;
        currentPhase = WavePhase.Result;
        UpdateRangeCircle();
    }

    private void HandleAbilityTargetingChanged(AbilityData ability)
    {
        // Only a change from targeting to not targeting records the frame.
        if (ability == null && isAbilityTargeting)
        {
            abilityTargetingEndFrame = Time.frameCount;
        }

        isAbilityTargeting = ability != null;
    }

    private void Update()
    {
        // Clicks are handled before the state switch, so an activation runs its first Starting
        // update in the same frame.
        HandleClick();

        float dt = Time.deltaTime;
        // Tracers fade in every state, so lines drawn just before cooldown still expire.
        UpdateTracers(dt);

        switch (state)
        {
            case State.Starting:
                UpdateStarting(dt);
                break;
            case State.Firing:
                UpdateFiring(dt);
                break;
            case State.Cooldown:
                UpdateCooldown(dt);
                break;
        }

        SpinBarrels(dt);
        UpdateLabel();
    }

    private void LateUpdate()
    {
        if (label != null && mainCamera != null)
        {
            // Copying the camera rotation in LateUpdate, after Update has moved the pivots, keeps
            // the label facing the screen.
            label.transform.rotation = mainCamera.transform.rotation;
        }
    }

    private void HandleClick()
    {
        Mouse mouse = Mouse.current;
        // The raycast happens only on a real press with no pause, no game over, no ability
        // targeting and no UI under the pointer.
        if (mouse == null || mainCamera == null || !mouse.leftButton.wasPressedThisFrame)
        {
            return;
        }

        // A timeScale at or below zero counts as paused.
        if (Time.timeScale <= 0f || isGameEnded)
        {
            return;
        }

        if (isAbilityTargeting || abilityTargetingEndFrame == Time.frameCount)
        {
            return;
        }

        if (UnityEngine.EventSystems.EventSystem.current != null
            && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
        {
            return;
        }

        Ray ray = mainCamera.ScreenPointToRay(mouse.position.ReadValue());
        if (!Physics.Raycast(ray, out RaycastHit hit, rayDistance))
        {
            return;
        }

        // Each gun raycasts on its own; looking up through parents lets a hit on any child
        // collider count, and only the gun owning that collider goes on.
        CarrierCiws ciws = hit.collider.GetComponentInParent<CarrierCiws>();
        if (ciws != this)
        {
            return;
        }

        TryActivate();
    }

    /// <summary>
    /// 起動のスイッチを押す。ウェーブ中だけ・資材を払える時だけ効く。
    /// </summary>
    private void TryActivate()
    {
        // All checks run before spending, so funds are taken only when the gun will actually
        // start.
        if (state != State.Ready)
        {
            ShowMessage(Loc.Get("gimmick.ciws.busy"), SoundId.Error);
            return;
        }

        if (currentPhase != WavePhase.Combat && currentPhase != WavePhase.Boss)
        {
            ShowMessage(Loc.Get("gimmick.ciws.not_combat"), SoundId.Error);
            return;
        }

        EconomyManager economy = EconomyManager.Instance;
        if (economy == null)
        {
            Debug.LogError("[CIWS] EconomyManager がシーンにありません。", this);
            return;
        }

        // Only when TrySpend reports success does the gun start; the failure message shows the
        // cost against the current funds.
        if (!economy.TrySpend(data.CiwsCost))
        {
            ShowMessage(Loc.Get("msg.not_enough", data.CiwsCost, economy.Funds), SoundId.Error);
            return;
        }

        ShowMessage(Loc.Get("gimmick.ciws.repaired", data.CiwsCost), SoundId.AbilityUse);
        Debug.Log($"[CIWS] {name} を修理した(-{data.CiwsCost})。{data.CiwsActiveSeconds:0.#}秒撃つ。", this);

        EnterState(State.Starting);
    }

    private static void ShowMessage(string message, SoundId sound)
    {
        // StatusManager ではなく、配置のメッセージ欄で伝える
        GameEvents.RaisePlacementMessage(message);
        GameEvents.RaiseSoundRequested(sound);
    }

    private void EnterState(State next)
    {
        state = next;

        switch (next)
        {
            case State.Ready:
                stateTimer = 0f;
                SetLamp(lampReady);
                SetBeacon(false);
                break;

            case State.Starting:
                // Startup restarts the sweep from zero, shows sparks and the alarm, and stops any
                // leftover steam.
                stateTimer = data.CiwsStartupSeconds;
                sweepTime = 0f;
                SetLamp(lampActive);
                SetBeacon(true);
                Play(startupSparks);
                Stop(coolingSteam);
                PlayVoice(startClip);
                break;

            case State.Firing:
                stateTimer = data.CiwsActiveSeconds;
                // A zero retargetTimer forces a search on the first firing frame; damageTimer
                // restarts so no time from an earlier cycle carries over.
                retargetTimer = 0f;
                damageTimer = 0f;
                break;

            case State.Cooldown:
                stateTimer = data.CiwsCooldownSeconds;
                // Dropping the target and turning off firing effects here means cooldown never
                // shows muzzle fire, even if the last firing frame was on target.
                target = null;
                SetLamp(lampCooldown);
                SetBeacon(false);
                SetFiringFx(false);
                Play(coolingSteam);
                Debug.Log($"[CIWS] {name} の射撃が終わった。{data.CiwsCooldownSeconds:0.#}秒の冷却。", this);
                break;
        }

        // Every state change rechecks the range circle, since its visibility depends on state.
        UpdateRangeCircle();
    }

    private void UpdateStarting(float dt)
    {
        sweepTime += dt;
        // At speed 4 the sweep period is about 1.57 s, swinging up to 35° each way; RotateTowards
        // caps each move at CiwsTurnSpeed degrees per second, so a low turn speed flattens the
        // swing.
        float yaw = Mathf.Sin(sweepTime * StartupSweepSpeed) * StartupSweepDegrees;
        if (yawPivot != null)
        {
            yawPivot.localRotation = Quaternion.RotateTowards(
                yawPivot.localRotation,
                restYaw * Quaternion.Euler(0f, yaw, 0f),
                data.CiwsTurnSpeed * dt);
        }

        // Counting down after the sweep means the frame that switches state still moves the
        // turret.
        stateTimer -= dt;
        if (stateTimer <= 0f)
        {
            EnterState(State.Firing);
        }
    }

    private void UpdateFiring(float dt)
    {
        stateTimer -= dt;
        if (stateTimer <= 0f)
        {
            EnterState(State.Cooldown);
            return;
        }

        retargetTimer -= dt;
        // A new nearest enemy is searched when the interval runs out, or at once if the current
        // one is gone, dead or has left the radius.
        if (retargetTimer <= 0f || target == null || target.IsDead || !IsInRange(target))
        {
            retargetTimer = data.CiwsRetargetInterval;
            target = FindNearestEnemy();
        }

        // With nothing in range the turret sweeps slowly at 30% turn speed while waiting for the
        // next search.
        if (target == null)
        {
            SetFiringFx(false);
            sweepTime += dt;
            if (yawPivot != null)
            {
                float yaw = Mathf.Sin(sweepTime * IdleSweepSpeed) * IdleSweepDegrees;
                yawPivot.localRotation = Quaternion.RotateTowards(
                    yawPivot.localRotation,
                    restYaw * Quaternion.Euler(0f, yaw, 0f),
                    data.CiwsTurnSpeed * 0.3f * dt);
            }
            return;
        }

        // Aims one metre above the unit's position; the same point is the tracer target.
        Vector3 aimPoint = target.transform.position + (Vector3.up * AimHeight);
        // Effects follow onTarget each frame, and everything below needs the gun lined up, so a
        // turret still turning deals no damage.
        bool onTarget = AimAt(aimPoint, dt);
        SetFiringFx(onTarget);

        if (!onTarget)
        {
            return;
        }

        // Tracers and shots use separate timers so their rates from data stay independent.
        tracerTimer -= dt;
        if (tracerTimer <= 0f)
        {
            tracerTimer = data.CiwsTracerInterval;
            ShowTracer(aimPoint);
        }

        soundTimer -= dt;
        if (soundTimer <= 0f)
        {
            soundTimer = data.CiwsShotSoundInterval;
            PlayShot();
        }

        if (muzzleLight != null)
        {
            muzzleLight.intensity = muzzleBaseIntensity * UnityEngine.Random.Range(0.5f, 1.2f);
        }

        // Damage is based on time: accumulated seconds times damage per second. With 50 per second
        // and a 0.2 s tick, it deals about 10 every 0.2 s; a long frame that pushes damageTimer to
        // 0.25 deals 12.5, so frame rate does not change the total.
        damageTimer += dt;
        if (damageTimer >= data.CiwsDamageTick)
        {
            float damage = data.CiwsDamagePerSecond * damageTimer;
            damageTimer = 0f;

            // Boss units take the extra multiplier on top of the time-based amount.
            if (target.Form == UnitForm.Boss)
            {
                damage *= data.CiwsBossDamageMultiplier;
            }

            target.TakeDamage(damage);
        }
    }

    private void UpdateCooldown(float dt)
    {
        // Cooldown eases yaw back to rest and pitch back to level at 30% turn speed.
        if (yawPivot != null)
        {
            yawPivot.localRotation = Quaternion.RotateTowards(
                yawPivot.localRotation,
                restYaw,
                data.CiwsTurnSpeed * 0.3f * dt);
        }

        if (pitchPivot != null)
        {
            pitchPivot.localRotation = Quaternion.RotateTowards(
                pitchPivot.localRotation,
                Quaternion.identity,
                data.CiwsTurnSpeed * 0.3f * dt);
        }

        stateTimer -= dt;
        if (stateTimer <= 0f)
        {
            // Steam is stopped as the gun becomes Ready again.
            Stop(coolingSteam);
            EnterState(State.Ready);
        }
    }

    /// <summary>
    /// 旋回部と俯仰部を目標へ向ける。
    /// 旋回部は水平面の上で目標の方へ回し、親の向きを引いてローカルの回転にする。
    /// 俯仰部は水平の距離と高さの差から角度を出し、X の軸で上下に傾ける。
    /// </summary>
    /// <returns>銃口が目標を捉えていれば true。</returns>
    private bool AimAt(Vector3 aimPoint, float dt)
    {
        // 動く部品が無い時は向きを確かめられないので、常に捉えた扱いにする
        if (yawPivot == null || pitchPivot == null)
        {
            return true;
        }

        // Both pivots share the same per-frame degree limit.
        float maxDegrees = data.CiwsTurnSpeed * dt;

        // Yaw is worked out on the horizontal plane; the 0.01 squared-length guard (0.1 m) skips
        // turning when the target is almost straight above or below.
        Vector3 toTarget = aimPoint - yawPivot.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude > 0.01f)
        {
            Quaternion worldDesired = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            // LookRotation gives a world rotation, and multiplying by the inverse parent rotation
            // turns it into the local rotation the pivot needs, whatever the parent's orientation.
            Quaternion localDesired = Quaternion.Inverse(yawPivot.parent != null ? yawPivot.parent.rotation : Quaternion.identity)
                                    * worldDesired;
            yawPivot.localRotation = Quaternion.RotateTowards(yawPivot.localRotation, localDesired, maxDegrees);
        }

        Vector3 toAim = aimPoint - pitchPivot.position;
        float horizontal = new Vector2(toAim.x, toAim.z).magnitude;
        // Positive X rotation tilts forward-down in Unity, hence the minus. A point 10 m away and
        // 2 m lower gives atan2(-2, 10) ≈ -11.3°, so pitch is +11.3° and the barrels point down;
        // the 0.01 floor keeps the horizontal distance positive for a point directly above or
        // below.
        float pitch = -Mathf.Atan2(toAim.y, Mathf.Max(0.01f, horizontal)) * Mathf.Rad2Deg;
        pitchPivot.localRotation = Quaternion.RotateTowards(
            pitchPivot.localRotation,
            Quaternion.Euler(pitch, 0f, 0f),
            maxDegrees);

        // On target means within 8° of the direction from the pitch pivot to the aim point,
        // measured from the pivot rather than the muzzle.
        return Vector3.Angle(pitchPivot.forward, toAim) <= FireAngle;
    }

    /// <summary>撃てる範囲で一番近い敵を返す。目標がいなければ null。</summary>
    private Unit FindNearestEnemy()
    {
        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        Vector3 origin = transform.position;
        // rangeSqr starts at the radius squared and shrinks to each closer hit, so one pass both
        // filters by range and keeps the nearest; on a tie the later unit in the list wins.
        float rangeSqr = data.CiwsRadius * data.CiwsRadius;

        Unit best = null;
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit unit = enemies[i];
            if (unit == null || unit.IsDead)
            {
                continue;
            }

            float distanceSqr = SqrHorizontalDistance(unit.transform.position, origin);
            if (distanceSqr <= rangeSqr)
            {
                rangeSqr = distanceSqr;
                best = unit;
            }
        }

        return best;
    }

    private bool IsInRange(Unit unit)
    {
        // Compared in squared form, like FindNearestEnemy.
        return SqrHorizontalDistance(unit.transform.position, transform.position) <= data.CiwsRadius * data.CiwsRadius;
    }

    /// <summary>高さを無視した距離の二乗。ドーム(空中)と敵(地上)の距離を取るため。</summary>
    private static float SqrHorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return (dx * dx) + (dz * dz);
    }

    private void SpinBarrels(float dt)
    {
        bool spinning = state == State.Starting || state == State.Firing;
        // Spin-up and spin-down share one rate: 2400 / 1.2 = 2000 degrees per second each second,
        // so going from rest to full speed, or back, takes 1.2 s.
        float speedUpPerSecond = BarrelSpinSpeed / BarrelSpinUpSeconds;
        barrelSpeed = Mathf.MoveTowards(barrelSpeed, spinning ? BarrelSpinSpeed : 0f, speedUpPerSecond * dt);

        if (barrelSpin != null && barrelSpeed > 0f)
        {
            // Turns about local Z, the barrel axis.
            barrelSpin.Rotate(0f, 0f, barrelSpeed * dt, Space.Self);
        }
    }

    private void SetFiringFx(bool firing)
    {
        if (firing)
        {
            Play(muzzleFlash);
            Play(casings);
        }
        else
        {
            Stop(muzzleFlash);
            Stop(casings);
        }

        if (muzzleLight != null)
        {
            muzzleLight.enabled = firing;
        }
    }

    private static void Play(ParticleSystem particles)
    {
        // Checking isEmitting lets callers invoke this every frame without restarting the system.
        if (particles != null && !particles.isEmitting)
        {
            particles.Play();
        }
    }

    private static void Stop(ParticleSystem particles)
    {
        if (particles != null && particles.isEmitting)
        {
            // StopEmitting ends new particles but lets those already alive finish.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    private void SetLamp(Material material)
    {
        if (statusLamp != null && material != null)
        {
            // sharedMaterial swaps the assigned material asset instead of making a copy for this
            // renderer.
            statusLamp.sharedMaterial = material;
        }
    }

    private void SetBeacon(bool on)
    {
        if (beacon != null)
        {
            beacon.SetActive(on);
        }
    }

    private void BuildTracers()
    {
        for (int i = 0; i < TracerCount; i++)
        {
            // Lines are parented to the gun but use world-space points, so they stay where fired
            // even as the turret turns.
            GameObject tracer = new($"Tracer_{i}");
            tracer.transform.SetParent(transform, false);

            LineRenderer line = tracer.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.sharedMaterial = tracerMaterial;
            line.startWidth = TracerWidth;
            // Tapers to half width toward the target end.
            line.endWidth = TracerWidth * 0.5f;
            line.startColor = TracerColor;
            line.endColor = TracerColor;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;

            tracers[i] = line;
        }
    }

    private void ShowTracer(Vector3 aimPoint)
    {
        // Lines are reused in turn; with 8 lines and a 0.05 s life, a line still showing is reused
        // only if the interval is shorter than 0.05 / 8 = 0.00625 s.
        LineRenderer line = tracers[nextTracer];
        tracerLife[nextTracer] = TracerLife;
        nextTracer = (nextTracer + 1) % TracerCount;

        Vector3 from = muzzle != null ? muzzle.position : transform.position;
        // Each line ends at a random point within 0.5 m of the aim point, so the stream looks
        // scattered.
        Vector3 to = aimPoint + (UnityEngine.Random.insideUnitSphere * TracerSpread);

        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.enabled = true;
    }

    private void UpdateTracers(float dt)
    {
        for (int i = 0; i < TracerCount; i++)
        {
            // Expired entries are skipped, so each line is disabled only once.
            if (tracerLife[i] <= 0f)
            {
                continue;
            }

            tracerLife[i] -= dt;
            if (tracerLife[i] <= 0f && tracers[i] != null)
            {
                tracers[i].enabled = false;
            }
        }
    }

    private void BuildRangeCircle()
    {
        // With no material there is no circle, and UpdateRangeCircle then does nothing.
        if (rangeMaterial == null)
        {
            return;
        }

        rangeCircle = AbilityRangeCircle.Create("CiwsRange", transform, rangeMaterial, RangeWidth);
        // Center and radius are set once, at the gun's position when the circle is built.
        rangeCircle.SetCenter(transform.position);
        rangeCircle.SetRadius(data.CiwsRadius);
    }

    /// <summary>
    /// ウェーブ中で準備できている時と、起動・射撃中だけ、撃てる範囲を見せる。
    /// </summary>
    private void UpdateRangeCircle()
    {
        if (rangeCircle == null)
        {
            return;
        }

        bool inWave = currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss;
        bool running = state == State.Starting || state == State.Firing;
        // Ready shows the circle only during a wave; Starting and Firing show it regardless of
        // phase; Cooldown never shows it.
        bool show = running || (state == State.Ready && inWave);

        rangeCircle.SetVisible(show);
        if (show)
        {
            rangeCircle.SetColor(running ? RangeActiveColor : RangeReadyColor);
        }
    }

    private void UpdateLabel()
    {
        if (label == null)
        {
            return;
        }

        // A stateTimer of 4.3 shows 5 until it reaches 4.0; the text is rebuilt only when the
        // state or that whole number changes.
        int seconds = Mathf.CeilToInt(Mathf.Max(0f, stateTimer));
        if (state != shownState || seconds != shownSeconds)
        {
            shownState = state;
            shownSeconds = seconds;

            switch (state)
            {
                case State.Ready:
                    label.text = Loc.Get("gimmick.ciws.ready", data.CiwsCost);
                    break;
                case State.Starting:
                    label.text = Loc.Get("gimmick.ciws.starting");
                    break;
                case State.Firing:
                    label.text = Loc.Get("gimmick.ciws.active", seconds);
                    break;
                case State.Cooldown:
                    label.text = Loc.Get("gimmick.ciws.cooldown", seconds);
                    break;
            }
        }

        // During a wave while Ready, alpha pulses between 0.45 and 1 with a period of 2 / 2.5 =
        // 0.8 s; otherwise it holds at 0.8.
        float alpha = state == State.Ready && (currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss)
            ? Mathf.Lerp(0.45f, 1f, (Mathf.Sin(Time.time * LabelBlinkSpeed * Mathf.PI) + 1f) * 0.5f)
            : 0.8f;
        label.color = new Color(labelBaseColor.r, labelBaseColor.g, labelBaseColor.b, alpha);
    }

    private void BuildAudio()
    {
        // Two sources keep the alarm apart from the rapid shots, so only the shots get the raised
        // pitch.
        voiceSource = SpatialAudio.CreateSource(transform, "CiwsAlarm", output);
        SpatialAudio.Make3D(voiceSource, SoundMinDistance, SoundMaxDistance);

        shotSource = SpatialAudio.CreateSource(transform, "CiwsShots", output);
        SpatialAudio.Make3D(shotSource, SoundMinDistance, SoundMaxDistance);
        // 機関砲らしく高く聞こえるように音の高さを上げる
        shotSource.pitch = shotPitch;
    }

    private void PlayVoice(AudioClip clip)
    {
        if (voiceSource != null && clip != null)
        {
            voiceSource.PlayOneShot(clip);
        }
    }

    private void PlayShot()
    {
        if (shotSource != null && shotClip != null)
        {
            // PlayOneShot lets shots overlap, and 0.6 plays each one below full volume.
            shotSource.PlayOneShot(shotClip, 0.6f);
        }
    }
}
