/*
 * Lets the player pay to blow up one iron bridge over a crevasse, then runs that bridge through a
 * fixed cycle of states until it is rebuilt. A left-click raycast that lands on a collider under
 * this component calls TryTrigger. TryTrigger checks the state, the wave phase, the director's
 * limits and the funds before arming. Update then counts down the warning and animates the fall
 * and the rise, while EnterState sets the lamp, beacon, outline and sounds for each state. Blast
 * kills ordinary enemies on the deck, pushes bosses back past the north end, and blocks road links
 * inside BlockBounds; Repair unblocks the same box, so northEnd and southEnd must not change in
 * between. The director reads IsCommitted, IsDown and DownSinceWave to apply its limits and to
 * decide when to call Repair.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// 鉄橋の爆破
///
/// プレイヤーが裂け目の鉄橋をクリックし、お金を払って爆薬に点火する。予告の後に橋が落ちる。
///
///   準備 →(クリックして購入)予告 →(予告の秒数)落下 → 落ちた →(架け直しのウェーブの準備時間)架ける → 準備
///
/// 落ちている間は、その橋の区間の道のつながりを切る(RoadNetwork.SetLinksBlockedInBounds)。
///
/// 板の上にいた敵は、
///   雑魚:橋と一緒に落ちる(倒す)
///   ボス:落ちずに、北のはしより後ろへ押し戻され、気絶とダメージを受ける
///
/// 予告中は赤い枠の線で橋全体を囲む。頭の上の文字で、値段・残りの秒・架け直しまでのウェーブを出す。
///
/// 数値は IceRidgeGimmickData、最後の1本・同時の本数・架け直しは IceRidgeBridgeDirector が決める。
/// 橋の見た目の物は、地形を作り直すと入れ替わるので、名前(Bridge_〈道の名前〉)で探す。
/// 見つからない時も、道は切れる。
/// </summary>
public class IceRidgeBridgeCharge : MonoBehaviour
{
    /// <summary>
    /// Armed, Falling and Rising advance on timers in Update. Ready leaves only through TryTrigger,
    /// and Down leaves only through Repair.
    /// </summary>
    private enum State
    {
        Ready,     // 落とせる
        Armed,     // 点火済み・落ちるまで待っている
        Falling,   // 落ちている
        Down,      // 落ちたまま(架け直しを待つ)
        Rising,    // 架け直している
    }

    [Header("数値")]
    [Tooltip("ギミックの数値(Assets/Data/IceRidgeGimmickData)")]
    [SerializeField] private IceRidgeGimmickData data;
    [Tooltip("橋の爆破のまとめ役(最後の1本・同時の本数・架け直しのウェーブを決める)")]
    [SerializeField] private IceRidgeBridgeDirector director;

    [Header("橋")]
    [Tooltip("橋の見た目の物の名前(Bridge_〈道の名前〉)。地形を作り直すと物が入れ替わるので、名前で探す")]
    [SerializeField] private string bridgeName;
    [Tooltip("橋の見た目(見つかっていれば。無ければ ▶ の時に名前で探す)")]
    [SerializeField] private Transform bridge;
    /// <summary>
    /// Both ends are world positions. They define the deck axis for IsOnDeck, the box for
    /// BlockBounds, the warning rectangle and the boss push distance.
    /// </summary>
    [Tooltip("橋の北のはし(敵が来る側。道の真ん中の線、道の高さ)")]
    [SerializeField] private Vector3 northEnd;
    [Tooltip("橋の南のはし(HQ の側)")]
    [SerializeField] private Vector3 southEnd;
    /// <summary>
    /// The fall and the rise both cover this distance, so the rising bridge starts exactly where
    /// the fallen one ended.
    /// </summary>
    [Tooltip("落ちる深さ(m)。裂け目の底より少し下まで落として、消す")]
    [SerializeField, Min(1f)] private float fallDepth = 22f;
    [Tooltip("クリックを調べる光線の長さ(m)")]
    [SerializeField, Min(1f)] private float rayDistance = 400f;
    [Tooltip("どの裂け目の橋か(0 = 北の裂け目)")]
    [SerializeField] private int crevasseIndex;

    [Header("演出")]
    [Tooltip("爆薬の状態の灯り(緑=落とせる・赤の点滅=予告中・暗い赤=落ちている)")]
    [SerializeField] private Renderer statusLamp;
    [SerializeField] private Material lampReady;
    [SerializeField] private Material lampArmed;
    [SerializeField] private Material lampDown;
    [Tooltip("予告中だけ回る警告灯")]
    [SerializeField] private GameObject beacon;
    [Tooltip("爆破の時に、橋の長さから吹き上がる黒い煙")]
    [SerializeField] private ParticleSystem blastSmoke;
    [Tooltip("予告の枠の線のマテリアル(アビリティの線と同じ物)")]
    [SerializeField] private Material warningMaterial;
    [Tooltip("頭の上の文字(値段・残りの秒・架け直しまでのウェーブ)")]
    [SerializeField] private TextMeshPro label;

    [Header("音")]
    [Tooltip("予告の警報")]
    [SerializeField] private AudioClip alarmClip;
    [Tooltip("爆破の音")]
    [SerializeField] private AudioClip blastClip;
    [Tooltip("橋が落ちる時の地ひびき(空の時は、爆破の音を低くして代わりに使う)")]
    [SerializeField] private AudioClip rumbleClip;
    [Tooltip("【GB-9】橋が落ちる間の鉄のきしみ(空の時は鳴らさない)")]
    [SerializeField] private AudioClip groanClip;
    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private AudioMixerGroup output;

    /// <summary>
    /// Used only when rumbleClip is empty, to play blastClip lower as the rumble.
    /// </summary>
    private const float RumblePitch = 0.4f;
    private const float ArmedBlinkSpeed = 4f;
    private const float LabelBlinkSpeed = 2.5f;
    private const float WarningWidth = 0.35f;
    /// <summary>
    /// Raises the outline above the height of the end points so it sits over the deck surface.
    /// </summary>
    private const float WarningLift = 0.30f;
    // 予告の枠を橋より少し外へ張り出す
    private const float WarningHalfWidth = 4.2f;
    // 橋の板の部分(幅 8 × 高さ 3)
    private const float DeckHalfWidth = 4f;
    private const float DeckHeight = 3f;
    // 道のつながりを切る箱の大きさと余白
    private const float BlockHalfWidth = 0.75f;
    private const float BlockHeight = 6f;
    /// <summary>
    /// BlockHalfWidth widens the box on x and BlockEndMargin lengthens it on z, each applied on
    /// both sides, so links just past the end points are still caught.
    /// </summary>
    private const float BlockEndMargin = 0.3f;
    // ボスを北のはしより後ろへ押し戻す時の余裕(m)
    private const float BossPushMargin = 4f;
    // 落ちる時の傾き
    private const float FallRoll = 18f;
    private const float FallPitch = 10f;
    // 爆破の時の画面のゆれ
    private const float BlastShake = 0.45f;
    private const float BlastShakeSeconds = 0.8f;
    // 音の届く距離
    private const float SoundMinDistance = 20f;
    private const float SoundMaxDistance = 200f;

    private State state = State.Ready;
    /// <summary>
    /// Only Armed uses this, as the seconds left before the fall; UpdateArmed counts it down.
    /// </summary>
    private float stateTimer;
    /// <summary>
    /// Seconds since Falling or Rising began, reset to zero on entering either. It is divided by
    /// the fall or repair duration to get progress from 0 to 1.
    /// </summary>
    private float moveTime;
    /// <summary>
    /// Mirrored from the wave phase event. TryTrigger accepts clicks only in Combat or Boss, and
    /// the label blinks only then.
    /// </summary>
    private WavePhase currentPhase;
    private bool isGameEnded;
    private bool isAbilityTargeting;
    private Camera mainCamera;
    /// <summary>
    /// Captured once in FindBridge. Falling and Rising offset from this pose and Down snaps back to
    /// it, so each cycle starts from the same place.
    /// </summary>
    private Vector3 restPosition;
    private Quaternion restRotation;
    private LineRenderer warningLine;
    private AudioSource source;
    private bool hasBridge;
    /// <summary>
    /// Wave number at the moment of the blast, taken from the director, or 0 without one. The
    /// director adds BridgeRepairWaves to it to schedule the repair.
    /// </summary>
    private int downSinceWave;
    /// <summary>
    /// Frame in which ability targeting ended, so the click that finished the ability choice is not
    /// also taken as a bridge click.
    /// </summary>
    private int abilityTargetingEndFrame = -1;
    private int shownValue = -1;
    /// <summary>
    /// The invalid starting state makes the first UpdateLabel call always write the text.
    /// </summary>
    private State shownState = (State)(-1);
    private Color labelBaseColor = Color.white;
    /// <summary>
    /// Reused between blasts. Enemies are gathered here first and acted on afterwards, so the
    /// registry list is not being walked while Kill or PushBackAlongRoute run.
    /// </summary>
    private readonly List<Unit> hits = new List<Unit>();

    /// <summary>どの裂け目の橋か(0 = 北の裂け目)</summary>
    public int CrevasseIndex
    {
        get { return crevasseIndex; }
    }

    /// <summary>もう戻せない(点火済み・落ちている)か(まとめ役の同時制限に数える)</summary>
    public bool IsCommitted
    {
        // Rising is not counted. A bridge being rebuilt therefore frees a slot in the director's
        // limit and counts as a remaining crossing of its crevasse.
        get { return state == State.Armed || state == State.Falling || state == State.Down; }
    }

    /// <summary>落ちたまま(架け直しに入っていない)か</summary>
    public bool IsDown
    {
        get { return state == State.Down; }
    }

    /// <summary>どのウェーブで落ちたか(架け直しのウェーブを決める目印)</summary>
    public int DownSinceWave
    {
        get { return downSinceWave; }
    }

    /// <summary>橋の見た目の物の名前</summary>
    public string BridgeName
    {
        get { return bridgeName; }
    }

    private void Awake()
    {
        mainCamera = Camera.main;

        // Without data the component disables itself before any setup, so no sound source, outline
        // or state entry is made for it.
        if (data == null)
        {
            Debug.LogWarning("[橋の爆破] " + name + " に数値(IceRidgeGimmickData)が付いていないので、動かしません。", this);
            enabled = false;
            return;
        }

        if (label != null)
        {
            labelBaseColor = label.color;
        }

        // The bridge pose and the outline are prepared before EnterState(Ready), which switches
        // the outline off and sets the lamp.
        FindBridge();
        BuildWarningLine();

        // The sound source follows this object and is 3D, fading between 20 m and 200 m.
        source = SpatialAudio.CreateSource(transform, "BridgeChargeSound", output);
        SpatialAudio.Make3D(source, SoundMinDistance, SoundMaxDistance);

        EnterState(State.Ready);
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        // アビリティの対象選びの最中は、クリックを取らない
        GameEvents.OnAbilityTargetingChanged += HandleAbilityTargetingChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnAbilityTargetingChanged -= HandleAbilityTargetingChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    /// <summary>
    /// 橋の見た目の物を見つける。地形を作り直すと入れ替わるので、名前で探す
    /// (付いていれば、それを使う)
    /// </summary>
    private void FindBridge()
    {
        // A bridge assigned in the Inspector wins; the name lookup runs only when none is set.
        // GameObject.Find returns only active objects, so a hidden bridge is not found.
        if (bridge == null && !string.IsNullOrEmpty(bridgeName))
        {
            GameObject found = GameObject.Find(bridgeName);
            bridge = found != null ? found.transform : null;
        }

        // hasBridge guards every later move of the bridge. Without a bridge the road is still
        // blocked and unblocked, but nothing visible falls.
        hasBridge = bridge != null;

        if (!hasBridge)
        {
            Debug.LogWarning("[橋の爆破] " + name + ":橋の見た目 " + bridgeName + " が見つかりません。道は切れますが、橋は落ちて見えません。", this);
            return;
        }

        restPosition = bridge.position;
        restRotation = bridge.rotation;
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        currentPhase = phase;
    }

    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;
        currentPhase = WavePhase.Result;
    }

    private void HandleAbilityTargetingChanged(AbilityData ability)
    {
        // Only a change from targeting to no targeting records the frame; starting targeting just
        // sets the flag.
        if (ability == null && isAbilityTargeting)
        {
            abilityTargetingEndFrame = Time.frameCount;
        }

        isAbilityTargeting = ability != null;
    }

    private void Update()
    {
        // Clicks are handled before the state update, so a bridge armed this frame starts its
        // countdown in the same frame.
        HandleClick();

        float dt = Time.deltaTime;

        switch (state)
        {
            case State.Armed:
                UpdateArmed(dt);
                break;
            case State.Falling:
                UpdateFalling(dt);
                break;
            case State.Rising:
                UpdateRising(dt);
                break;
        }

        UpdateLabel();
    }

    private void LateUpdate()
    {
        // 文字の板はいつもカメラを向く
        if (label != null && mainCamera != null)
        {
            // Copying the camera's rotation, rather than turning the label to look at it, keeps
            // the text parallel to the screen.
            label.transform.rotation = mainCamera.transform.rotation;
        }
    }

    // === クリック ===

    private void HandleClick()
    {
        Mouse mouse = Mouse.current;

        // Clicks are ignored while paused (timeScale zero), after the game ends, and when there is
        // no mouse or camera.
        if (mouse == null || mainCamera == null || !mouse.leftButton.wasPressedThisFrame || Time.timeScale <= 0f || isGameEnded)
        {
            return;
        }

        // アビリティの対象選びの最中(と、終わったそのフレーム)はクリックを取らない
        if (isAbilityTargeting || abilityTargetingEndFrame == Time.frameCount)
        {
            return;
        }

        // Clicks over UI elements belong to the UI.
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            return;
        }

        Ray ray = mainCamera.ScreenPointToRay(mouse.position.ReadValue());
        RaycastHit hit;

        if (!Physics.Raycast(ray, out hit, rayDistance))
        {
            return;
        }

        // 同じ光線が本部に当たるなら、本部が勝つ
        if (ClickPriority.HitsBase(ray, rayDistance))
        {
            return;
        }

        // クリックした物が、この橋のものでないなら触らない
        if (hit.collider.GetComponentInParent<IceRidgeBridgeCharge>() != this)
        {
            return;
        }

        // Any collider in this component's own hierarchy counts as clicking this bridge.
        TryTrigger();
    }

    // === 点火 ===

    private void TryTrigger()
    {
        if (state != State.Ready)
        {
            // 点火した後は取り消せない・やり直せない
            ShowMessage(Loc.Get("gimmick.bridge.busy"), SoundId.Error);
            return;
        }

        // Outside the Combat and Boss phases the bridge cannot be armed, for example during
        // preparation or after the result.
        if (currentPhase != WavePhase.Combat && currentPhase != WavePhase.Boss)
        {
            ShowMessage(Loc.Get("gimmick.bridge.not_combat"), SoundId.Error);
            return;
        }

        string refusal;
        // The director is asked before any money is spent, so a refusal costs nothing. With no
        // director set, neither the last-crossing rule nor the count limit applies.
        if (director != null && !director.CanBlast(this, out refusal))
        {
            ShowMessage(refusal, SoundId.Error);
            return;
        }

        EconomyManager economy = EconomyManager.Instance;
        if (economy == null)
        {
            Debug.LogError("[橋の爆破] EconomyManager がシーンにありません。", this);
            return;
        }

        // TrySpend deducts the cost and reports success in one call. On failure the message shows
        // the cost and the current funds.
        if (!economy.TrySpend(data.BridgeBlastCost))
        {
            ShowMessage(Loc.Get("msg.not_enough", data.BridgeBlastCost, economy.Funds), SoundId.Error);
            return;
        }

        ShowMessage(Loc.Get("gimmick.bridge.triggered", data.BridgeBlastCost), SoundId.AbilityUse);
        Debug.Log($"[橋の爆破] {bridgeName} の爆薬に点火した(-{data.BridgeBlastCost})。{data.BridgeBlastWarningSeconds:0.#}秒後に落ちる。", this);
        EnterState(State.Armed);
    }

    private static void ShowMessage(string message, SoundId sound)
    {
        GameEvents.RaisePlacementMessage(message);
        GameEvents.RaiseSoundRequested(sound);
    }

    // === 状態 ===

    private void EnterState(State next)
    {
        // Each entry sets only what that state changes. Armed leaves the lamp to UpdateArmed,
        // which flashes it every frame.
        state = next;

        switch (next)
        {
            case State.Ready:
                stateTimer = 0f;
                SetLamp(lampReady);
                SetBeacon(false);
                SetWarning(false);
                break;

            case State.Armed:
                stateTimer = data.BridgeBlastWarningSeconds;
                SetBeacon(true);
                SetWarning(true);
                Play(alarmClip, 1f, 1f);
                break;

            case State.Falling:
                moveTime = 0f;
                SetLamp(lampDown);
                SetBeacon(false);
                SetWarning(false);
                // Blast runs on the frame the fall starts. Enemies are judged by where they stand
                // at that moment, and the road is cut before the bridge has visibly dropped.
                Blast();
                break;

            case State.Down:
                SetLamp(lampDown);
                // 橋の見た目を消す(渡れない表現)+ もとの位置へ戻しておく(落ちる時の傾きも戻す)
                if (hasBridge)
                {
                    bridge.gameObject.SetActive(false);
                    bridge.SetPositionAndRotation(restPosition, restRotation);
                }

                break;

            case State.Rising:
                moveTime = 0f;
                SetLamp(lampDown);
                // 出してから、下からせり上げる
                if (hasBridge)
                {
                    bridge.gameObject.SetActive(true);
                    // The bridge starts fallDepth below rest with the rest rotation, which matches
                    // the pose UpdateRising gives at t = 0.
                    bridge.SetPositionAndRotation(restPosition + Vector3.down * fallDepth, restRotation);
                }

                break;
        }
    }

    private void UpdateArmed(float dt)
    {
        // Time.time × 4 wrapped to 0..1 gives four on/off cycles per second, each half on. The
        // lamp shows lampArmed while the fraction is below 0.5 and lampDown otherwise.
        bool flash = Mathf.Repeat(Time.time * ArmedBlinkSpeed, 1f) < 0.5f;
        SetLamp(flash ? lampArmed : lampDown);

        // 予告の線も灯りと一緒に点滅させる
        if (warningLine != null)
        {
            warningLine.enabled = flash;
        }

        // The countdown uses frame time, so it stops while timeScale is zero.
        stateTimer -= dt;

        // Overshoot is not carried over; the fall begins on the first frame the timer reaches zero
        // or below.
        if (stateTimer <= 0f)
        {
            EnterState(State.Falling);
        }
    }

    private void UpdateFalling(float dt)
    {
        moveTime += dt;
        // Progress is clamped at 1, so a long frame still ends at exactly full depth and tilt.
        float t = Mathf.Clamp01(moveTime / data.BridgeFallSeconds);

        if (hasBridge)
        {
            // 見た目の橋も大きく落とす(消えたように見えない)。加速をつけて落ちる
            float eased = t * t;
            // With the default fallDepth of 22, halfway through the fall (t = 0.5) eased is 0.25
            // and the bridge is 5.5 m down. Pitch and roll grow linearly and have reached half of
            // their 10° and 18°.
            bridge.position = restPosition + Vector3.down * (fallDepth * eased);
            bridge.rotation = restRotation * Quaternion.Euler(FallPitch * t, 0f, FallRoll * t);
        }

        if (t >= 1f)
        {
            EnterState(State.Down);
        }
    }

    private void UpdateRising(float dt)
    {
        moveTime += dt;
        float t = Mathf.Clamp01(moveTime / data.BridgeRepairSeconds);

        if (hasBridge)
        {
            // 下からせり上がる(終わりでゆっくり止まる)
            float eased = 1f - (1f - t) * (1f - t);
            // At t = 0.5, eased is 0.75, so with fallDepth 22 the bridge is still 5.5 m below
            // rest. The rotation is not touched here because Rising entry already set the rest
            // rotation.
            bridge.position = restPosition + Vector3.down * (fallDepth * (1f - eased));
        }

        if (t >= 1f)
        {
            if (hasBridge)
            {
                // The bridge snaps to the exact rest pose before the bridge is reopened for
                // clicks.
                bridge.SetPositionAndRotation(restPosition, restRotation);
            }

            EnterState(State.Ready);
        }
    }

    // === 爆破・架け直し ===

    private void Blast()
    {
        // Stored first so DownSinceWave already holds the blast wave when the director next
        // compares it.
        downSinceWave = director != null ? director.CurrentWave : 0;

        int killed = 0;
        int bossesPushed = 0;

        // 板の上にいた、生きている敵
        hits.Clear();
        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        // Only non-null, living enemies inside the deck volume are collected.
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit unit = enemies[i];
            if (unit != null && !unit.IsDead && IsOnDeck(unit.transform.position))
            {
                hits.Add(unit);
            }
        }

        foreach (Unit unit in hits)
        {
            if (unit.Form == UnitForm.Boss)
            {
                // ボスは落ちない:北のはしより BossPushMargin 後ろまで道に沿って押し戻し、
                // 気絶とダメージを与える
                float back = Vector3.Distance(unit.transform.position, northEnd) + BossPushMargin;
                // For example, a boss 6 m from the north end is pushed back 6 + 4 = 10 m along its
                // route. The distance is straight-line and includes height.
                unit.PushBackAlongRoute(back);
                unit.ApplyStun(data.BridgeFallBossStunSeconds);
                unit.TakeDamage(data.BridgeFallBossDamage);
                bossesPushed++;
            }
            else
            {
                // Every non-boss form dies with the bridge and is counted for the message.
                unit.Kill();
                killed++;
            }
        }

        // 落ちた橋の区間の道のつながりを切る
        int cut = 0;
        RoadNetwork network = RoadNetwork.Current;
        if (network != null)
        {
            // Repair passes the same box with false, so the links blocked here are the ones
            // restored there. The returned count is only logged.
            cut = network.SetLinksBlockedInBounds(BlockBounds(), true);
        }

        if (blastSmoke != null)
        {
            blastSmoke.Play(true);
        }

        Play(blastClip, 1f, 1f);

        // 橋の落ちる音:地ひびき(空の時は、爆破の音を低くして代わりに使う)
        if (rumbleClip != null)
        {
            Play(rumbleClip, 1f, data.RumbleVolume);
        }
        else
        {
            Play(blastClip, RumblePitch, 1f);
        }

        // 落ちる間の鉄のきしみ(空の時は鳴らさない)
        Play(groanClip, 1f, data.GroanVolume);

        GameEvents.RaiseCameraShakeRequested(BlastShake, BlastShakeSeconds);
        GameEvents.RaisePlacementMessage(Loc.Get("gimmick.bridge.fell", killed));

        Debug.Log(
            $"[橋の爆破] {bridgeName} が落ちた:敵 {killed}体が落ち、ボス {bossesPushed}体を押し戻した。" +
            $"道のつながり {cut}本を切った。" +
            $"架け直しはウェーブ{downSinceWave + (data != null ? data.BridgeRepairWaves : 0)}の準備時間。",
            this);
    }

    /// <summary>落ちた橋を架け直す(まとめ役から、架け直しのウェーブの準備時間に呼ばれる)</summary>
    public void Repair()
    {
        // Only a bridge lying Down can be repaired. Calls in any other state do nothing, so the
        // director's repeated checks have no effect.
        if (state != State.Down)
        {
            return;
        }

        int restored = 0;
        RoadNetwork network = RoadNetwork.Current;
        if (network != null)
        {
            // The road reopens at the start of the rise rather than its end.
            restored = network.SetLinksBlockedInBounds(BlockBounds(), false);
        }

        GameEvents.RaisePlacementMessage(Loc.Get("gimmick.bridge.repaired"));
        Debug.Log($"[橋の爆破] {bridgeName} を架け直した(道のつながり {restored}本を戻した)。", this);

        EnterState(State.Rising);
    }

    /// <summary>橋の区間を包む箱(この中の道のつながりを切る・戻す)</summary>
    private Bounds BlockBounds()
    {
        // The box is axis-aligned: its x and z sizes are the ends' spans plus margins, so a
        // diagonal bridge gets a box covering its whole x–z extent. For example, north (0,0,10)
        // and south (0,0,-10) give centre (0,0,0) and size 1.5 × 6 × 20.6.
        Vector3 center = (northEnd + southEnd) * 0.5f;
        Vector3 size = new Vector3(
            Mathf.Abs(northEnd.x - southEnd.x) + BlockHalfWidth * 2f,
            BlockHeight,
            Mathf.Abs(northEnd.z - southEnd.z) + BlockEndMargin * 2f);
        return new Bounds(center, size);
    }

    /// <summary>板の上(南北の範囲の中で、幅と高さの中)か</summary>
    private bool IsOnDeck(Vector3 position)
    {
        Vector3 axis = southEnd - northEnd;
        float length = axis.magnitude;

        // End points closer than 0.01 m would give no usable axis direction, so nothing counts as
        // on the deck.
        if (length < 0.01f)
        {
            return false;
        }

        // For example, with north (0,0,10), south (0,0,-10) and an enemy at (2,1,0), along is 10,
        // inside 0..20. The axis point is (0,0,0), the sideways gap 2 is within 4, and the height
        // gap 1 is within 3, so the enemy is on the deck.
        Vector3 forward = axis / length;
        Vector3 offset = position - northEnd;

        // この道の軸に沿った位置(0..length の外なら、板の上ではない)
        float along = Vector3.Dot(new Vector3(offset.x, 0f, offset.z), new Vector3(forward.x, 0f, forward.z));
        if (along < 0f || along > length)
        {
            return false;
        }

        // 軸から横に外れていないか(水平。幅 DeckHalfWidth の中)
        Vector3 center = northEnd + forward * along;
        float across = Vector2.Distance(new Vector2(position.x, position.z), new Vector2(center.x, center.z));

        // The sideways gap is measured in the horizontal plane only; height is checked separately
        // below.
        if (across > DeckHalfWidth)
        {
            return false;
        }

        // 軸の上の高さから DeckHeight の中か
        return Mathf.Abs(position.y - center.y) <= DeckHeight;
    }

    // === 演出 ===

    /// <summary>橋全体を囲む、上面の少し上の赤い枠 — アビリティの線と同じ見た目</summary>
    private void BuildWarningLine()
    {
        // Without a material no outline is made, and SetWarning and UpdateArmed skip it.
        if (warningMaterial == null)
        {
            return;
        }

        GameObject lineObject = new GameObject("WarningLine");
        lineObject.transform.SetParent(transform, false);

        warningLine = lineObject.AddComponent<LineRenderer>();
        warningLine.useWorldSpace = true;
        warningLine.loop = true;
        warningLine.positionCount = 4;
        warningLine.startWidth = WarningWidth;
        warningLine.endWidth = WarningWidth;
        warningLine.material = warningMaterial;
        warningLine.startColor = WarningColor;
        warningLine.endColor = WarningColor;
        warningLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        warningLine.receiveShadows = false;

        // 道の軸に沿った長方形(橋より少し外へはみ出す。読みやすさのため)
        Vector3 across = Vector3.Cross(Vector3.up, (southEnd - northEnd).normalized) * WarningHalfWidth;
        Vector3 lift = Vector3.up * WarningLift;

        // Cross(up, direction) gives the horizontal sideways vector, scaled to 4.2 m, so the
        // rectangle is 8.4 m wide against the 8 m deck. The four corners go around the rectangle,
        // and loop closes the last side.
        warningLine.SetPosition(0, northEnd - across + lift);
        warningLine.SetPosition(1, northEnd + across + lift);
        warningLine.SetPosition(2, southEnd + across + lift);
        warningLine.SetPosition(3, southEnd - across + lift);

        // The outline stays hidden until Armed switches it on.
        warningLine.enabled = false;
    }

    private void SetWarning(bool on)
    {
        if (warningLine != null)
        {
            warningLine.enabled = on;
        }
    }

    private void SetLamp(Material material)
    {
        if (statusLamp != null && material != null)
        {
            // sharedMaterial swaps the asset on the renderer without creating a per-renderer
            // material copy.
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

    private void Play(AudioClip clip, float pitch, float volume)
    {
        if (source == null || clip == null)
        {
            return;
        }

        source.pitch = pitch;
        source.PlayOneShot(clip, volume);
    }

    /// <summary>頭の上の文字を更新する(数が変わった時だけ書き直す)</summary>
    private void UpdateLabel()
    {
        if (label == null)
        {
            return;
        }

        // 出す数 = 残りの秒(予告中)/ 架け直しまでのウェーブ(落下・落ちた・架け直し中)/ 値段(準備中)
        int value;
        switch (state)
        {
            case State.Armed:
                // Armed shows whole seconds rounded up, so 2.3 s left shows 3. It shows 0 only
                // once the timer has run out.
                value = Mathf.CeilToInt(Mathf.Max(0f, stateTimer));
                break;
            case State.Falling:
            case State.Down:
            case State.Rising:
                // Falling, Down and Rising show the director's waves-until-repair count, or 0
                // without a director.
                value = director != null ? director.WavesUntilRepair(this) : 0;
                break;
            default:
                value = data.BridgeBlastCost;
                break;
        }

        // The text is reassigned only when the state or the number changes, not on every frame.
        if (state != shownState || value != shownValue)
        {
            shownState = state;
            shownValue = value;
            switch (state)
            {
                case State.Ready:
                    label.text = Loc.Get("gimmick.bridge.ready", value);
                    break;
                case State.Armed:
                    label.text = Loc.Get("gimmick.bridge.armed", value);
                    break;
                case State.Falling:
                case State.Down:
                    label.text = Loc.Get("gimmick.bridge.down", value);
                    break;
                case State.Rising:
                    // Rising shows a fixed text with no number.
                    label.text = Loc.Get("gimmick.bridge.rising");
                    break;
            }
        }

        // 落とせる時だけ、文字をゆっくりまたたかせる
        float alpha = state == State.Ready && (currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss)
            ? Mathf.Lerp(BlastShake, 1f, (Mathf.Sin(Time.time * LabelBlinkSpeed * Mathf.PI) + 1f) * 0.5f)
            : BlastShakeSeconds;
        label.color = new Color(labelBaseColor.r, labelBaseColor.g, labelBaseColor.b, alpha);
    }

    // 予告の枠の色(アビリティの線と同じ)
    private static readonly Color WarningColor = new Color(1f, 0.15f, 0.10f, 0.85f);

}
