/*
 * Drives a clickable ice-tower hazard through a five-step cycle: ready, armed warning, falling,
 * cooldown, then regrowing back to ready. A left click on this object's collider during the Combat
 * or Boss phase spends funds and arms it. After the warning time, the towers are animated
 * toppling. At the impact point of the fall, enemies inside a corridor around the
 * zoneStart–zoneEnd line take damage. Bosses are slowed, while other enemies are stunned and
 * pushed back along their route over several frames. The phase, ability-targeting and game-end
 * flags come from GameEvents handlers and gate the click; Update advances the current state, the
 * push and the label every frame.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// 氷嶺(N8)の張り出した氷(セラック)を爆破して、横の道に倒し、
/// 道の上の敵をまとめて押し流すギミック。
///
/// 張り出した氷をクリックすると爆薬に点火する。使えるのは戦闘中(ボスを含む)の時だけ。
/// 予告の後に塔が横の道へ倒れ、届いた所の敵に被害を出す。
/// ボスは遅くするだけ、それ以外の敵は足を止めて押し流す。
///
/// 数値は <see cref="IceRidgeGimmickData"/> を使う。
///
/// 演出:爆薬の灯り・予告の枠(赤い線)・予告灯・爆破の粉・塔が倒れている間の粉・
/// 爆破ととどろきの音(届いた瞬間に氷の割れる音も足す)。
/// 壊した後は <see cref="IceRidgeGimmickData.SeracCooldownSeconds"/> 使えず、
/// <see cref="IceRidgeGimmickData.SeracRegrowSeconds"/> かけて塔が生え戻る。
/// </summary>
public class IceRidgeSeracCollapse : MonoBehaviour
{
    /// <summary>状態の移り変わり。奥(数が大きい)ほど進んでいる。</summary>
    private enum State
    {
        /// <summary>
        /// Ready has no per-frame work in Update; it only waits for a click to reach TryTrigger.
        /// </summary>
        Ready,     // 使える状態
        Armed,     // 予告中(爆薬に火がついて倒れる前)
        Falling,   // 塔が倒れている
        Cooldown,  // 倒れて、消えたまま使えない
        Regrowing, // 生え戻り中(だんだん太くなる)
    }

    [Header("数値")]
    [Tooltip("ギミックの数値(Assets/Data/IceRidgeGimmickData)")]
    [SerializeField] private IceRidgeGimmickData data;

    /// <summary>
    /// zoneStart and zoneEnd define the corridor's centre line, used both by IsInZone for hit tests
    /// and by BuildWarningLine for the red outline.
    /// </summary>
    [Header("塔が届く横の道(ワールドの座標。高さは道の高さ)")]
    [Tooltip("横の道の西のはし(道の真ん中の線)")]
    [SerializeField] private Vector3 zoneStart;
    [Tooltip("横の道の東のはし(道の真ん中の線)")]
    [SerializeField] private Vector3 zoneEnd;

    [Header("氷の塔")]
    [Tooltip("倒れる氷の塔(ふだんは見えている。位置が倒れる時の支点)")]
    [SerializeField] private Transform[] towers;
    /// <summary>
    /// Only the horizontal part is used: Awake drops y, and a near-zero result falls back to
    /// Vector3.back.
    /// </summary>
    [Tooltip("塔が倒れる向き(ワールド。塔から道の方へ。水平)")]
    [SerializeField] private Vector3 toppleDirection = Vector3.back;
    /// <summary>
    /// Added to the rest position after impact, scaled by the square of slide progress, so towers
    /// slide slowly at first and then faster.
    /// </summary>
    [Tooltip("倒れた後に、裂け目へすべり落ちる動き(ワールド m)")]
    [SerializeField] private Vector3 slideInto = new Vector3(0f, -14f, -10f);
    [Tooltip("クリックを調べる光線の長さ(m)")]
    [SerializeField, Min(1f)] private float rayDistance = 400f;

    [Header("演出")]
    [Tooltip("爆薬の状態の灯り(緑=爆破できる・赤の点滅=予告中・暗い赤=冷却中)")]
    [SerializeField] private Renderer statusLamp;
    [SerializeField] private Material lampReady;
    [SerializeField] private Material lampArmed;
    [SerializeField] private Material lampCooldown;
    [Tooltip("予告中だけ回る警告灯")]
    [SerializeField] private GameObject beacon;
    [Tooltip("爆破の時に、塔の足もとから吹き上がる氷のほこり")]
    [SerializeField] private ParticleSystem blastPowder;
    [Tooltip("塔が倒れている間、横の道の上に出る氷のほこり")]
    [SerializeField] private ParticleSystem slidePowder;
    [Tooltip("予告の枠の線のマテリアル(アビリティの線と同じ物)")]
    [SerializeField] private Material warningMaterial;
    [Tooltip("頭の上の文字(値段・残りの秒)")]
    [SerializeField] private TextMeshPro label;

    [Header("音")]
    [Tooltip("予告の警報")]
    [SerializeField] private AudioClip alarmClip;
    [Tooltip("爆破の音(低くして、地ひびきにも使う)")]
    [SerializeField] private AudioClip blastClip;
    [Tooltip("崩落の地ひびき(低い「ゴゴゴ」)。空の時は、爆破の音を低くして代わりに使う")]
    [SerializeField] private AudioClip rumbleClip;
    [Tooltip("【GB-9】氷の割れる音(塔が折れる時と、道に届いた時。空の時は鳴らさない)")]
    [SerializeField] private AudioClip crackClip;
    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private AudioMixerGroup output;

    /// <summary>地ひびきに使った時の、爆破の音の高さ</summary>
    private const float RumblePitch = 0.45f;

    /// <summary>倒れた所に届いた時の氷の割れる音の高さ(折れる音と区別する)</summary>
    private const float ImpactCrackPitch = 0.7f;

    /// <summary>爆薬の灯りの点滅の速さ(1秒に何回)</summary>
    private const float ArmedBlinkSpeed = 4f;

    /// <summary>文字の色を変える速さ</summary>
    private const float LabelBlinkSpeed = 2.5f;

    /// <summary>予告の枠の線の太さ</summary>
    private const float WarningWidth = 0.35f;

    /// <summary>予告の枠の線の色(半透明の赤)</summary>
    private static readonly Color WarningColor = new Color(1f, 0.15f, 0.1f, 0.85f);

    /// <summary>予告の枠を地面から少し浮かせる高さ(道の舗装と重ならない程度)</summary>
    private const float WarningLift = 0.25f;

    /// <summary>爆破の時の揺れ</summary>
    private const float BlastShake = 0.25f;
    /// <summary>
    /// Paired with BlastShake above as strength and duration of the camera shake sent when Falling
    /// begins.
    /// </summary>
    private const float BlastShakeSeconds = 0.4f;

    /// <summary>道に届いた時の揺れ(爆破より強い)</summary>
    private const float ImpactShake = 0.5f;
    private const float ImpactShakeSeconds = 0.9f;

    /// <summary>倒れきるまでに塔が回る角度</summary>
    private const float ToppleAngle = 95f;

    /// <summary>倒れてからの塔が、裂け目へすべりながら回る角度(さらに)</summary>
    private const float TumbleAngle = 70f;

    /// <summary>塔が倒れ始めるずれの最大(この時間だけ、塔ごとにずらす=順番に崩れる形)</summary>
    private const float MaxDelay = 0.15f;

    /// <summary>塔が見えなくなり始める倒れ具合(1=倒れきった時。これより先は小さくして消す)</summary>
    private const float ShrinkFrom = 0.75f;

    /// <summary>生え戻り始めの大きさ(ほぼ見えない所から育つ)</summary>
    private const float RegrowStartScale = 0.05f;

    /// <summary>これより近いと一番大きく鳴る距離</summary>
    private const float SoundMinDistance = 20f;

    /// <summary>音がここまで遠いと聞こえない</summary>
    private const float SoundMaxDistance = 180f;

    /// <summary>今の状態</summary>
    private State state;

    /// <summary>状態に残っている秒(点火後/冷却中/生え戻り中)</summary>
    private float stateTimer;

    /// <summary>倒れ始めてからの経過秒</summary>
    private float fallTime;

    /// <summary>倒れた所に届く時(敵を押し流し・被害)を済ませたか</summary>
    private bool impacted;

    /// <summary>今のフェーズ(爆破できるかを決める)</summary>
    private WavePhase currentPhase;

    /// <summary>ゲームが終わった後は、もう操作を受けない</summary>
    private bool isGameEnded;

    /// <summary>アビリティ選択中は、クリックをアビリティに譲る</summary>
    private bool isAbilityTargeting;

    /// <summary>レイキャストに使うカメラ</summary>
    private Camera mainCamera;

    /// <summary>予告の枠の線</summary>
    private LineRenderer warningLine;

    /// <summary>音を出す口</summary>
    private AudioSource source;

    /// <summary>各塔の、配置された時の位置・大きさ・向き(倒したり戻したりする基準)</summary>
    private Vector3[] towerRest;
    /// <summary>
    /// These three arrays are indexed in step with towers, so they must be filled by RememberTowers
    /// before any state shows, moves or scales a tower.
    /// </summary>
    private Vector3[] towerScale;
    private Quaternion[] towerRotation;

    /// <summary>頭の上の文字の元の色(透明度だけ変える)</summary>
    private Color labelBaseColor = Color.white;

    /// <summary>ラベルのキャッシュ(毎フレーム作り直すと GC が増える)</summary>
    private int shownSeconds = -1;
    /// <summary>
    /// Starting with a value outside the enum forces the first UpdateLabel call to build the text.
    /// </summary>
    private State shownState = (State)(-1);

    /// <summary>アビリティの選択(解決/取り消し)が終わったフレーム</summary>
    private int abilityTargetingEndFrame = -1;

    /// <summary>塔が倒れる時に回る軸(倒れる向きに直交する水平の向き)</summary>
    private Vector3 toppleAxis = Vector3.left;

    /// <summary>押し流し中の敵</summary>
    private readonly List<Unit> pushing = new List<Unit>();

    /// <summary>届いた敵を集める一時リスト</summary>
    private readonly List<Unit> hits = new List<Unit>();

    /// <summary>押し流す残りの距離(m)。届いた瞬間に「押し流し距離」を積む</summary>
    private float pushLeft;

    /// <summary>
    /// Setup order matters: data must be checked before anything reads it, and the rest poses and
    /// warning line must exist before EnterState(Ready) touches the towers.
    /// </summary>
    private void Awake()
    {
        mainCamera = Camera.main;

        if (data == null)
        {
            Debug.LogWarning($"[セラック] {name} に数値(IceRidgeGimmickData)が付いていないので、動かしません。", this);
            // Disabling the component stops Update, so a missing data asset leaves the towers
            // untouched.
            enabled = false;
            return;
        }
        if (label != null) labelBaseColor = label.color;

        // 倒れる向きに直交する水平の向き(塔が倒れる時に回る軸)
        Vector3 fall = toppleDirection;
        fall.y = 0f;
        if (fall.sqrMagnitude < 0.0001f) fall = Vector3.back;
        // Crossing up with the fall direction gives the horizontal axis to rotate around; for the
        // default back (0,0,-1), up × back = (-1,0,0), which is the default Vector3.left.
        toppleAxis = Vector3.Cross(Vector3.up, fall.normalized);

        RememberTowers();
        BuildWarningLine();

        source = SpatialAudio.CreateSource(transform, "SeracSound", output);
        SpatialAudio.Make3D(source, SoundMinDistance, SoundMaxDistance);

        EnterState(State.Ready);
    }

    /// <summary>
    /// Subscriptions are paired with OnDisable so a disabled or destroyed object stops receiving
    /// phase, targeting and game-end events.
    /// </summary>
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

    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;
        // Forcing the Result phase also makes TryTrigger reject any late attempt and stops the
        // ready label from blinking.
        currentPhase = WavePhase.Result;
    }

    private void HandleAbilityTargetingChanged(AbilityData ability)
    {
        // Remembering the frame when targeting ends lets HandleClick ignore the same click that
        // confirmed or cancelled the ability.
        if (ability == null && isAbilityTargeting) abilityTargetingEndFrame = Time.frameCount; // 選択が終わったフレームを覚える
        isAbilityTargeting = ability != null;
    }

    private void Update()
    {
        // The click is handled before the state switch, so an arming click also gets its first
        // countdown step in the same frame.
        HandleClick();

        float dt = Time.deltaTime;
        switch (state)
        {
            case State.Armed:    UpdateArmed(dt); break;
            case State.Falling:  UpdateFalling(dt); break;
            case State.Cooldown:
                stateTimer -= dt;
                if (stateTimer <= 0f) EnterState(State.Regrowing);
                break;
            case State.Regrowing: UpdateRegrowing(dt); break;
        }

        UpdatePushing(dt);
        UpdateLabel();
    }

    private void LateUpdate()
    {
        // 文字を常にカメラの向きへ向けて、角度によって読めなくなる事を防ぐ
        if (label != null && mainCamera != null) label.transform.rotation = mainCamera.transform.rotation;
    }

    /// <summary>
    /// 塔のクリックを拾い、爆破を試す
    /// </summary>
    private void HandleClick()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null || mainCamera == null || !mouse.leftButton.wasPressedThisFrame) return;
        // A paused game (timeScale 0) or a finished game ignores clicks.
        if (Time.timeScale <= 0f || isGameEnded) return;

        // アビリティ選択中、またはアビリティを解決/取り消したクリックは受けない
        if (isAbilityTargeting || abilityTargetingEndFrame == Time.frameCount) return;

        // Clicks on UI elements are left to the UI.
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;

        Ray ray = mainCamera.ScreenPointToRay(mouse.position.ReadValue());
        if (!Physics.Raycast(ray, out RaycastHit hit, rayDistance)) return;

        // When the same ray also hits the base, the base wins and this hazard does nothing.
        if (ClickPriority.HitsBase(ray, rayDistance)) return; // 基地と丸かぶりの時は、基地の方
        // Looking up the component in parents lets colliders on child towers count, and ignores
        // hits on any other instance of this hazard.
        if (hit.collider.GetComponentInParent<IceRidgeSeracCollapse>() != this) return;

        TryTrigger();
    }

    /// <summary>
    /// 押した時の処理。戦闘中(ボスを含む)だけ使える・値段分のGを払う・予告に入る。
    /// </summary>
    private void TryTrigger()
    {
        // Checks run from cheapest to costliest, and funds are spent last, so a rejected attempt
        // never charges the player.
        if (state != State.Ready)
        {
            ShowMessage(Loc.Get("gimmick.serac.busy"), SoundId.Error);
            return;
        }
        if (currentPhase != WavePhase.Combat && currentPhase != WavePhase.Boss)
        {
            ShowMessage(Loc.Get("gimmick.serac.not_combat"), SoundId.Error);
            return;
        }

        EconomyManager economy = EconomyManager.Instance;
        if (economy == null)
        {
            Debug.LogError("[セラック] EconomyManager がシーンにありません。", this);
            return;
        }
        // TrySpend is the single point where the cost is taken; on failure the message shows the
        // cost and the current funds.
        if (!economy.TrySpend(data.SeracCost))
        {
            ShowMessage(Loc.Get("msg.not_enough", data.SeracCost, economy.Funds), SoundId.Error);
            return;
        }

        ShowMessage(Loc.Get("gimmick.serac.triggered", data.SeracCost), SoundId.AbilityUse);
        Debug.Log($"[セラック] {name} の爆薬に点火した(-{data.SeracCost})。{data.SeracWarningSeconds:0.#}秒後に塔が倒れる。", this);
        EnterState(State.Armed);
    }

    /// <summary>メッセージと操作の音を一緒に出す</summary>
    private static void ShowMessage(string message, SoundId sound)
    {
        GameEvents.RaisePlacementMessage(message);
        GameEvents.RaiseSoundRequested(sound);
    }

    /// <summary>次の状態に入る時の初期化</summary>
    private void EnterState(State next)
    {
        // Each case sets up only what changes on entry; timers for later states are loaded here
        // and counted down by the Update path.
        state = next;
        switch (next)
        {
            case State.Ready:
                stateTimer = 0f;
                SetLamp(lampReady);
                SetBeacon(false);
                SetWarning(false);
                // Coming back to Ready resets every tower to its full rest pose, which clears any
                // leftover regrow scale.
                ShowTowers(true);
                break;

            case State.Armed:
                stateTimer = data.SeracWarningSeconds;
                SetBeacon(true);
                SetWarning(true);
                // The lamp is not set on entry because UpdateArmed blinks it every frame.
                Play(alarmClip, 1f, 1f);
                break;

            case State.Falling:
                fallTime = 0f;
                impacted = false;
                SetLamp(lampCooldown);
                SetBeacon(false);
                if (blastPowder != null) blastPowder.Play(true);
                if (slidePowder != null) slidePowder.Play(true);
                Play(blastClip, 1f, 1f);
                // The crack plays at pitch 1 on the shared source; the impact crack later uses a
                // lower pitch so the two can be told apart.
                Play(crackClip, 1f, data.CrackVolume);
                if (rumbleClip != null) Play(rumbleClip, 1f, data.RumbleVolume);
                else Play(blastClip, RumblePitch, 1f); // 地ひびき用の音が無ければ、爆破の音を低くして代わりに使う
                GameEvents.RaiseCameraShakeRequested(BlastShake, BlastShakeSeconds);
                break;

            case State.Cooldown:
                stateTimer = data.SeracCooldownSeconds;
                SetLamp(lampCooldown);
                SetWarning(false);
                // The towers end the fall already shrunk. Hiding them here and resetting them in
                // ShowTowers later gives regrowth a clean starting pose.
                ShowTowers(false); // 倒れて崩れたまま隠す(生え戻りで直す)
                if (slidePowder != null) slidePowder.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                break;

            case State.Regrowing:
                stateTimer = data.SeracRegrowSeconds;
                // Order matters: ShowTowers restores full scale and rest pose, so ScaleTowers must
                // come after it or the towers would appear full size.
                ShowTowers(true);
                ScaleTowers(RegrowStartScale); // 小さい所から育てる(だんだん太くなる)
                break;
        }
    }

    /// <summary>予告中。爆薬の灯りと予告の枠を点滅させ、時間が来たら倒す</summary>
    private void UpdateArmed(float dt)
    {
        // Repeat(time × 4, 1) cycles four times a second, giving 0.125 s on and 0.125 s off; the
        // outline blinks together with the lamp.
        bool blinkOn = Mathf.Repeat(Time.time * ArmedBlinkSpeed, 1f) < 0.5f;
        SetLamp(blinkOn ? lampArmed : lampCooldown); // 明るい赤と暗い赤の点滅
        if (warningLine != null) warningLine.enabled = blinkOn;

        stateTimer -= dt;
        if (stateTimer <= 0f) EnterState(State.Falling);
    }

    /// <summary>倒れていく間。塔を動かし、届く時を一度だけ済ませる</summary>
    private void UpdateFalling(float dt)
    {
        fallTime += dt;
        // t is the fall progress from 0 to 1. For example, with a fall time of 2 s, t is 0.5 after
        // 1 s.
        float t = Mathf.Clamp01(fallTime / data.SeracFallSeconds);

        MoveTowers(t);

        // The impacted flag makes damage and push happen exactly once per fall, on the first frame
        // t passes SeracImpactAt.
        if (!impacted && t >= data.SeracImpactAt)
        {
            impacted = true;
            SetWarning(false);
            Impact();
        }

        // When t reaches 1 in the same frame as the impact threshold, Impact still runs first,
        // because it is checked above.
        if (t >= 1f) EnterState(State.Cooldown);
    }

    /// <summary>生え戻り中。だんだん太くして、時間が来たら使える状態へ戻る</summary>
    private void UpdateRegrowing(float dt)
    {
        stateTimer -= dt;

        // The denominator is kept at least 0.01 so a zero regrow time does not divide by zero.
        float t = Mathf.Clamp01(1f - stateTimer / Mathf.Max(0.01f, data.SeracRegrowSeconds));
        // This is an ease-out curve. For example, halfway (t=0.5) gives eased 0.75, so the scale
        // is Lerp(0.05,1,0.75)=0.7625.
        float eased = 1f - (1f - t) * (1f - t); // 始めに早く育って、最後はゆっくり太くなりきる
        ScaleTowers(Mathf.Lerp(RegrowStartScale, 1f, eased));

        if (stateTimer <= 0f) EnterState(State.Ready);
    }

    /// <summary>
    /// 横の道に届いた瞬間。道の上の敵に被害を出し、
    /// ボスは遅くするだけ、それ以外の敵は足を止めて押し流す
    /// </summary>
    private void Impact()
    {
        GameEvents.RaiseCameraShakeRequested(ImpactShake, ImpactShakeSeconds);
        Play(crackClip, ImpactCrackPitch, data.CrackVolume);

        // The hits list is reused between impacts; it is cleared first and filled only with living
        // enemies inside the corridor.
        hits.Clear();
        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit enemy = enemies[i];
            if (enemy != null && !enemy.IsDead && IsInZone(enemy.transform.position)) hits.Add(enemy);
        }

        // A new impact replaces any push still in progress. pushLeft is one shared budget, so all
        // pushed units move the same total distance.
        pushing.Clear();
        pushLeft = data.SeracPushDistance;
        int pushed = 0;
        foreach (Unit unit in hits)
        {
            bool boss = unit.Form == UnitForm.Boss;
            float damage = data.SeracDamage * (boss ? data.SeracBossDamageMultiplier : 1f);
            unit.TakeDamage(damage);
            // Units killed by the damage get no slow or push.
            if (unit.IsDead)
            {
                continue;
            }
            if (boss)
            {
                // ボスは押し流さない。遅くするだけ
                unit.ApplySlow(data.SeracBossSlowMultiplier, data.SeracBossSlowSeconds);
                continue;
            }
            // The stun lasts at least as long as the push, so pushed units cannot walk while being
            // moved.
            unit.ApplyStun(Mathf.Max(data.SeracStunSeconds, data.SeracPushSeconds));
            pushing.Add(unit);
            pushed++;
        }

        Debug.Log($"[セラック] {name}:横の道の敵 {hits.Count}体に当たった(押し流し {pushed}体)。", this);
    }

    /// <summary>
    /// 横の道に届いた敵を、決められた時間のあいだ道に沿って押し戻す。速さは距離÷時間
    /// </summary>
    private void UpdatePushing(float dt)
    {
        if (pushing.Count == 0 || pushLeft <= 0f) return;

        // The speed is distance divided by time. For example, 10 m over 2 s at dt 0.02 gives 0.1 m
        // per frame. Min trims the last step so the total never exceeds the distance.
        float push = Mathf.Min(pushLeft, data.SeracPushDistance / data.SeracPushSeconds * dt);
        pushLeft -= push;

        // The loop runs backwards so RemoveAt of a null or dead unit does not skip the next entry.
        for (int i = pushing.Count - 1; i >= 0; i--)
        {
            Unit unit = pushing[i];
            if (unit == null || unit.IsDead)
            {
                pushing.RemoveAt(i);
                continue;
            }
            unit.PushBackAlongRoute(push);
        }

        // Once the budget is used up, the list is emptied so the early return above takes over.
        if (pushLeft <= 0f) pushing.Clear();
    }

    /// <summary>敵の位置が横の道に入っているか(道の真ん中の線からの距離と高さで測る)</summary>
    private bool IsInZone(Vector3 position)
    {
        Vector2 a = new Vector2(zoneStart.x, zoneStart.z);
        Vector2 b = new Vector2(zoneEnd.x, zoneEnd.z);
        Vector2 p = new Vector2(position.x, position.z);

        Vector2 segment = b - a;
        // Example: with start (0,0), end (10,0) and p (5,3), segmentT is 0.5 and onLine is (5,0),
        // so the distance is 3. The small floor keeps a zero-length segment from dividing by zero.
        float segmentT = Mathf.Clamp01(Vector2.Dot(p - a, segment) / Mathf.Max(0.0001f, segment.sqrMagnitude));
        Vector2 onLine = a + segment * segmentT;

        if ((p - onLine).sqrMagnitude > data.SeracZoneHalfWidth * data.SeracZoneHalfWidth) return false;

        // The height is interpolated along the segment, so a sloped path uses its local height
        // rather than one fixed level.
        float centerY = Mathf.Lerp(zoneStart.y, zoneEnd.y, segmentT);
        return Mathf.Abs(position.y - centerY) <= data.SeracZoneHeight;
    }

    /// <summary>各塔の配置された時の位置・大きさ・向きを覚える(倒す・戻すの基準)</summary>
    private void RememberTowers()
    {
        // A null towers array gives empty arrays; null entries are skipped, leaving default values
        // at their index.
        int length = towers != null ? towers.Length : 0;
        towerRest = new Vector3[length];
        towerScale = new Vector3[length];
        towerRotation = new Quaternion[length];
        for (int i = 0; i < length; i++)
        {
            if (towers[i] == null) continue;
            towerRest[i] = towers[i].position;
            towerScale[i] = towers[i].localScale;
            towerRotation[i] = towers[i].rotation;
        }
    }

    /// <summary>塔を出し入れする(出す時は配置された時の位置・大きさ・向きに戻す)</summary>
    private void ShowTowers(bool show)
    {
        if (towers == null) return;
        for (int i = 0; i < towers.Length; i++)
        {
            if (towers[i] == null) continue;
            // Towers are hidden with SetActive, so their colliders are hidden with them during
            // cooldown.
            towers[i].gameObject.SetActive(show);
            if (show)
            {
                towers[i].SetPositionAndRotation(towerRest[i], towerRotation[i]);
                towers[i].localScale = towerScale[i];
            }
        }
    }

    /// <summary>塔の大きさだけを変える(生え戻り中に使う)。位置・向きは戻さない</summary>
    private void ScaleTowers(float factor)
    {
        if (towers == null) return;
        for (int i = 0; i < towers.Length; i++)
        {
            if (towers[i] != null) towers[i].localScale = towerScale[i] * factor;
        }
    }

    /// <summary>進み具合(0..1)から、塔の倒れる・すべり落ちる・消えていく形を作って当てる</summary>
    private void MoveTowers(float t)
    {
        if (towers == null) return;
        // The divisor is kept at least 0.05, since impactAt divides both phases below.
        float impactAt = Mathf.Max(RegrowStartScale, data.SeracImpactAt); // 0 で割らないように下限をつける
        for (int i = 0; i < towers.Length; i++)
        {
            Transform tower = towers[i];
            if (tower == null) continue;

            // The stagger depends only on the index. For example, index 1 gives (37%7)/7 × 0.15 ≈
            // 0.043 of the fall; dividing by (1 − MaxDelay) lets even the most delayed tower reach
            // 1 by t=1.
            float delay = ((i * 37) % 7) / 7f * MaxDelay; // 塔ごとに倒れ始める時間をずらす(全部が同じ瞬間に揃わない)
            float shifted = Mathf.Clamp01((t - delay) / (1f - MaxDelay));

            Vector3 position = towerRest[i];
            float angle;
            if (shifted <= impactAt)
            {
                // 届くまで:だんだん速く倒れる
                float fall = shifted / impactAt;
                // The angle grows with the square of progress, so it accelerates. For example,
                // with impactAt 0.5 and shifted 0.25, fall is 0.5 and the angle is 95 × 0.25 =
                // 23.75°.
                angle = ToppleAngle * fall * fall;
            }
            else
            {
                // 届いた後:さらに回りながら裂け目へすべり落ちる
                float slide = (shifted - impactAt) / (1f - impactAt);
                angle = ToppleAngle + TumbleAngle * slide;
                position += slideInto * (slide * slide);
            }
            // The rotation is applied in world space around toppleAxis on top of the stored rest
            // rotation, so each tower keeps its own placed orientation.
            tower.SetPositionAndRotation(position, Quaternion.AngleAxis(angle, toppleAxis) * towerRotation[i]);

            // InverseLerp(1, 0.75, shifted) gives 1 at 0.75 and 0 at 1. The size is kept at least
            // 0.01 so the scale never becomes zero.
            float size = shifted < ShrinkFrom ? 1f : Mathf.InverseLerp(1f, ShrinkFrom, shifted);
            tower.localScale = towerScale[i] * Mathf.Max(0.01f, size);
        }
    }

    /// <summary>予告の枠の線を用意する(マテリアルが無い時は何も出さない)</summary>
    private void BuildWarningLine()
    {
        // The warning is optional; without a material, warningLine stays null and SetWarning and
        // UpdateArmed skip it.
        if (warningMaterial == null) return;

        GameObject obj = new GameObject("SeracWarning");
        obj.transform.SetParent(transform, false);
        warningLine = obj.AddComponent<LineRenderer>();
        warningLine.useWorldSpace = true;
        warningLine.loop = true;
        warningLine.sharedMaterial = warningMaterial;
        warningLine.startWidth = WarningWidth;
        warningLine.endWidth = WarningWidth;
        warningLine.startColor = WarningColor;
        warningLine.endColor = WarningColor;
        warningLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        warningLine.receiveShadows = false;

        // 道の上に広げる枠の四つ角(道の向きに沿って開く)
        Vector3 across = zoneEnd - zoneStart;
        across.y = 0f;
        Vector3 side = Vector3.Cross(Vector3.up, across.normalized) * data.SeracZoneHalfWidth;
        Vector3 lift = Vector3.up * WarningLift;

        warningLine.positionCount = 4;
        warningLine.SetPosition(0, zoneStart + side + lift);
        warningLine.SetPosition(1, zoneEnd + side + lift);
        warningLine.SetPosition(2, zoneEnd - side + lift);
        warningLine.SetPosition(3, zoneStart - side + lift);
        // The line starts hidden and is shown only by the Armed state.
        warningLine.enabled = false;
    }

    /// <summary>予告の枠の出し入れ</summary>
    private void SetWarning(bool on)
    {
        if (warningLine != null) warningLine.enabled = on;
    }

    private void SetLamp(Material material)
    {
        // The material is assigned only when it changes, which avoids reassigning it every frame
        // while the lamp blinks.
        if (statusLamp != null && material != null && statusLamp.sharedMaterial != material)
        {
            statusLamp.sharedMaterial = material;
        }
    }

    private void SetBeacon(bool on)
    {
        if (beacon != null) beacon.SetActive(on);
    }

    /// <summary>音を鳴らす(音の高さを変える音は、その音だけの使い切りの口で鳴らす)</summary>
    private void Play(AudioClip clip, float pitch, float volume)
    {
        if (source == null || clip == null) return;
        AudioSource voice = source; // ふだんは共通の口で鳴らす

        // A pitch other than 1 gets its own temporary source, so changing the pitch does not
        // affect sounds on the shared source.
        if (!Mathf.Approximately(pitch, 1f))
        {
            // 使い切りの口を作り、鳴り終わったら消す
            voice = SpatialAudio.CreateSource(transform, "SeracRumble", output);
            SpatialAudio.Make3D(voice, SoundMinDistance, SoundMaxDistance);
            voice.pitch = pitch;
            // A lower pitch plays longer, so the lifetime is length ÷ pitch plus a margin. For
            // example, a 2 s clip at 0.45 lasts about 4.44 s, and the source is destroyed after
            // 4.94 s.
            Destroy(voice.gameObject, clip.length / pitch + 0.5f);
        }

        voice.PlayOneShot(clip, volume);
    }

    /// <summary>頭の上の文字を更新する(状態か残り秒が変わった時だけ作り直し、点滅は透明度だけ変える)</summary>
    private void UpdateLabel()
    {
        if (label == null) return;

        // Ceiling makes 0.3 s left show as 1. States without a running timer show 0 because
        // stateTimer is at or below 0.
        int seconds = Mathf.CeilToInt(Mathf.Max(0f, stateTimer));
        if (state != shownState || seconds != shownSeconds)
        {
            shownState = state;
            shownSeconds = seconds;
            switch (state)
            {
                case State.Ready:    label.text = Loc.Get("gimmick.serac.ready", data.SeracCost); break;
                case State.Armed:    label.text = Loc.Get("gimmick.serac.armed", seconds); break;
                case State.Falling:  label.text = Loc.Get("gimmick.serac.falling"); break;
                case State.Cooldown:
                // Cooldown and Regrowing share the same text, but stateTimer is reloaded on
                // entering Regrowing, so the count restarts there.
                case State.Regrowing: label.text = Loc.Get("gimmick.serac.cooldown", seconds); break;
            }
        }

        // 戦闘中で爆破できる時だけ、文字をゆっくり点滅させる
        float alpha = state == State.Ready && (currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss)
            ? Mathf.Lerp(RumblePitch, 1f, (Mathf.Sin(Time.time * LabelBlinkSpeed * Mathf.PI) + 1f) * 0.5f)
            : 0.8f;
        label.color = new Color(labelBaseColor.r, labelBaseColor.g, labelBaseColor.b, alpha);
    }
}
