/*
 * Drives an orbit camera that keeps two sets of values: targets (pivot, yaw, pitch, distance),
 * which keyboard and mouse input and the GameEvents handlers write, and current values, which
 * ApplySmoothed eases toward the targets every Update before ApplyTransform builds the position
 * and rotation. Focus and glide requests take over the targets, save the earlier ones so a release
 * can restore them, and set isFocusLocked to block player input until a release or unlock. Shake
 * and punch are short effects added only when the transform is built, so they never change the
 * targets. A map-ready event replaces the movement bounds and re-reads the start pose from the
 * transform.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
public class GameCameraController : MonoBehaviour
{
    [SerializeField, Tooltip("地面の高さ。注視点はこの高さに置く")]
    private float groundHeight;

    [Header("移動")]
    [SerializeField, Tooltip("キーで動かす速さ(m/秒)。ズームの距離が20mの時の値で、離れているほど速くなる")]
    private float keyMoveSpeed = 15f;
    [SerializeField, Tooltip("中ボタンドラッグで動かす量(マウス1ピクセルあたり。距離20mの時の値)")]
    private float dragMoveSpeed = 0.05f;
    [SerializeField, Tooltip("注視点が動ける範囲(X の最小・最大)")]
    private float minX = -20f;
    [SerializeField]
    private float maxX = 20f;
    [SerializeField, Tooltip("注視点が動ける範囲(Z の最小・最大)。敵は -Z 側から、HQ は Z=32")]
    private float minZ = -20f;
    [SerializeField]
    private float maxZ = 40f;

    [Header("ズーム")]
    [SerializeField, Tooltip("ホイール1目盛りで変わる距離の割合(0.1 = 10%)")]
    private float zoomStepRatio = 0.1f;
    [SerializeField, Tooltip("注視点からカメラまでの距離の最小・最大(m)")]
    private float minDistance = 8f;
    [SerializeField]
    private float maxDistance = 50f;
    [SerializeField, Tooltip("【TD-1】カメラの高さの上限(m)。0 なら上限なし。屋内のマップで、天井を突き抜けないようにする"), Min(0f)]
    private float maxHeight;
    [SerializeField, Tooltip("【TD-1】この距離より近づくと、見る点を少しずつ持ち上げ始める(m)"), Min(0f)]
    private float closeLookStartDistance = 8f;
    [SerializeField, Tooltip("【TD-1】いちばん近づいた時に、見る点を地面からどれだけ持ち上げるか(m)。0 なら持ち上げない。近づいた時に足元ではなく、キャラの胸のあたりを見るようにする"), Min(0f)]
    private float closeLookHeight;
    [SerializeField, Tooltip("【IR-2】高低差のあるマップで、カメラを地面からこの高さ(m)より下に下げない(山の斜面に入らないように)"), Min(0f)]
    private float terrainClearance = 3f;

    [Header("角度")]
    [SerializeField, Tooltip("右ボタンドラッグで回る量(マウス1ピクセルあたりの度)")]
    private float dragRotateSpeed = 0.2f;
    [SerializeField, Tooltip("Q / E キーで回り込む速さ(度/秒)")]
    private float keyRotateSpeed = 90f;
    [SerializeField, Tooltip("見下ろす角度の最小・最大(度)。0 = 真横、90 = 真上から")]
    private float minPitch = 15f;
    [SerializeField]
    private float maxPitch = 85f;

    [Header("なめらかさ")]
    [SerializeField, Tooltip("目標の位置に追いつく速さ。大きいほどキビキビ、小さいほどふんわり動く")]
    private float smoothSharpness = 12f;

    [Header("【TU-4】チュートリアルの視点合わせ")]
    [SerializeField, Tooltip("視点を合わせる時の、見下ろす角度(度)。仮置き")]
    private float focusPitch = 50f;
    [SerializeField, Tooltip("視点を合わせる時の、追いつく速さ(ふだんより遅くして、すーっと寄って見えるようにする)。仮置き")]
    private float focusSharpness = 4f;

    [Header("【EV-1】イベント演出の揺れ")]
    [SerializeField, Tooltip("揺れの細かさ(1秒に何回ぐらい揺れるか)。仮置き"), Min(1f)]
    private float shakeFrequency = 22f;

    /// <summary>
    /// Starting at float.MaxValue keeps PunchAmount at 0 and stops ApplySmoothed from advancing the
    /// timer until a punch request resets it to 0.
    /// </summary>
    private float punchElapsed = float.MaxValue;

    [SerializeField, Tooltip("【KF-4】寄る時に、見る点をどれだけ相手の方へずらすか(0 = ずらさない、1 = 相手の位置まで)。仮置き"), Range(0f, 1f)]
    private float punchPivotShare = 0.3f;

    private float shakeStrength;
    private float shakeDuration;
    private float shakeRemaining;
    private Vector3 punchPoint;
    private float punchRatio;
    private float punchDuration;

    /// <summary>
    /// This is the smoothed distance before ApplyTransform applies the height limit and any punch.
    /// </summary>
    public float CurrentDistance => currentDistance;

    // 注視(カットシーン中)に向かっているノッキー。null なら止まった位置に視点を合わせる
    private Transform glideTarget;
    // 注視の残り秒
    private float glideRemaining;
    // チュートリアルなどの注視中は、いつでもリリースできるようロックをかける
    private bool isFocusLocked;
    // ロック解除後の復帰補間。滑らかに戻った時点で false に戻し、ユーザー入力を受け取れるようにする
    private bool isReturningFromFocus;
    // 視点を合わせる直前の状態(解除したらここへ戻す)
    private Vector3 savedPivot;
    private float savedYaw;
    private float savedPitch;
    private float savedDistance;

    // 目標値(入力や上限で書き換わるもの)
    private Vector3 targetPivot;
    private float targetYaw;
    private float targetPitch;
    private float targetDistance;
    // 実際に表示している値(目標に少しずつ寄せて、なめらかに見せる)
    private Vector3 currentPivot;
    private float currentYaw;
    private float currentPitch;
    private float currentDistance;
    // 初期位置(R キーで戻る)
    private Vector3 initialPivot;
    private float initialYaw;
    private float initialPitch;
    private float initialDistance;

    /// <summary>
    /// Initialize from the placed transform first, then apply a map that already existed before
    /// OnEnable subscribed, since that map-ready event has already gone by.
    /// </summary>
    private void Awake()
    {
        InitializeFromTransform();
        if (MapContext.Current != null)
        {
            HandleMapReady(MapContext.Current);
        }
    }

    /// <summary>
    /// Each subscription here is removed in OnDisable, so a disabled camera ignores every request.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnMapReady += HandleMapReady;
        GameEvents.OnCameraFocusRequested += HandleFocusRequested;
        GameEvents.OnCameraFocusReleased += HandleFocusReleased;
        GameEvents.OnCameraFocusUnlocked += HandleFocusUnlocked;
        GameEvents.OnCameraLookAtRequested += HandleLookAtRequested;
        GameEvents.OnCameraShakeRequested += HandleShakeRequested;
        GameEvents.OnCameraGlideRequested += HandleGlideRequested;
        GameEvents.OnCameraPunchRequested += HandlePunchRequested;
    }

    private void OnDisable()
    {
        GameEvents.OnMapReady -= HandleMapReady;
        GameEvents.OnCameraFocusRequested -= HandleFocusRequested;
        GameEvents.OnCameraFocusReleased -= HandleFocusReleased;
        GameEvents.OnCameraFocusUnlocked -= HandleFocusUnlocked;
        GameEvents.OnCameraLookAtRequested -= HandleLookAtRequested;
        GameEvents.OnCameraShakeRequested -= HandleShakeRequested;
        GameEvents.OnCameraGlideRequested -= HandleGlideRequested;
        GameEvents.OnCameraPunchRequested -= HandlePunchRequested;
    }

    /// <summary>
    /// A new punch replaces any running one and restarts its timer; the ratio is capped at 1, and
    /// nothing happens when the save-data setting is off.
    /// </summary>
    private void HandlePunchRequested(Vector3 point, float ratio, float seconds)
    {
        if (ratio <= 0f || seconds <= 0f || !SaveManager.Data.ImpactTimeEffects)
        {
            return;
        }

        punchPoint = point;
        punchRatio = Mathf.Clamp01(ratio);
        punchDuration = seconds;
        punchElapsed = 0f;
    }

    private void HandleShakeRequested(float strength, float seconds)
    {
        if (strength <= 0f || seconds <= 0f)
        {
            return;
        }

        // まだ揺れているなら、弱い再要求で上書きしない(撃破の直前に当たりの揺れが入った時、撃破の大きい揺れを弱く戻してしまわないように)
        var remainingStrength = shakeDuration > 0f ? shakeStrength * (shakeRemaining / shakeDuration) : 0f;
        if (strength >= remainingStrength)
        {
            shakeStrength = strength;
            shakeDuration = seconds;
            shakeRemaining = seconds;
        }
    }

    // 視点を合わせる要求。点の高さは注視点としてそのまま使わず、ここで許可された範囲に収める
    private void HandleFocusRequested(Vector3 point, float distance)
    {
        glideTarget = null;
        glideRemaining = 0f;
        // The state is saved only when the camera is unlocked, so chained focus requests still
        // return to the view from before the first one; yaw is saved but not changed, so the
        // heading stays the same.
        if (!isFocusLocked)
        {
            // 入力で自由に動いている状態から視点を合わせたので、解除したら元へ戻せるようにしておく
            savedPivot = targetPivot;
            savedYaw = targetYaw;
            savedPitch = targetPitch;
            savedDistance = targetDistance;
        }

        isFocusLocked = true;
        isReturningFromFocus = false;
        targetPivot = ClampPivot(point);
        targetPitch = Mathf.Clamp(focusPitch, minPitch, maxPitch);
        targetDistance = Mathf.Clamp(distance, minDistance, maxDistance);
    }

    // ノッキーを追って注視し続ける要求(バトル開始の注視)
    private void HandleGlideRequested(Transform target, float distance, float seconds)
    {
        if (target == null || seconds <= 0f)
        {
            return;
        }

        // A lock with no glide time left is a plain focus lock, which a glide must not replace.
        if (isFocusLocked && glideRemaining <= 0f)
        {
            // 注視ではなく視点固定(チュートリアルなど)中なので奪わない
            return;
        }

        if (!isFocusLocked)
        {
            savedPivot = targetPivot;
            savedYaw = targetYaw;
            savedPitch = targetPitch;
            savedDistance = targetDistance;
        }

        isFocusLocked = true;
        isReturningFromFocus = false;
        glideTarget = target;
        glideRemaining = seconds;
        targetPivot = ClampPivot(target.position);
        targetPitch = Mathf.Clamp(focusPitch, minPitch, maxPitch);
        targetDistance = Mathf.Clamp(distance, minDistance, maxDistance);
    }

    /// <summary>
    /// Runs every Update after input. It keeps the pivot on the moving target, then releases the
    /// focus when time runs out or the target is destroyed, which restores the saved view.
    /// </summary>
    private void UpdateGlide(float dt)
    {
        if (glideRemaining <= 0f)
        {
            return;
        }

        glideRemaining -= dt;
        if (glideTarget != null)
        {
            targetPivot = ClampPivot(glideTarget.position);
        }

        if (glideRemaining <= 0f || glideTarget == null)
        {
            glideTarget = null;
            glideRemaining = 0f;
            HandleFocusReleased();
        }
    }

    // 視点固定を解除し、元のカメラへ滑らかに戻る
    private void HandleFocusReleased()
    {
        // Releasing an unlocked camera would overwrite the targets with stale saved values, so it
        // does nothing.
        if (!isFocusLocked)
        {
            return;
        }

        glideTarget = null;
        glideRemaining = 0f;
        isFocusLocked = false;
        // The returning flag keeps the slow focus smoothing until ApplySmoothed sees the camera
        // arrive.
        isReturningFromFocus = true;
        targetPivot = savedPivot;
        targetYaw = savedYaw;
        targetPitch = savedPitch;
        targetDistance = savedDistance;
    }

    // 元の視点へは戻さず、その場でプレイヤーのカメラ操作を受け付ける状態に戻す
    private void HandleFocusUnlocked()
    {
        // Unlocking keeps the current targets where they are; during a glide it is refused.
        if (!isFocusLocked || glideRemaining > 0f)
        {
            // 注視中のカメラはプレイヤーの入力で動かさない
            return;
        }

        isFocusLocked = false;
        isReturningFromFocus = false;
    }

    // 視点を合わせる(敵が飛ぶのを見せる等)
    private void HandleLookAtRequested(Vector3 point, float distance)
    {
        // Unlike a focus, a look-at neither saves the state nor locks input. It only moves the
        // targets and uses the slow smoothing until arrival, and its distance also goes through
        // LimitByHeight.
        if (isFocusLocked)
        {
            // チュートリアルの視点固定中は譲らない
            return;
        }

        targetPivot = ClampPivot(point);
        targetPitch = Mathf.Clamp(focusPitch, minPitch, maxPitch);
        targetDistance = LimitByHeight(Mathf.Clamp(distance, minDistance, maxDistance), targetPitch);
        isReturningFromFocus = true;
    }

    // 舞台が用意できたら、動ける範囲と初期値をマップに合わせる
    private void HandleMapReady(MapContext map)
    {
        minX = map.CameraMinX;
        maxX = map.CameraMaxX;
        minZ = map.CameraMinZ;
        maxZ = map.CameraMaxZ;
        // The max distance is never set below minDistance, so the zoom clamp keeps a valid range.
        maxDistance = Mathf.Max(minDistance, map.CameraMaxDistance);
        if (map.CameraStart != null)
        {
            transform.SetPositionAndRotation(map.CameraStart.position, map.CameraStart.rotation);
        }

        // Re-reading the transform also snaps the current values, so the new map shows at once
        // with no easing.
        InitializeFromTransform();
    }

    // 置いてある位置と向きを「初期値」にして、目標値もそこから始める
    private void InitializeFromTransform()
    {
        var angles = transform.eulerAngles;
        // eulerAngles gives 0..360, so the pitch is converted to signed form before clamping.
        var pitch = Mathf.Clamp(NormalizeAngle(angles.x), minPitch, maxPitch);
        // 見下ろす向きから、地面を注視するように注視点を置き直す(カメラから前へ伸ばして地面と交わる点)
        var distance = Mathf.Max(transform.position.y - groundHeight, 1f) / Mathf.Sin(pitch * Mathf.Deg2Rad);
        initialYaw = angles.y;
        initialPitch = pitch;
        // 高低差のあるマップでは、視線の先がくぼみ・坂になることがあるので、実際の地面まで測る(地面に当たらない時は平たい地面だと見なす)
        if (MapTerrainHeight.Raycast(new Ray(transform.position, transform.forward), 1000f, out var hitPoint))
        {
            distance = Vector3.Distance(transform.position, hitPoint);
        }

        initialDistance = Mathf.Clamp(distance, minDistance, maxDistance);
        // The pivot uses the unclamped distance, so it stays on the line of sight even when
        // initialDistance is clamped. ClampPivot then replaces the ground height with the terrain
        // height where one exists.
        initialPivot = transform.position + transform.forward * distance;
        initialPivot.y = groundHeight;
        initialPivot = ClampPivot(initialPivot);
        ResetToInitial(true);
    }

    private void Update()
    {
        // With timeScale at zero or less, nothing updates, so input, smoothing, shake and punch
        // all stay frozen.
        if (Time.timeScale <= 0f)
        {
            return;
        }

        // ポーズ中も動くように Time.unscaledDeltaTime を使う
        var dt = Time.unscaledDeltaTime;

        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        // 注視(視点固定)中はカメラをプレイヤーの入力で動かさない
        if (!isFocusLocked)
        {
            if (keyboard != null)
            {
                HandleKeyboard(keyboard, dt);
            }

            if (mouse != null)
            {
                HandleMouse(mouse);
            }
        }

        // The glide runs after input, and smoothing runs last, so this frame's targets are already
        // in the transform that gets drawn.
        UpdateGlide(dt);
        ApplySmoothed(dt);
    }

    // キー操作: R で元に戻す / WASD・矢印で移動 / Q・E で回り込み
    private void HandleKeyboard(Keyboard keyboard, float dt)
    {
        if (keyboard.rKey.wasPressedThisFrame)
        {
            // Only the targets reset here, so the camera eases back; returning early skips
            // movement and rotation on that frame.
            ResetToInitial(false);
            return;
        }

        var move = Vector2.zero;
        if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
        {
            move.y += 1f;
        }

        if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
        {
            move.y -= 1f;
        }

        if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
        {
            move.x += 1f;
        }

        if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
        {
            move.x -= 1f;
        }

        if (move != Vector2.zero)
        {
            // Normalizing stops diagonals from moving faster. Example: at a distance of 40 m the
            // factor is 2, so the pivot moves at 30 m/s.
            move.Normalize();
            var moved = keyMoveSpeed * DistanceFactor() * dt;
            MovePivot(move * moved);
            // カメラを動かした距離を知らせる
            GameEvents.RaisePlayerCameraMoved(moved);
        }

        var rotate = 0f;
        if (keyboard.qKey.isPressed)
        {
            rotate += 1f;
        }

        if (keyboard.eKey.isPressed)
        {
            rotate -= 1f;
        }

        // Q adds yaw and E subtracts it; yaw has no bound and can grow past 360.
        targetYaw += rotate * keyRotateSpeed * dt;
    }

    // マウス操作: ホイールでズーム / 右ドラッグで回転 / 中ドラッグで移動
    private void HandleMouse(Mouse mouse)
    {
        // UI の上にマウスがある時は、UI の操作を優先してカメラを動かさない
        var overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        var delta = mouse.delta.ReadValue();
        var scroll = mouse.scroll.ReadValue().y;

        // The small threshold ignores scroll noise. Example: at 20 m, one notch up with a step of
        // 0.1 gives 18 m.
        if (!overUi && Mathf.Abs(scroll) > 0.01f)
        {
            // 上回転で近づき、下回転で離れる(目盛りあたり 10% 変える)
            var factor = scroll > 0f ? 1f - zoomStepRatio : 1f + zoomStepRatio;
            targetDistance = LimitByHeight(Mathf.Clamp(targetDistance * factor, minDistance, maxDistance), targetPitch);
            // カメラのズームを知らせて、ユーザーがカメラを「自分で動かした」ことにする
            GameEvents.RaisePlayerCameraZoomed();
        }

        // 右ボタンドラッグでカメラの回転(左ボタンは倒したノッキーの回収・移動に使う)
        if (mouse.rightButton.isPressed && !overUi)
        {
            // 右へ動かすとカメラが右へ回る(注視点が左へ移る感覚)
            targetYaw += delta.x * dragRotateSpeed;
            // Moving the mouse up (positive delta.y) lowers the pitch toward a flatter view. The
            // distance is then limited again, because a deeper pitch lowers the allowed distance
            // under the height cap.
            targetPitch = Mathf.Clamp(targetPitch - delta.y * dragRotateSpeed, minPitch, maxPitch);
            targetDistance = LimitByHeight(targetDistance, targetPitch);
        }

        // 中ボタンドラッグでカメラの移動(注視点を動かし、カメラも一緒に移動する)
        if (mouse.middleButton.isPressed && !overUi)
        {
            // The delta is negated so the ground follows the cursor. It is in pixels per frame, so
            // it is not scaled by dt.
            var move = -delta * dragMoveSpeed * DistanceFactor();
            MovePivot(move);
            // カメラを動かした距離を知らせる
            if (move != Vector2.zero)
            {
                GameEvents.RaisePlayerCameraMoved(move.magnitude);
            }
        }
    }

    // 画面上の縦横を、カメラの向いている向きに合わせて注視点を動かす
    private void MovePivot(Vector2 move)
    {
        // Only yaw is used, so the pivot moves along the ground at any pitch, with move.y going
        // forward.
        var rotation = Quaternion.Euler(0f, targetYaw, 0f);
        var right = rotation * Vector3.right;
        var forward = rotation * Vector3.forward;
        targetPivot = ClampPivot(targetPivot + right * move.x + forward * move.y);
    }

    // 近いと細かく、遠いと大きく動かす補正(基準は距離20m。注視点が地上に出たため、基準を距離20m に戻した)
    private float DistanceFactor()
    {
        // Example: at 10 m the factor is 0.5, which halves key and drag speeds.
        return targetDistance / 20f;
    }

    // 注視点が動ける範囲(X・Z。Z はプレイエリアの外まで引いて眺められるよう少し広め)に収め、Y は地形の高さに置く
    private Vector3 ClampPivot(Vector3 pivot)
    {
        // Callers' Y is always replaced, either by the terrain height or, when none is found, by
        // groundHeight.
        pivot.x = Mathf.Clamp(pivot.x, minX, maxX);
        pivot.z = Mathf.Clamp(pivot.z, minZ, maxZ);
        pivot.y = MapTerrainHeight.TryGetSmoothHeight(pivot, out var height) ? height : groundHeight;
        return pivot;
    }

    // R キー・ポーズボタン: 目標値を初期値に戻す
    private void ResetToInitial(bool immediate)
    {
        targetPivot = initialPivot;
        targetYaw = initialYaw;
        targetPitch = initialPitch;
        targetDistance = initialDistance;
        // An immediate reset also copies the current values and applies them, which
        // InitializeFromTransform uses to avoid a visible ease-in.
        if (immediate)
        {
            currentPivot = targetPivot;
            currentYaw = targetYaw;
            currentPitch = targetPitch;
            currentDistance = targetDistance;
            ApplyTransform();
        }
    }

    // 減衰補間を使って表示値を目標値へ滑らかに近づける
    private void ApplySmoothed(float dt)
    {
        // Arrival is checked only on pivot and distance, within 0.2 m; yaw and pitch may still be
        // easing.
        if (isReturningFromFocus
            && Vector3.Distance(currentPivot, targetPivot) < 0.2f
            && Mathf.Abs(currentDistance - targetDistance) < 0.2f)
        {
            // 元のカメラへ滑らかに戻り終えたら、通常ロックと同じく入力を受け取る状態に戻す
            isReturningFromFocus = false;
        }

        // 視点固定中/復帰中はゆっくり追いつかせ、終わったらふだんの速さに戻す
        var sharpness = isFocusLocked || isReturningFromFocus ? focusSharpness : smoothSharpness;
        // Exponential decay keeps easing the same at any frame rate. Example: a sharpness of 12 at
        // dt 1/60 gives 1 − e^−0.2 ≈ 0.18 of the gap per frame.
        var percent = 1f - Mathf.Exp(-sharpness * dt);
        currentPivot = Vector3.Lerp(currentPivot, targetPivot, percent);
        // LerpAngle takes the short way round, which is needed because targetYaw keeps growing
        // with input.
        currentYaw = Mathf.LerpAngle(currentYaw, targetYaw, percent);
        currentPitch = Mathf.Lerp(currentPitch, targetPitch, percent);
        currentDistance = Mathf.Lerp(currentDistance, targetDistance, percent);
        // ポーズ中に減らす分を1フレームに溜めて、続く通常時間で一気に減らない
        if (shakeRemaining > 0f)
        {
            // The shake and punch timers run on unscaled time here, because Update passes unscaled
            // dt.
            shakeRemaining = Mathf.Max(0f, shakeRemaining - dt);
        }

        if (punchElapsed < punchDuration)
        {
            punchElapsed += dt;
        }

        ApplyTransform();
    }

    // 見下ろす向き: yaw で水平に回し、pitch で見下ろす角度をつける
    private void ApplyTransform()
    {
        var rotation = Quaternion.Euler(currentPitch, currentYaw, 0f);
        // The distance is limited again here because the current pitch can differ from the target
        // pitch while easing. The lift uses that limited distance, before the punch.
        var distance = LimitByHeight(currentDistance, currentPitch);
        var pivot = currentPivot + Vector3.up * CloseLookLift(distance);
        var punch = PunchAmount();
        if (punch > 0f)
        {
            // Example: a punchRatio of 0.5 at the peak (punch 1) halves the distance, and with a
            // share of 0.3 the pivot moves 30% of the flat offset toward the punch point.
            distance *= 1f - punchRatio * punch;
            var pivotBias = punchPoint - currentPivot;
            pivotBias.y = 0f;
            pivot += pivotBias * (punchPivotShare * punch);
        }
        var position = pivot - rotation * Vector3.forward * distance;
        // カメラが実際の地面より下に入らないようにする
        if (MapTerrainHeight.TryGetHeight(position, out var terrainHeight))
        {
            // This only raises the camera, keeping it terrainClearance above the ground under it.
            position.y = Mathf.Max(position.y, terrainHeight + terrainClearance);
        }

        // The shake is added after the terrain check and moves only the position; the rotation
        // stays unshaken.
        transform.SetPositionAndRotation(position + ShakeOffset(rotation), rotation);
    }

    // 高さの上限があるので、見下ろす角度が深いほど、カメラを近づけられる限界がある。見下ろす向きにした時に上限の高さへぶつからない距離に制限する
    private float LimitByHeight(float distance, float pitch)
    {
        if (maxHeight <= 0f)
        {
            return distance;
        }

        // Keeping the sine at 0.05 or more keeps the division finite near a pitch of 0. Example:
        // with maxHeight 10, ground 0 and pitch 30°, the allowed distance is 20 m, never below
        // minDistance.
        var floor = Mathf.Max(0.05f, Mathf.Sin(pitch * Mathf.Deg2Rad));
        var allowed = Mathf.Max(minDistance, (maxHeight - groundHeight) / floor);
        return Mathf.Min(distance, allowed);
    }

    // 近づき始めるところから止まるまで、見る点の高さが地面−0m から closeLookHeight まで直線で持ち上がる
    private float CloseLookLift(float distance)
    {
        // The lift is off when there is no height or the start is not beyond minDistance, which
        // would leave InverseLerp without a range.
        if (closeLookHeight <= 0f || closeLookStartDistance <= minDistance)
        {
            return 0f;
        }

        // InverseLerp clamps the ratio. Example: with a start of 12, a min of 8 and a distance of
        // 10, the ratio is 0.5, giving half of closeLookHeight.
        var ratio = Mathf.InverseLerp(closeLookStartDistance, minDistance, distance);
        return closeLookHeight * ratio;
    }

    // 揺れの位置のずれ。Perlin で決まる(カメラの向きに沿った画面の横・縦)ので、乱数を使わない
    private Vector3 ShakeOffset(Quaternion rotation)
    {
        if (shakeRemaining <= 0f || shakeDuration <= 0f)
        {
            return Vector3.zero;
        }

        // The fade is squared below, so the shake dies off faster than its linear timer.
        var fade = shakeRemaining / shakeDuration;
        var time = Time.unscaledTime * shakeFrequency;
        // The noise is moved to −1..1, and x and y sample different fixed rows so they don't move
        // together. The offset lies in the camera's right–up plane.
        var x = (Mathf.PerlinNoise(time, 0.37f) - 0.5f) * 2f;
        var y = (Mathf.PerlinNoise(0.71f, time) - 0.5f) * 2f;
        return rotation * new Vector3(x, y, 0f) * (shakeStrength * fade * fade);
    }

    // 近寄りの増減量(0..1)。0 から 1、また 0 へ。時間が経ったらずっと 0
    private float PunchAmount()
    {
        if (punchDuration <= 0f || punchElapsed >= punchDuration)
        {
            return 0f;
        }

        // Half a sine wave, so the punch peaks at 1 halfway through and returns to 0 at the end.
        return Mathf.Sin(Mathf.Clamp01(punchElapsed / punchDuration) * Mathf.PI);
    }

    // -180〜180 度の表記に直す
    private static float NormalizeAngle(float angle)
    {
        // Example: 350 becomes −10; values up to 180 are unchanged.
        return angle > 180f ? angle - 360f : angle;
    }
}
