/*
 * Implements a paid overhead crane that players click to drop a capsule on enemies. Clicking the
 * console collider enters aiming mode, provided it is combat, the crane is idle, cooldown has
 * expired and funds suffice. The aim circle then follows the ground under the cursor. A left click
 * inside the crane zone pays and starts the RunDrop coroutine; a right click or a console click
 * cancels. RunDrop moves the bridge and trolley overhead, marks the area, drops the load under
 * simulated gravity, damages enemies in the radius, then parks and rehangs the load. isBusy,
 * isAiming and cooldownTimer gate every step, and events from other systems cancel aiming.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class LabCrane : MonoBehaviour
{
    /// <summary>
    /// Acceleration in m/s² used by Drop. Starting from a height of 10 m, the load lands after
    /// roughly 0.8 s.
    /// </summary>
    private const float Gravity = 30f;
    /// <summary>
    /// How long the broken capsule stays visible after impact before it is hidden.
    /// </summary>
    private const float WreckSeconds = 4f;
    /// <summary>
    /// The pause after parking before the load is rehung.
    /// </summary>
    private const float ReloadSeconds = 2f;
    private const float AimLineWidth = 0.25f;
    private const float ShakeStrength = 0.6f;
    private const float ShakeSeconds = 0.6f;
    private const float WarningLabelHeight = 3f;
    private const float SoundMinDistance = 20f;
    private const float SoundMaxDistance = 200f;

    // 色
    private static readonly Color WarningColor = new Color(1f, 0.15f, 0.1f, 0.9f);
    private static readonly Color AimColor = new Color(1f, 0.65f, 0.15f, 0.9f);
    private static readonly Color AimInvalidColor = new Color(1f, 0.2f, 0.15f, 0.9f);

    [Tooltip("ギミックの数値(Assets/Data/LabGimmickData)")]
    [SerializeField] private LabGimmickData data;

    [Tooltip("ふだん止まっている場所(X = 台車、Y = 橋の Z。ワールド)")]
    [SerializeField] private Vector2 park = new Vector2(21f, 64f);

    [Tooltip("橋が走れる Z の範囲(ワールド)")]
    [SerializeField] private Vector2 bridgeRangeZ = new Vector2(-58f, 66f);

    [Tooltip("クリックを調べる光線の長さ(m)")]
    [SerializeField, Min(1f)] private float rayDistance = 400f;

    [Header("動く部品")]
    [Tooltip("レールの上を前後(Z)に走る橋")]
    [SerializeField] private Transform bridge;

    [Tooltip("橋の上を左右(X)に走る台車。bridge の子")]
    [SerializeField] private Transform trolley;

    [Tooltip("吊っているカプセル。落とす時は親から外して落とし、戻る時に吊り直す")]
    [SerializeField] private Transform load;

    [Header("操作室")]
    [Tooltip("クリックすると照準になる、操作室の当たり判定")]
    [SerializeField] private Collider consoleCollider;

    [Tooltip("操作室の上の文字(値段・照準中・冷却)")]
    [SerializeField] private TextMeshPro label;

    [Tooltip("照準の円を描くマテリアル(アビリティの範囲の円と同じ物)")]
    [SerializeField] private Material rangeMaterial;

    [Header("演出")]
    [Tooltip("動いている間だけ回る回転灯(オフの間は隠す)")]
    [SerializeField] private GameObject[] beacons = new GameObject[0];

    [Tooltip("落ちた時のガラスの破片")]
    [SerializeField] private ParticleSystem shards;

    [Tooltip("落ちた時の液のしぶき")]
    [SerializeField] private ParticleSystem splash;

    [Tooltip("落ちた時の、床のほこり")]
    [SerializeField] private ParticleSystem dust;

    [Tooltip("クレーンの台車の上の文字(落下注意)")]
    [SerializeField] private TextMeshPro warningLabel;

    [Header("音")]
    [Tooltip("動く間のサイレン")]
    [SerializeField] private AudioClip sirenClip;

    [Tooltip("落ちた時の音")]
    [SerializeField] private AudioClip impactClip;

    [Tooltip("音の出口(ミキサーの SE)")]
    [SerializeField] private AudioMixerGroup output;

    private Camera mainCamera;
    private AudioSource sirenSource;
    private AudioSource impactSource;

    private Transform hook;
    private Vector3 loadLocalPosition;
    private Quaternion loadLocalRotation;
    private Transform loadBody;
    private Renderer[] loadBreakables = new Renderer[0];

    /// <summary>
    /// -1 means no warning area is shown. HideWarningCircle resets the handle to this value.
    /// </summary>
    private int warningHandle = -1;
    private AbilityRangeCircle aimCircle;
    /// <summary>
    /// Starting at -1, with shownKey null, guarantees that the first UpdateLabel call writes the
    /// text.
    /// </summary>
    private int shownSeconds = -1;

    private WavePhase currentPhase;
    private bool isGameEnded;

    // 動いている間(落とす印が出ている間も含める)
    public bool IsBusy => isBusy;

    private bool isBusy;
    private bool isAiming;
    private float cooldownTimer;

    // 表示(label)が前の更新から変わっていない時は触らない(ラベルが TMP なので)
    private string shownKey;

    /// <summary>
    /// Reused across drops to avoid allocation. Its count after Impact feeds the dropped message
    /// and the log line.
    /// </summary>
    private readonly List<Unit> hits = new List<Unit>();

    private bool IsCombat => currentPhase == WavePhase.Combat || currentPhase == WavePhase.Boss;

    private void Awake()
    {
        mainCamera = Camera.main;

        // With the component disabled, Update, input and events never run, so the code below can
        // rely on these references.
        if (data == null || bridge == null || trolley == null || load == null)
        {
            Debug.LogWarning($"[天井クレーン] {name} に数値か動く部品が付いていないので、動かしません。", this);
            enabled = false;
            return;
        }

        // 吊っている物を覚えておく(戻る時に元の親・元の場所へ戻す)
        hook = load.parent;
        loadLocalPosition = load.localPosition;
        loadLocalRotation = load.localRotation;

        // カプセルの殻と中の液を集める(落とした時に隠す)
        List<Renderer> breakables = new List<Renderer>();
        // The true argument includes inactive children. Renderers are matched by substring of
        // their object name, so any renderer whose name contains either fragment is hidden on
        // impact.
        foreach (Renderer r in load.GetComponentsInChildren<Renderer>(true))
        {
            string n = r.gameObject.name;
            if (n.Contains("CapsuleGlass") || n.Contains("CapsuleLiquid")) breakables.Add(r);
        }
        loadBreakables = breakables.ToArray();
        foreach (Transform t in load.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "BodyAnchor") { loadBody = t; break; }
        }

        // 音(台車の上にいるつもりで鳴らす。落とした場所へは impactSource を動かして鳴らす)
        sirenSource = SpatialAudio.CreateSource(trolley, "CraneSiren", output);
        SpatialAudio.Make3D(sirenSource, SoundMinDistance, SoundMaxDistance);
        // A blend of 0.5 mixes 2D and 3D sound, so the siren stays partly audible even far from
        // the trolley.
        sirenSource.spatialBlend = 0.5f;
        sirenSource.loop = true;
        sirenSource.clip = sirenClip;

        impactSource = SpatialAudio.CreateSource(transform, "CraneImpact", output);
        SpatialAudio.Make3D(impactSource, SoundMinDistance, SoundMaxDistance);

        // 照準の円
        aimCircle = AbilityRangeCircle.Create("CraneAimCircle", transform, rangeMaterial, AimLineWidth);
        aimCircle.SetVisible(false);

        // The crane snaps to its park position at startup. Travel later starts from this pose.
        MoveTo(park.x, park.y);
        SetWarning(false);
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
        GameEvents.OnAbilityTargetingChanged += HandleAbilityTargetingChanged;
        GameEvents.OnPlacementModeChanged += HandlePlacementModeChanged;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
        GameEvents.OnAbilityTargetingChanged -= HandleAbilityTargetingChanged;
        GameEvents.OnPlacementModeChanged -= HandlePlacementModeChanged;

        // Disabling the component also ends aiming, so the map targeting flag is not left raised.
        CancelAim();
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        currentPhase = phase;

        if (!IsCombat)
        {
            // 戦闘が終わったら照準を取りやめる(冷却は次の戦闘に持ち越さない)
            // 動いている最中なら、RunDrop が取りやめて戻る
            CancelAim();
            // The cooldown is cleared outside combat. A drop already in progress checks
            // IsCancelled itself and heads back.
            cooldownTimer = 0f;
        }
    }

    private void HandleGameEnded(bool isVictory)
    {
        isGameEnded = true;
        CancelAim();
    }

    // アビリティを構えたら照準を取りやめる(クリックが重ならないように)
    private void HandleAbilityTargetingChanged(AbilityData ability)
    {
        if (ability != null) CancelAim();
    }

    // マスを買って置き始めたら照準を取りやめる
    private void HandlePlacementModeChanged(PlacementMode mode, UnitData unit)
    {
        CancelAim();
    }

    private void Update()
    {
        // This can go slightly negative; every check uses greater than zero.
        if (cooldownTimer > 0f) cooldownTimer -= Time.deltaTime;

        HandleInput();
        UpdateLabel();
    }

    private void LateUpdate()
    {
        // プレートの字とクレーンの警告文字はカメラへ向ける
        if (mainCamera == null) return;

        if (label != null && label.gameObject.activeSelf)
        {
            label.transform.rotation = mainCamera.transform.rotation;
        }
        if (warningLabel != null && warningLabel.gameObject.activeSelf)
        {
            warningLabel.transform.rotation = mainCamera.transform.rotation;
            // The warning text is repositioned every frame to stay 3 m above the moving trolley.
            warningLabel.transform.position = trolley.position + Vector3.up * WarningLabelHeight;
        }
    }

    // クリック(普段は操作室のクリックで構える、構えている時は照準を動かして決める)
    private void HandleInput()
    {
        Mouse mouse = Mouse.current;
        // Input is ignored while the game is paused (timeScale 0) or when there is no mouse or
        // camera.
        if (mouse == null || mainCamera == null || Time.timeScale <= 0f) return;

        if (isAiming)
        {
            // 構えている時は、置くか取りやめるかだけ
            if (mouse.rightButton.wasPressedThisFrame)
            {
                CancelAim();
                return;
            }

            bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            // While the pointer is over UI, or no ground point is found, the circle is hidden and
            // clicks do nothing.
            if (overUI || !TryGetGroundPoint(mouse.position.ReadValue(), out Vector3 point))
            {
                aimCircle.SetVisible(false);
                return;
            }

            bool inZone = data.IsInCraneZone(point);
            aimCircle.SetVisible(true);
            aimCircle.SetCenter(point);
            aimCircle.SetColor(inZone ? AimColor : AimInvalidColor);

            if (mouse.leftButton.wasPressedThisFrame)
            {
                // 操作室(クリック = 照準を止める)
                if (IsConsoleHit(mouse.position.ReadValue()))
                {
                    CancelAim();
                    return;
                }
                if (!inZone)
                {
                    ShowMessage(Loc.Get("gimmick.crane.out_of_zone"), SoundId.Error);
                    return;
                }
                TryDrop(point);
            }
            return;
        }

        // 構えていない時は、操作室のクリックだけ
        if (!mouse.leftButton.wasPressedThisFrame) return;
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;

        if (IsConsoleHit(mouse.position.ReadValue())) TryBeginAim();
    }

    // カーソルからの光線が、最初に操作室に当たったか
    private bool IsConsoleHit(Vector2 screenPosition)
    {
        if (consoleCollider == null) return false;
        // The ray uses the default layers, and only the first object it hits counts. Anything in
        // front of the console blocks the click.
        return Physics.Raycast(mainCamera.ScreenPointToRay(screenPosition), out RaycastHit hit, rayDistance)
               && hit.collider == consoleCollider;
    }

    // 照準(カーソルからの光線が当たった位置・当たらなければ床の面で受ける)
    private bool TryGetGroundPoint(Vector2 screenPosition, out Vector3 point)
    {
        Ray ray = mainCamera.ScreenPointToRay(screenPosition);

        // Ignore Raycast のレイヤーとトリガーは除く
        if (Physics.Raycast(ray, out RaycastHit hit, rayDistance, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            return true;
        }

        // This is the fallback for when nothing solid is hit: the horizontal plane at y = 0,
        // accepted only within rayDistance.
        Plane plane = new Plane(Vector3.up, Vector3.zero);
        if (plane.Raycast(ray, out float enter) && enter <= rayDistance)
        {
            point = ray.GetPoint(enter);
            return true;
        }

        point = Vector3.zero;
        return false;
    }

    private void TryBeginAim()
    {
        // 戦闘中でないと構えられない
        if (!IsCombat)
        {
            ShowMessage(Loc.Get("gimmick.crane.not_combat"), SoundId.Error);
            return;
        }

        if (isBusy || cooldownTimer > 0f)
        {
            ShowMessage(Loc.Get("gimmick.crane.busy"), SoundId.Error);
            return;
        }

        EconomyManager economy = EconomyManager.Instance;
        // Funds are only pre-checked here and are actually spent in TryDrop. If there is no
        // EconomyManager, this check is skipped, and TryDrop reports the problem.
        if (economy != null && economy.Funds < data.CraneCost)
        {
            ShowMessage(Loc.Get("msg.not_enough", data.CraneCost, economy.Funds), SoundId.Error);
            return;
        }

        isAiming = true;
        aimCircle.SetRadius(data.CraneRadius);
        aimCircle.SetColor(AimColor);

        // 照準中であることを知らせて、構えたことを鳴らす
        GameEvents.RaiseMapTargetingChanged(true);
        GameEvents.RaiseSoundRequested(SoundId.Click);
        GameEvents.RaisePlacementMessage(Loc.Get("gimmick.crane.aiming"));
    }

    // 照準を取りやめる(パネル表示・アビリティ構え・戦闘終了でも呼ばれる=安全に何回でも)
    public void CancelAim()
    {
        // Returns early when not aiming, so repeated calls from the various handlers raise the
        // targeting event only once.
        if (!isAiming) return;
        isAiming = false;
        if (aimCircle != null) aimCircle.SetVisible(false);
        GameEvents.RaiseMapTargetingChanged(false);
    }

    private void TryDrop(Vector3 point)
    {
        EconomyManager economy = EconomyManager.Instance;
        if (economy == null)
        {
            Debug.LogError("[天井クレーン] EconomyManager がシーンにありません。", this);
            CancelAim();
            return;
        }
        // お金は落とす場所を決めた時に払う
        if (!economy.TrySpend(data.CraneCost))
        {
            ShowMessage(Loc.Get("msg.not_enough", data.CraneCost, economy.Funds), SoundId.Error);
            return;
        }

        CancelAim();
        // Z is clamped to the bridge's travel range but X is not, so a point beyond the rails
        // drops at the nearest reachable Z. Y is flattened to the floor.
        Vector3 target = new Vector3(point.x, 0f, Mathf.Clamp(point.z, bridgeRangeZ.x, bridgeRangeZ.y));
        Debug.Log($"[天井クレーン] ({target.x:0.#}, {target.z:0.#}) へ落とす(-{data.CraneCost})。", this);
        ShowMessage(Loc.Get("gimmick.crane.ordered", data.CraneCost), SoundId.AbilityUse);
        StartCoroutine(RunDrop(target));
    }

    private static void ShowMessage(string message, SoundId sound)
    {
        GameEvents.RaisePlacementMessage(message);
        GameEvents.RaiseSoundRequested(sound);
    }

    // 落とす前に戦闘が終わった(止める)
    private bool IsCancelled => isGameEnded || !IsCombat;

    // 頭上へ移動 → 印を出して待つ → 落とす → 戻って待つ → 吊り直す
    private IEnumerator RunDrop(Vector3 target)
    {
        isBusy = true;
        SetWarning(true);
        GameEvents.RaisePlacementMessage(Loc.Get("gimmick.crane.warning"));

        // 落とす場所の真上へ動く(取りやめになったら、その場で止まる)
        yield return Travel(target.x, target.z, true);
        // If the trip was cancelled, the crane stopped where it was. The area warning and the wait
        // are skipped, and the else branch below returns it to park.
        if (!IsCancelled)
        {
            // 真上に着いたら、落ちる場所に印を出して待つ
            UnitSkillFx fx = UnitSkillFx.Current;
            if (fx != null)
            {
                // The area is drawn slightly above the floor, at y = 0.05, and lasts as long as
                // the wait below. HideWarningCircle still removes it explicitly.
                warningHandle = fx.ShowArea(new Vector3(target.x, 0.05f, target.z), data.CraneRadius, WarningColor, data.CraneWarningSeconds, true, true);
            }

            float wait = data.CraneWarningSeconds;
            while (wait > 0f && !IsCancelled)
            {
                wait -= Time.deltaTime;
                yield return null;
            }
        }
        // This runs on both branches, so a marker shown before a cancellation is also cleared.
        HideWarningCircle();

        if (!IsCancelled)
        {
            // Once this point is passed, cancellation is no longer checked. The fall, impact,
            // return and reload finish even if combat ends meanwhile.
            yield return Drop();
            // Cooldown starts at impact plus WreckSeconds, so it overlaps the return trip and the
            // reload pause.
            cooldownTimer = data.CraneCooldown;
            SetWarning(false);
            yield return Travel(park.x, park.y, false);

            // 戻ったら少し止まって、それから吊り直す
            yield return new WaitForSeconds(ReloadSeconds);
            Reload();
        }
        else
        {
            // 落とす前に戦闘が終わったら、落とさずに戻る
            Debug.Log("[天井クレーン] 落とす前に戦闘が終わったので、戻る。", this);
            SetWarning(false);
            yield return Travel(park.x, park.y, false);
        }

        isBusy = false;
    }

    // 橋と台車をその場所へ動かす
    private IEnumerator Travel(float x, float z, bool stopWhenCancelled)
    {
        // The return trip to park uses this same clamp.
        z = Mathf.Clamp(z, bridgeRangeZ.x, bridgeRangeZ.y);
        while (true)
        {
            // 落とす前の道の時だけ、取りやめたら今いる場所で止まる
            if (stopWhenCancelled && IsCancelled) yield break;

            float step = data.CraneMoveSpeed * Time.deltaTime;
            // X and Z each move up to step per frame on their own, so a diagonal trip covers more
            // than step per frame. The shorter axis arrives first.
            float tx = Mathf.MoveTowards(trolley.position.x, x, step);
            float tz = Mathf.MoveTowards(bridge.position.z, z, step);
            MoveTo(tx, tz);

            // The loop ends only when both axes have reached their target. Cancellation can stop
            // it early only when stopWhenCancelled is true.
            if (Mathf.Approximately(tx, x) && Mathf.Approximately(tz, z)) yield break;
            yield return null;
        }
    }

    private void MoveTo(float x, float z)
    {
        // Only the bridge's world Z and the trolley's world X are written, and the other
        // coordinates keep their values. The trolley is a child of the bridge, so it moves along
        // with the bridge's Z change.
        Vector3 bridgePosition = bridge.position;
        bridgePosition.z = z;
        bridge.position = bridgePosition;

        Vector3 trolleyPosition = trolley.position;
        trolleyPosition.x = x;
        trolley.position = trolleyPosition;
    }

    // 吊っている物を外して落とす(落ち切ったら割る)
    private IEnumerator Drop()
    {
        // The load is detached to the crane root while keeping its world pose, so its fall is
        // independent of the bridge and trolley.
        load.SetParent(transform, true);

        float y = load.position.y;
        float speed = 0f;
        while (y > 0f)
        {
            speed += Gravity * Time.deltaTime;
            // This is a simple per-frame gravity step, clamped at the floor so the final frame
            // lands exactly on y = 0 and ends the loop.
            y = Mathf.Max(0f, y - speed * Time.deltaTime);
            Vector3 position = load.position;
            position.y = y;
            load.position = position;
            yield return null;
        }

        Impact(new Vector3(load.position.x, 0f, load.position.z));

        yield return new WaitForSeconds(WreckSeconds);
        // Only the load object is hidden here. Reload reactivates it and restores the hidden
        // parts.
        load.gameObject.SetActive(false);
    }

    // 落ちた時:ダメージ・割れる・しぶき・ほこり・揺れる・音
    private void Impact(Vector3 point)
    {
        // 半径の中の敵にダメージ(ボスには倍率をかける)
        hits.Clear();
        // Distance is measured on the XZ plane only and compared in squares, inclusive of the
        // edge, so an enemy's height does not matter.
        float radiusSqr = data.CraneRadius * data.CraneRadius;
        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            Unit enemy = enemies[i];
            if (enemy == null || enemy.IsDead) continue;
            Vector3 p = enemy.transform.position;
            float dx = p.x - point.x;
            float dz = p.z - point.z;
            if (dx * dx + dz * dz <= radiusSqr) hits.Add(enemy);
        }
        // All targets are gathered before any damage is dealt, so the registry is not walked while
        // TakeDamage runs.
        foreach (Unit enemy in hits)
        {
            float damage = data.CraneDamage;
            // For example, a damage of 100 with a multiplier of 0.5 deals 50 to a boss and 100 to
            // every other form.
            if (enemy.Form == UnitForm.Boss) damage *= data.CraneBossDamageMultiplier;
            enemy.TakeDamage(damage);
        }

        // カプセルを割る(殻と液を隠す)
        foreach (Renderer r in loadBreakables)
        {
            if (r != null) r.enabled = false;
        }
        if (loadBody != null) loadBody.gameObject.SetActive(false);

        // The shards and splash play 1.6 m above the impact point, and the dust plays just above
        // the floor.
        Vector3 at = point + Vector3.up * 1.6f;
        PlayAt(shards, at);
        PlayAt(splash, at);
        PlayAt(dust, point + Vector3.up * 0.2f);

        if (impactSource != null && impactClip != null)
        {
            impactSource.transform.position = point;
            impactSource.PlayOneShot(impactClip);
        }

        // 落ちた跡の短い印
        UnitSkillFx fx = UnitSkillFx.Current;
        if (fx != null) fx.PlayBurst(point, data.CraneRadius, WarningColor);

        UnitSkillFx.Shake(ShakeStrength, ShakeSeconds);

        GameEvents.RaisePlacementMessage(Loc.Get("gimmick.crane.dropped", hits.Count));
        Debug.Log($"[天井クレーン] 落とした:敵 {hits.Count}体に {data.CraneDamage:0} のダメージ" +
                  $"(ボスは x{data.CraneBossDamageMultiplier:0.##})。冷却 {data.CraneCooldown:0}秒。", this);
    }

    private static void PlayAt(ParticleSystem particles, Vector3 position)
    {
        if (particles == null) return;
        particles.transform.position = position;
        particles.Play(true);
    }

    // 戻った橋に吊り直す
    private void Reload()
    {
        // The false argument means the stored local position and rotation are reapplied relative
        // to the hook, not kept from the load's world pose.
        load.SetParent(hook, false);
        load.localPosition = loadLocalPosition;
        load.localRotation = loadLocalRotation;
        foreach (Renderer r in loadBreakables)
        {
            if (r != null) r.enabled = true;
        }
        if (loadBody != null) loadBody.gameObject.SetActive(true);
        load.gameObject.SetActive(true);
    }

    private void HideWarningCircle()
    {
        UnitSkillFx fx = UnitSkillFx.Current;
        // The handle is reset even when there is no effect manager, so a stale handle is never
        // reused.
        if (fx != null && warningHandle >= 0) fx.HideRing(warningHandle);
        warningHandle = -1;
    }

    private void SetWarning(bool on)
    {
        foreach (GameObject beacon in beacons)
        {
            if (beacon != null) beacon.SetActive(on);
        }
        if (warningLabel != null)
        {
            warningLabel.gameObject.SetActive(on);
            if (on) warningLabel.text = Loc.Get("gimmick.crane.label");
        }

        // The beacons and label are updated even when there is no siren clip; only the sound is
        // skipped.
        if (sirenSource == null || sirenClip == null) return;
        if (on) sirenSource.Play();
        else sirenSource.Stop();
    }

    private void UpdateLabel()
    {
        if (label == null) return;

        // 戦闘の外では文字を隠す
        bool combat = IsCombat;
        // Hiding the label outside combat does not stop the text cache below from updating.
        if (label.gameObject.activeSelf != combat) label.gameObject.SetActive(combat);

        string key;
        int seconds;
        if (isAiming)
        {
            key = "gimmick.crane.aiming_label";
            seconds = 0;
        }
        else if (isBusy)
        {
            key = "gimmick.crane.working";
            seconds = 0;
        }
        else if (cooldownTimer > 0f)
        {
            key = "gimmick.crane.cooldown";
            // The remaining time is rounded up, so 2.3 s shows as 3 and the label never reads 0
            // while cooldown is still active.
            seconds = Mathf.CeilToInt(cooldownTimer);
        }
        else
        {
            key = "gimmick.crane.ready";
            // In the ready state, the number passed to the text is the cost, not a time.
            seconds = data.CraneCost;
        }
        // The text is rewritten only when the key or the number changes. For example, the cooldown
        // label updates once per whole second.
        if (key != shownKey || seconds != shownSeconds)
        {
            shownKey = key;
            shownSeconds = seconds;
            label.text = Loc.Get(key, seconds);
        }
    }
}
