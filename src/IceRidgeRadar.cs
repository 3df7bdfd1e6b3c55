/*
 * Sells a timed enemy-marking effect: a click on this radar during the Combat or Boss phase spends
 * funds and starts a Ready → Active → Cooldown → Ready cycle, counted down by stateTimer in
 * Update. While Active, each live enemy in UnitRegistry.Enemies is given vulnerability at a fixed
 * interval, a ping sound restarts the expanding ground ring, and LateUpdate lays pooled quad marks
 * over both visible and concealed enemies. GameEvents handlers record the wave phase, game end and
 * ability targeting, and HandleClick and TryActivate use these to decide whether a click counts.
 * Awake needs the data asset, because EnterState and the label read their numbers from it.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

/// <summary>
/// 鉄塔の上で回っているアンテナです（探知機）。
/// 戦っている間にクリックしてお金を払うと、一定の時間だけ動きます。
/// 動いている間は、出てきている敵すべてに印（<see cref="Unit.ApplyVulnerability"/>）を付け、
/// 受けるダメージを増やします。敵の頭の上にも印を出します。
/// 時間が切れると、しばらく冷却してからまた動かせるようになります。
/// </summary>
public class IceRidgeRadar : MonoBehaviour
{
    /// <summary>
    /// States only advance in the order Ready, Active, Cooldown and back to Ready; only Active is
    /// entered by a click.
    /// </summary>
    private enum State
    {
        Ready,
        Active,
        Cooldown
    }

    // 地面を広がる探知の輪（アビリティの足場の線と同じ色・同じマテリアル）
    private static readonly Color PulseColor = new(0.3f, 0.9f, 1f, 0.75f);

    [Header("数値")]
    [Tooltip("ギミックの数値(Assets/Data/IceRidgeGimmickData)")]
    [SerializeField] private IceRidgeGimmickData data;

    [Header("動く部品")]
    [Tooltip("回るアンテナ(Y の軸で回す)")]
    [SerializeField] private Transform antenna;

    [Header("演出")]
    [Tooltip("状態を色で見せる灯り(緑=動かせる・水色=動いている・赤=冷却中)")]
    [SerializeField] private Renderer statusLamp;
    [SerializeField] private Material lampReady;
    [SerializeField] private Material lampActive;
    [SerializeField] private Material lampCooldown;
    [Tooltip("動いている間だけ回る警告灯")]
    [SerializeField] private GameObject beacon;
    [Tooltip("敵の頭の上の印のマテリアル(見える敵)")]
    [SerializeField] private Material markMaterial;
    [Tooltip("トンネルの中の、見えない敵の印のマテリアル")]
    [SerializeField] private Material hiddenMarkMaterial;
    [Tooltip("地面を広がる探知の輪のマテリアル(アビリティの線と同じ物)")]
    [SerializeField] private Material pulseMaterial;
    [Tooltip("頭の上の文字(値段・残りの秒)")]
    [SerializeField] private TextMeshPro label;

    [Header("音")]
    [Tooltip("動き出す時の音")]
    [SerializeField] private AudioClip startClip;
    [Tooltip("探知の音(ピン)")]
    [SerializeField] private AudioClip pingClip;
    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private UnityEngine.Audio.AudioMixerGroup output;

    /// <summary>
    /// stateTimer holds the seconds left in Active or Cooldown and stays 0 in Ready; markTimer and
    /// pingTimer count down to the next mark pass and ping while Active.
    /// </summary>
    private State state = State.Ready;
    private float stateTimer;
    private float markTimer;
    private float pingTimer;
    /// <summary>
    /// A negative pulseTime means no ring is running; a ping sets it to 0 and UpdatePulse sets it
    /// back to -1 when the ring finishes.
    /// </summary>
    private float pulseTime = -1f;
    private WavePhase currentPhase;
    private bool isGameEnded;
    private bool isAbilityTargeting;
    /// <summary>
    /// Stores the frame in which ability targeting ended, so that a click in that one frame is
    /// ignored.
    /// </summary>
    private int abilityTargetingEndFrame = -1;
    private Camera mainCamera;
    private AudioSource source;
    private AbilityRangeCircle pulse;

    // 印(作った物を使い回します)
    private readonly System.Collections.Generic.List<Renderer> marks = new();
    /// <summary>
    /// Counts the pooled marks handed out in the current PlaceMarks pass and is reset to 0 at the
    /// start of each pass.
    /// </summary>
    private int usedMarks;
    /// <summary>
    /// These start at -1 and (State)(-1), which match no real value, so the first UpdateLabel
    /// always writes the text.
    /// </summary>
    private int shownSeconds = -1;
    private State shownState = (State)(-1);
    private Color labelBaseColor = Color.white;

    // クリックを調べる光線の長さ(m)
    [Tooltip("クリックを調べる光線の長さ(m)")]
    [SerializeField] [Min(1f)] private float rayDistance = 400f;

    // 回る速さ(度/秒)
    private const float IdleSpin = 25f;
    private const float ActiveSpin = 200f;

    // 印のまわりの見え方
    private const float MarkSize = 0.55f;
    private const float MarkHeight = 3.2f;
    private const float BossMarkHeight = 5f;
    private const float MarkSpin = 180f;
    private const float MarkBob = 0.2f;
    private const float MarkBobSpeed = 3f;
    private const float PulseRadius = 110f;
    private const float PulseSeconds = 1.6f;
    private const float PulseWidth = 0.6f;
    private const float LabelBlinkSpeed = 2.5f;

    /// <summary>探知中か</summary>
    public bool IsActive => state == State.Active;

    /// <summary>
    /// Without data the component disables itself and returns before EnterState, which reads the
    /// Active and Cooldown durations from data.
    /// </summary>
    private void Awake()
    {
        mainCamera = Camera.main;

        if (data == null)
        {
            Debug.LogWarning("[レーダー] " + name + " に数値(IceRidgeGimmickData)が付いていないので、動かしません。", this);
            enabled = false;
            return;
        }

        if (label != null)
        {
            labelBaseColor = label.color;
        }

        source = SpatialAudio.CreateSource(transform, "RadarSound", output);
        SpatialAudio.Make2D(source);

        // 探知の輪(アビリティと同じマテリアルを共有します)
        if (pulseMaterial != null)
        {
            pulse = AbilityRangeCircle.Create("RadarPulse", transform, pulseMaterial, PulseWidth);
            pulse.SetVisible(false);
        }

        EnterState(State.Ready);
    }

    private void OnEnable()
    {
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
    }

    /// <summary>
    /// Forcing the phase to Result makes TryActivate refuse and stops the label blinking, and
    /// isGameEnded blocks the click path entirely.
    /// </summary>
    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;
        currentPhase = WavePhase.Result;
    }

    /// <summary>
    /// Only the change from targeting to not targeting records the frame, so a repeated null event
    /// does not move it.
    /// </summary>
    private void HandleAbilityTargetingChanged(AbilityData ability)
    {
        // アビリティを抜ける時のクリックで動かさないように、抜けた瞬間のフレームを覚えます
        if (ability == null && isAbilityTargeting)
        {
            abilityTargetingEndFrame = Time.frameCount;
        }
        isAbilityTargeting = ability != null;
    }

    /// <summary>
    /// The click is handled before the state switch, so an activation runs UpdateActive in the same
    /// frame; markTimer and pingTimer are then 0, and marks and the first ping happen at once.
    /// </summary>
    private void Update()
    {
        HandleClick();

        float dt = Time.deltaTime;

        if (antenna != null)
        {
            // The antenna turns at 25°/s normally and at 200°/s while Active.
            antenna.Rotate(0f, (state == State.Active ? ActiveSpin : IdleSpin) * dt, 0f, Space.Self);
        }

        switch (state)
        {
            case State.Active:
                UpdateActive(dt);
                break;

            case State.Cooldown:
                // Only Cooldown counts down here; Active counts down inside UpdateActive, and
                // Ready never times out.
                stateTimer -= dt;
                if (stateTimer <= 0f)
                {
                    EnterState(State.Ready);
                }
                break;
        }

        UpdatePulse(dt);
        UpdateLabel();
    }

    private void LateUpdate()
    {
        // 頭の上の文字はカメラの向きに合わせます
        if (label != null && mainCamera != null)
        {
            label.transform.rotation = mainCamera.transform.rotation;
        }

        // Marks are rebuilt each frame from the registry lists, so an enemy that dies or appears
        // is reflected on the next frame.
        if (state == State.Active)
        {
            PlaceMarks();
        }
    }

    // --- クリック -----------------------------------------------

    private void HandleClick()
    {
        // The click is ignored with no mouse or camera, while the game is paused (timeScale 0),
        // after the game ends, or when the button was not newly pressed this frame.
        Mouse mouse = Mouse.current;
        if (mouse == null || mainCamera == null
            || !mouse.leftButton.wasPressedThisFrame
            || Time.timeScale <= 0f || isGameEnded)
        {
            return;
        }

        // アビリティを使う時の「場所を選ぶ操作」(押した瞬間/放した瞬間の
        // 1フレーム)はこのクリックの対象にしません
        if (isAbilityTargeting || abilityTargetingEndFrame == Time.frameCount)
        {
            return;
        }

        var eventSystem = UnityEngine.EventSystems.EventSystem.current;
        // A click on a UI element is ignored so that buttons drawn over the radar do not activate
        // it.
        if (eventSystem != null && eventSystem.IsPointerOverGameObject())
        {
            return;
        }

        Ray ray = mainCamera.ScreenPointToRay(mouse.position.ReadValue());
        // Only the first collider hit counts, and it must sit under this radar's hierarchy, so
        // anything in front of the radar blocks the click.
        if (!Physics.Raycast(ray, out RaycastHit hit, rayDistance)
            || hit.collider.GetComponentInParent<IceRidgeRadar>() != this)
        {
            return;
        }

        TryActivate();
    }

    // --- 動かす ---------------------------------------------------

    private void TryActivate()
    {
        // The checks run in order (busy, wrong phase, no economy, not enough funds), and funds are
        // only spent after all earlier checks pass.
        if (state != State.Ready)
        {
            ShowMessage(Loc.Get("gimmick.radar.busy"), SoundId.Error);
            return;
        }

        // 敵が出ていない時に動かしても探知できないので動かしません
        if (currentPhase != WavePhase.Combat && currentPhase != WavePhase.Boss)
        {
            ShowMessage(Loc.Get("gimmick.radar.not_combat"), SoundId.Error);
            return;
        }

        EconomyManager economy = EconomyManager.Instance;
        if (economy == null)
        {
            Debug.LogError("[レーダー] EconomyManager がシーンにありません。", this);
            return;
        }
        if (!economy.TrySpend(data.RadarCost))
        {
            // The failure message shows both the cost and the current funds.
            ShowMessage(Loc.Get("msg.not_enough", data.RadarCost, economy.Funds), SoundId.Error);
            return;
        }

        ShowMessage(Loc.Get("gimmick.radar.started", data.RadarCost), SoundId.AbilityUse);
        Debug.Log($"[レーダー] 動かした(-{data.RadarCost})。{data.RadarActiveSeconds:0.#}秒、敵に印を付ける。", this);
        EnterState(State.Active);
    }

    /// <summary>行動メッセージも SE も出す。</summary>
    private static void ShowMessage(string message, SoundId sound)
    {
        GameEvents.RaisePlacementMessage(message);
        GameEvents.RaiseSoundRequested(sound);
    }

    // --- 状態 -------------------------------------------------------

    private void EnterState(State next)
    {
        // The state is set before the per-state setup, so anything that reads state afterwards
        // sees the new value.
        state = next;

        switch (next)
        {
            case State.Ready:
                stateTimer = 0f;
                SetLamp(lampReady);
                SetBeacon(false);
                break;

            case State.Active:
                // Zeroing both timers makes the first UpdateActive tick mark enemies and ping
                // immediately.
                stateTimer = data.RadarActiveSeconds;
                markTimer = 0f;
                pingTimer = 0f;
                SetLamp(lampActive);
                SetBeacon(true);
                if (source != null && startClip != null)
                {
                    source.PlayOneShot(startClip, 0.7f);
                }
                break;

            case State.Cooldown:
                stateTimer = data.RadarCooldownSeconds;
                SetLamp(lampCooldown);
                SetBeacon(false);
                // Marks are hidden here because LateUpdate stops calling PlaceMarks once the state
                // leaves Active.
                HideMarks();
                Debug.Log($"[レーダー] 止まった。{data.RadarCooldownSeconds:0.#}秒の冷却。", this);
                break;
        }
    }

    /// <summary>動いている間: 印を付け直し、ピンの音と輪を鳴らす。</summary>
    private void UpdateActive(float dt)
    {
        // When time runs out, Cooldown starts and this frame does no marking or pinging.
        stateTimer -= dt;
        if (stateTimer <= 0f)
        {
            EnterState(State.Cooldown);
            return;
        }

        // 印を付け直します(印は間隔の2倍の長さで付けるので切れ目を作らない)
        markTimer -= dt;
        // Vulnerability is applied only to UnitRegistry.Enemies; concealed enemies are marked
        // visually in PlaceMarks but are not passed to ApplyVulnerability here. With an interval
        // of 0.5 s, each enemy gets a 1 s effect every 0.5 s.
        if (markTimer <= 0f)
        {
            markTimer = data.RadarMarkInterval;
            var enemies = UnitRegistry.Enemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                Unit enemy = enemies[i];
                if (enemy != null && !enemy.IsDead)
                {
                    enemy.ApplyVulnerability(
                        data.RadarMarkDamageMultiplier, data.RadarMarkInterval * 2f);
                }
            }
        }

        // 探知の音と輪(アビリティの足場が広がる線と同じ)
        pingTimer -= dt;
        if (pingTimer <= 0f)
        {
            // Setting pulseTime to 0 restarts the ring; if the ping interval is shorter than 1.6
            // s, the ring restarts before it reaches full size.
            pingTimer = data.RadarPingInterval;
            if (source != null && pingClip != null)
            {
                source.PlayOneShot(pingClip, 0.6f);
            }
            pulseTime = 0f;
        }
    }

    // --- 印 ---------------------------------------------------------

    /// <summary>
    /// 印を敵の頭の上に置く(使った印で足りなければ作る・余りは隠す)。
    /// 見える敵とトンネルの中の敵では別のマテリアルの印を使う。
    /// </summary>
    private void PlaceMarks()
    {
        usedMarks = 0;

        // Marks bob ±0.2 m at 3 rad/s, and each mark is tilted 45° on X and Z, then turned about Y
        // at 180°/s, so all marks share one pose.
        float bob = Mathf.Sin(Time.time * MarkBobSpeed) * MarkBob;
        Quaternion spin = Quaternion.Euler(0f, Time.time * MarkSpin, 0f)
            * Quaternion.Euler(45f, 0f, 45f);

        PlaceMarksFor(UnitRegistry.Enemies, markMaterial, bob, spin);
        PlaceMarksFor(UnitRegistry.ConcealedEnemies, hiddenMarkMaterial, bob, spin);

        // Marks left over from a frame with more enemies are hidden, and the enabled check skips
        // writes to marks that are already hidden.
        for (int i = usedMarks; i < marks.Count; i++)
        {
            if (marks[i].enabled)
            {
                marks[i].enabled = false;
            }
        }
    }

    private void PlaceMarksFor(
        System.Collections.Generic.IReadOnlyList<Unit> units,
        Material material, float bob, Quaternion spin)
    {
        // Concealed enemies are placed after visible ones, so once the pool cap is reached the
        // remaining visible enemies and every concealed enemy go unmarked.
        for (int i = 0; i < units.Count; i++)
        {
            Unit enemy = units[i];
            if (enemy == null || enemy.IsDead)
            {
                continue;
            }

            Renderer mark = GetMark();
            if (mark == null)
            {
                return;
            }

            // Bosses get their mark at 5 m instead of 3.2 m, plus the shared bob offset.
            float height = enemy.Form == UnitForm.Boss ? BossMarkHeight : MarkHeight;
            mark.transform.SetPositionAndRotation(
                enemy.transform.position + Vector3.up * (height + bob), spin);
            // The material is reassigned only when the mark was last used for the other kind of
            // enemy.
            if (mark.sharedMaterial != material)
            {
                mark.sharedMaterial = material;
            }
            mark.enabled = true;
        }
    }

    /// <summary>
    /// Returns the next pooled mark, creates a new one while fewer than RadarMaxMarks exist, and
    /// returns null when the cap is reached; created marks stay as children of the radar for reuse.
    /// </summary>
    private Renderer GetMark()
    {
        if (usedMarks < marks.Count)
        {
            return marks[usedMarks++];
        }
        if (marks.Count >= data.RadarMaxMarks)
        {
            return null;
        }

        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = "RadarMark";
        go.transform.SetParent(transform, false);
        go.transform.localScale = Vector3.one * MarkSize;
        // If the collider stayed, a click on a mark would be found by HandleClick's raycast and,
        // because the mark is a child of this radar, count as a click on the radar.
        Destroy(go.GetComponent<Collider>());
        Renderer renderer = go.GetComponent<Renderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        marks.Add(renderer);
        usedMarks++;
        return renderer;
    }

    private void HideMarks()
    {
        foreach (Renderer mark in marks)
        {
            mark.enabled = false;
        }
    }

    /// <summary>
    /// The ring grows from 1 to 110 m over 1.6 s while its alpha fades to 0; for example, at 0.8 s
    /// p is 0.5, the radius is 55.5 m and the alpha is 0.375.
    /// </summary>
    private void UpdatePulse(float dt)
    {
        if (pulse == null || pulseTime < 0f)
        {
            return;
        }

        pulseTime += dt;
        float p = pulseTime / PulseSeconds;
        if (p >= 1f)
        {
            pulseTime = -1f;
            pulse.SetVisible(false);
            return;
        }

        // The centre is set on every frame, so the ring follows the radar if it moves.
        pulse.SetCenter(transform.position);
        pulse.SetRadius(Mathf.Lerp(1f, PulseRadius, p));
        pulse.SetColor(new Color(PulseColor.r, PulseColor.g, PulseColor.b,
            PulseColor.a * (1f - p)));
        pulse.SetVisible(true);
    }

    /// <summary>
    /// A missing lamp or material leaves the current lamp material in place.
    /// </summary>
    private void SetLamp(Material material)
    {
        if (statusLamp != null && material != null)
        {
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

    // --- 文字 -------------------------------------------------------

    private void UpdateLabel()
    {
        if (label == null)
        {
            return;
        }

        // Seconds are rounded up, so 4.2 s left shows 5 and Ready shows 0; the text is only
        // rebuilt when the state or this whole-second count changes.
        int seconds = Mathf.CeilToInt(Mathf.Max(0f, stateTimer));
        if (state != shownState || seconds != shownSeconds)
        {
            shownState = state;
            shownSeconds = seconds;
            switch (state)
            {
                case State.Ready:
                    label.text = Loc.Get("gimmick.radar.ready", data.RadarCost);
                    break;
                case State.Active:
                    label.text = Loc.Get("gimmick.radar.active", seconds);
                    break;
                case State.Cooldown:
                    label.text = Loc.Get("gimmick.radar.cooldown", seconds);
                    break;
            }
        }

        // 戦っている間はそっと光ってクリックできるものを教える
        float blink = state == State.Ready
            && (currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss)
            ? Mathf.Lerp(0.45f, 1f, (Mathf.Sin(Time.time * LabelBlinkSpeed * Mathf.PI) + 1f) * 0.5f)
            : 0.8f;
        // While Ready in Combat or Boss, the alpha swings between 0.45 and 1 with a period of 0.8
        // s; otherwise it stays at 0.8, and the label keeps its original RGB.
        label.color = new Color(labelBaseColor.r, labelBaseColor.g, labelBaseColor.b, blink);
    }
}
