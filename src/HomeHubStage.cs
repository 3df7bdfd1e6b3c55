/*
 * Draws a backdrop room, placed far from the world origin, into a RenderTexture through a camera
 * of its own. Open builds the room, camera, cast and texture the first time through EnsureBuilt,
 * then shows the room, pushes its ambient lighting and notifies the cast; Close reverses this but
 * keeps what was built. While the camera is enabled, Update resizes the texture when the target
 * size changes, advances the sway clock and focus blend, and calls ApplyCamera. ApplyCamera layers
 * base pose, sway and push, then the focus blend, then the shake rotation. The camera renders only
 * while the stage is open and not paused.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// ハブ画面の背景に映す、司令部の部屋。
///
/// どこにもない場所に建てた背景専用の部屋を専用のカメラで映し、その絵を
/// 画面いっぱいに敷くだけ。
/// カメラはゆっくり首を振り、寄り(SetFocus)と揺れ(StartShake)を上から足す。
/// </summary>
public class HomeHubStage : MonoBehaviour
{
    /// <summary>
    /// Awake moves the stage here; cameraPosition and cameraTarget are local to this transform and
    /// are converted with TransformPoint.
    /// </summary>
    private static readonly Vector3 StagePosition = new Vector3(-5000f, -500f, 5000f);

    [Header("部屋")]
    [Tooltip("背景にする部屋のプレハブ(ストーリーの司令部 StoryBackdrop_CIC)")]
    [SerializeField] private GameObject roomPrefab;

    [Header("カメラ(仮置き。部屋の原点から。m・度)")]
    [Tooltip("カメラの位置。司令官の通路(z が 1.1 より手前、床の高さ 0)の上、目の高さくらい")]
    [SerializeField] private Vector3 cameraPosition = new Vector3(-0.5f, 1.75f, -2.9f);

    [Tooltip("カメラが向く点。作戦卓の地球(1.7, 1.3, 7.6)の少し下を見ると、地球が画面の真ん中より少し右上に入る")]
    [SerializeField] private Vector3 cameraTarget = new Vector3(1.5f, 0.9f, 7.6f);

    [Tooltip("画角(縦・度)")]
    [SerializeField] private float fieldOfView = 44f;

    [Tooltip("描く遠さ(m)。部屋より少し遠くまで")]
    [SerializeField] private float farClip = 40f;

    [Header("揺れ(仮置き。0 なら止まった絵)")]
    [Tooltip("左右に首を振る大きさ(度)")]
    [SerializeField, Min(0f)] private float swayYaw = 1.2f;

    [Tooltip("上下に首を振る大きさ(度)")]
    [SerializeField, Min(0f)] private float swayPitch = 0.4f;

    [Tooltip("首を振る往復の時間(秒)")]
    [SerializeField, Min(0.1f)] private float swayPeriod = 16f;

    [Tooltip("前へ寄って戻る距離(m)")]
    [SerializeField, Min(0f)] private float pushDistance = 0.15f;

    [Tooltip("寄って戻る往復の時間(秒)")]
    [SerializeField, Min(0.1f)] private float pushPeriod = 26f;

    private Camera stageCamera;
    private RenderTexture texture;
    private GameObject room;
    private HomeHubCast cast;
    private bool isOpen;
    private bool isPaused;
    private float swayTime;
    private Transform focusTarget;
    private float focusLookDown;
    private float focusFieldOfView;
    private float focusDuration = 1f;
    private float focusBlend;
    private bool focusActive;

    /// <summary>
    /// 描いた絵。開く前・壊す時は null。
    /// </summary>
    public RenderTexture Texture => texture;

    /// <summary>
    /// ハブに出している間は true。
    /// </summary>
    public bool IsOpen => isOpen;

    /// <summary>
    /// ハブにいる機能の立ち絵。開く前は null。
    /// </summary>
    public HomeHubCast Cast => cast;

    /// <summary>
    /// 絵を撮っているカメラ(開く前は null)。
    /// </summary>
    public Camera StageCamera => stageCamera;

    private void Awake()
    {
        transform.position = StagePosition;
        transform.rotation = Quaternion.identity;
    }

    private void OnEnable()
    {
        QualitySettings.activeQualityLevelChanged += HandleQualityChanged;
    }

    private void OnDisable()
    {
        QualitySettings.activeQualityLevelChanged -= HandleQualityChanged;
    }

    private void HandleQualityChanged(int previousLevel, int currentLevel)
    {
        ApplyQuality();
    }

    private void OnDestroy()
    {
        // The ambient override is popped even if the stage is already closed, and the camera is
        // detached from the texture before the texture is released.
        RestoreAmbient();

        if (stageCamera != null)
        {
            stageCamera.targetTexture = null;
        }

        if (texture != null)
        {
            texture.Release();
            Destroy(texture);
            texture = null;
        }
    }

    /// <summary>
    /// 部屋を出して描き始める(1回目だけ部屋を建てる)。
    /// </summary>
    public void Open()
    {
        // Open has no effect while already open.
        if (isOpen)
        {
            return;
        }

        if (!EnsureBuilt())
        {
            // Without a room prefab the stage stays closed and Texture stays null.
            return;
        }

        isOpen = true;
        room.SetActive(true);
        // A pause set before opening is kept, so the room can open without rendering.
        stageCamera.enabled = !isPaused;
        // At time 0 the push, yaw and pitch terms are all 0, so the camera starts at its unswayed
        // pose, plus any focus blend.
        ApplyCamera(0f);

        // 部屋の環境光に差し替える(閉じる時に戻す)。
        ApplyAmbient(room.GetComponent<StoryBackdropLighting>());

        cast.HandleOpened();

        LoadTimer.Mark("ハブを開いた(立つ子のモデルまで)");
    }

    /// <summary>
    /// 隠して描くのを止める(絵は次の時に取っておく)。
    /// </summary>
    public void Close()
    {
        if (!isOpen)
        {
            return;
        }

        isOpen = false;
        if (room != null)
        {
            room.SetActive(false);
        }

        if (cast != null)
        {
            cast.HandleClosed();
        }

        if (stageCamera != null)
        {
            stageCamera.enabled = false;
        }

        // Pops the override that this instance pushed in Open.
        RestoreAmbient();
    }

    /// <summary>
    /// 上に別の画面を開いている間に、カメラを止める・動かすのに使う。
    /// </summary>
    /// <param name="paused">止めるなら true</param>
    public void SetPaused(bool paused)
    {
        isPaused = paused;
        if (stageCamera != null)
        {
            // Before the stage is built only the flag is stored, and Open reads it.
            stageCamera.enabled = isOpen && !paused;
        }
    }

    private void Update()
    {
        // While the camera is disabled (closed or paused), sway, focus and shake all stop
        // advancing.
        if (stageCamera == null || !stageCamera.enabled)
        {
            return;
        }

        // The texture is rebuilt when the screen size or quality level changes the target size.
        if (texture != null && (texture.width != TargetWidth || texture.height != TargetHeight))
        {
            CreateTexture();
        }

        // swayTime is never reset, so reopening resumes the sway where it stopped.
        swayTime += Time.unscaledDeltaTime;
        StepFocus();
        ApplyCamera(swayTime);
    }

    /// <summary>
    /// カメラをここに置いて向ける。
    /// </summary>
    /// <param name="time">揺れの時間(秒)</param>
    private void ApplyCamera(float time)
    {
        if (stageCamera == null)
        {
            return;
        }

        // 0.5 × (1 − cos) runs from 0 up to pushDistance and back: with 0.15 m and 26 s, the
        // camera is 0.15 m forward at 13 s.
        var push = pushDistance * 0.5f * (1f - Mathf.Cos(time * Mathf.PI * 2f / pushPeriod));
        var yaw = swayYaw * Mathf.Sin(time * Mathf.PI * 2f / swayPeriod);
        // Pitch cycles in 0.7 of the yaw period (11.2 s against 16 s), so the combined motion
        // repeats only every 112 s.
        var pitch = swayPitch * Mathf.Sin(time * Mathf.PI * 2f / (swayPeriod * 0.7f));

        var origin = transform.TransformPoint(cameraPosition);
        var direction = (transform.TransformPoint(cameraTarget) - origin).normalized;

        // Sway is applied in the camera's own frame after it looks at the target.
        var rotation = Quaternion.LookRotation(direction)
            * Quaternion.Euler(pitch, yaw, 0f);
        var position = origin + direction * push;

        var targetFieldOfView = fieldOfView;
        if (focusBlend > 0f && focusTarget != null)
        {
            // SmoothStep eases the linear blend so the zoom starts and ends gently.
            var amount = Mathf.SmoothStep(0f, 1f, focusBlend);

            // 寄り切った時に、対象から下へずらした点が画面の真ん中へ来る向き。
            var lookAt = focusTarget.position + Vector3.down * focusLookDown;
            var focusRotation = Quaternion.LookRotation((lookAt - origin).normalized);

            // Fully focused, the push is cancelled and the camera sits at the unpushed origin.
            position = Vector3.Lerp(position, origin, amount);
            rotation = Quaternion.Slerp(rotation, focusRotation, amount);
            targetFieldOfView = Mathf.Lerp(targetFieldOfView, focusFieldOfView, amount);
        }

        // Shake is applied last, so it also shakes a focused view.
        rotation *= GetShakeRotation();
        stageCamera.transform.SetPositionAndRotation(position, rotation);
        stageCamera.fieldOfView = targetFieldOfView;
    }

    /// <summary>
    /// 操作台を使う間の寄り。見る先は対象の位置から下へずらした点で、
    /// 画角を狭めながら duration かけて寄る。
    /// </summary>
    /// <param name="target">中心に置く相手</param>
    /// <param name="lookDown">見る先を下へずらす量(m)</param>
    /// <param name="fov">寄り切った時の画角(小さいほど大きく映る)</param>
    /// <param name="duration">寄る・戻る速さ(秒)</param>
    public void SetFocus(Transform target, float lookDown, float fov, float duration)
    {
        focusTarget = target;
        focusActive = target != null;
        focusLookDown = lookDown;
        focusFieldOfView = fov;
        // The minimum keeps the per-second step in StepFocus finite.
        focusDuration = Mathf.Max(0.05f, duration);
    }

    /// <summary>
    /// 寄る途中を飛ばして、すぐに寄り切った(寄る先がなければ引ききった)状態にする。
    /// </summary>
    public void SnapFocusForTool()
    {
        // Position and direction are recomputed with sway time 0.
        focusBlend = focusActive ? 1f : 0f;
        ApplyCamera(0f);
    }

    /// <summary>
    /// 寄るのを止めて引く。immediate なら直ちに戻す(ハブから出る時に使う)。
    /// </summary>
    public void ClearFocus(bool immediate = false)
    {
        // A gradual clear keeps focusTarget so StepFocus can blend back toward it; StepFocus drops
        // the target once the blend reaches 0.
        focusActive = false;
        if (immediate)
        {
            focusBlend = 0f;
            focusTarget = null;
        }
    }

    /// <summary>
    /// 引いた時のカメラの位置から向く先の方へ離した、床の上の置き場所と、
    /// そこに置いた物がカメラの方を向く向き(Euler.y)。
    /// </summary>
    /// <param name="distance">引いた時のカメラの位置から、向く先の方へ離す量(m)</param>
    /// <param name="localPosition">(出力)置き場所(この部屋の中での位置。床の高さ 0)</param>
    /// <param name="yaw">(出力)置いた物がカメラの方を向く向き(Euler.y。度)</param>
    public void GetCloseUpSpot(float distance, out Vector3 localPosition, out float yaw)
    {
        var look = cameraTarget - cameraPosition;
        look.y = 0f;
        // The direction is flattened to the floor; if the target lies almost straight above or
        // below the camera, forward is used instead.
        look = look.sqrMagnitude > 0.0001f ? look.normalized : Vector3.forward;

        // 床の高さで、カメラの真下から向く先の方へ離す。
        localPosition = new Vector3(cameraPosition.x, 0f, cameraPosition.z) + look * distance;

        // 局所の前(0,0,1)をカメラの方へ向ける Euler の y。
        yaw = Mathf.Atan2(-look.x, -look.z) * Mathf.Rad2Deg;
    }

    private void StepFocus()
    {
        // Blending in needs both an active focus and a live target; anything else blends out.
        var target = focusActive && focusTarget != null ? 1f : 0f;
        // The blend moves 1/focusDuration per second, so a 0.5 s duration zooms fully in 0.5 s.
        focusBlend = Mathf.MoveTowards(focusBlend, target, Time.unscaledDeltaTime / focusDuration);
        if (focusBlend <= 0f && !focusActive)
        {
            focusTarget = null;
        }
    }

    // 揺れの強さ。一瞬の大きい揺れ(joltAngle)と、止めるまで続く震え(trembleAngle)。
    private float joltAngle = 0f;
    /// <summary>
    /// joltTime keeps the full length of the jolt so the remaining fraction can be computed.
    /// </summary>
    private float joltTime = 0f;
    private float joltLeft = 0f;
    private float trembleAngle = 0f;
    private float shakeTime = 0f;

    private const float JoltFrequency = 22f;   // 大きな揺れは速くブレさせる
    private const float TrembleFrequency = 7f; // 震えはゆっくり刻む
    private const float ShakeRollScale = 0.5f; // ロールは弱く

    /// <summary>
    /// カメラを震わせる。jolt は一瞬の大きい揺れ(度)、
    /// tremble は止めるまで続く震え(度)。それぞれ別々に加える。
    /// </summary>
    /// <param name="jolt">大きい揺れの幅(度)</param>
    /// <param name="joltDuration">大きい揺れが消えるまでの時間(秒)</param>
    /// <param name="tremble">震えの幅(度)</param>
    public void StartShake(float jolt, float joltDuration, float tremble)
    {
        // Each call replaces both the jolt and the tremble instead of adding to them.
        joltAngle = jolt;
        // The minimum keeps the division in GetShakeRotation away from 0.
        joltTime = Mathf.Max(0.05f, joltDuration);
        joltLeft = joltTime;
        trembleAngle = tremble;
    }

    /// <summary>
    /// 揺れを止める。
    /// </summary>
    public void StopShake()
    {
        joltLeft = 0f;
        trembleAngle = 0f;
    }

    private Quaternion GetShakeRotation()
    {
        // While idle, shakeTime does not advance.
        if (joltLeft <= 0f && trembleAngle <= 0f)
        {
            return Quaternion.identity;
        }

        // The shake clock and jolt countdown advance on every call, using the frame's delta.
        shakeTime += Time.unscaledDeltaTime;
        joltLeft = Mathf.Max(0f, joltLeft - Time.unscaledDeltaTime);

        // 大きい揺れは時間とともに弱まり、震えは止めるまで続く。
        // 左右・上下・ロールをそれぞれ別のノイズで揺らす。
        var easedJolt = joltAngle * joltLeft / joltTime;
        // The jolt fades linearly: 2° over 0.5 s is 1° after 0.25 s. Each axis reads a different
        // Perlin row (seed) so the axes move independently.
        var yawAngle = easedJolt * Noise(shakeTime * JoltFrequency, 0.1f)
            + trembleAngle * Noise(shakeTime * TrembleFrequency, 3.7f);
        var pitchAngle = easedJolt * Noise(shakeTime * JoltFrequency, 7.3f)
            + trembleAngle * Noise(shakeTime * TrembleFrequency, 11.9f);
        var rollAngle = (easedJolt * Noise(shakeTime * JoltFrequency, 15.2f)
            + trembleAngle * Noise(shakeTime * TrembleFrequency, 19.4f)) * ShakeRollScale;

        return Quaternion.Euler(pitchAngle, yawAngle, rollAngle);
    }

    private static float Noise(float time, float seed)
    {
        // Moves Perlin's roughly 0..1 output to about −1..1, centred on no rotation.
        return Mathf.PerlinNoise(time, seed) * 2f - 1f;
    }

    /// <summary>
    /// Recomputed on each access from the current screen size and quality level.
    /// </summary>
    private static int TargetWidth => BackdropRenderQuality.ScaledSize(Screen.width, BackdropRenderQuality.Current());

    private static int TargetHeight => BackdropRenderQuality.ScaledSize(Screen.height, BackdropRenderQuality.Current());

    private bool EnsureBuilt()
    {
        // Once built, later calls only report success.
        if (room != null && stageCamera != null)
        {
            return true;
        }

        if (roomPrefab == null)
        {
            Debug.LogWarning("[ハブの背景] 部屋のプレハブ(Room Prefab)がありません。Tools → Defense → UI → ホームのハブを作り直す を実行してください。", this);
            return false;
        }

        LoadTimer.Mark("ハブの部屋(CIC)を作る前");
        // Parented with local zero, so the room's origin is the stage position.
        room = Instantiate(roomPrefab, transform, false);
        LoadTimer.Mark("ハブの部屋(CIC)を作った");
        room.name = "Room";
        room.transform.localPosition = Vector3.zero;
        room.transform.localRotation = Quaternion.identity;
        cast = gameObject.AddComponent<HomeHubCast>();
        cast.Setup(transform);

        var cameraObject = new GameObject("HubCamera");
        cameraObject.transform.SetParent(transform, false);
        stageCamera = cameraObject.AddComponent<Camera>();
        stageCamera.clearFlags = CameraClearFlags.SolidColor;
        stageCamera.backgroundColor = Color.black;
        stageCamera.nearClipPlane = 0.05f;
        stageCamera.farClipPlane = farClip;
        // Low depth so this camera renders before cameras with a higher depth.
        stageCamera.depth = -10f;
        cast.SetViewer(cameraObject.transform);

        // Passing true also counts Volumes on inactive children.
        var hasVolume = room.GetComponentInChildren<Volume>(true) != null;
        StageCameraPost.Apply(stageCamera, hasVolume);
        // ApplyQuality needs both the camera and the room, so it runs after both exist.
        ApplyQuality();

        // Created after the camera exists so it is assigned as the camera's target here.
        CreateTexture();
        return true;
    }

    private void ApplyQuality()
    {
        if (stageCamera == null || room == null)
        {
            return;
        }

        var level = BackdropRenderQuality.Current();
        BackdropRenderQuality.ApplyToCamera(stageCamera, level);
        // The null-conditional skips Apply when Ensure returns null.
        BackdropQualityVolume.Ensure(room)?.Apply(level, true);
    }

    private void CreateTexture()
    {
        if (texture != null)
        {
            // The camera is detached before the old texture is released and destroyed.
            if (stageCamera != null)
            {
                stageCamera.targetTexture = null;
            }

            texture.Release();
            Destroy(texture);
        }

        // The third argument asks for a 24-bit depth buffer.
        texture = new RenderTexture(TargetWidth, TargetHeight, 24)
        {
            name = "HomeHubTexture",
        };
        texture.Create();

        if (stageCamera != null)
        {
            stageCamera.targetTexture = texture;
        }

        // Listeners are told about each new texture so they can switch to it.
        GameEvents.RaiseHomeHubTextureChanged(texture);
    }

    private void ApplyAmbient(StoryBackdropLighting lighting)
    {
        if (lighting == null)
        {
            // With no lighting component on the room, no override is pushed.
            return;
        }

        AmbientOverride.Push(this, lighting.AmbientColor, lighting.SkyReflection);
    }

    private void RestoreAmbient()
    {
        AmbientOverride.Pop(this);
    }
}
