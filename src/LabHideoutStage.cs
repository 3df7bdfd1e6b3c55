/*
 * Builds a lab room from the catalog's prefab far from the play area, films it with its own camera
 * into a screen-sized RenderTexture, and lets UI code pick, highlight and frame facility stations
 * in that picture. Open and Close are counted: the first Open builds the room and camera if
 * needed, shows them, applies facility levels, pushes the room's ambient light and acquires the
 * main-camera blanker, and the last Close undoes each of these. Camera moves only set from/to
 * targets; Update eases toward them in unscaled time, then layers a kick, a smoothed drag look and
 * an off-centre projection on top. Facility upgrade events refresh the matching station and, while
 * the room is visible, play effects and a kick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// ラボの部屋をシーンの遠くに置き、それをカメラで撮り、RenderTexture に書き出す。
/// </summary>
public class LabHideoutStage : MonoBehaviour
{
    [Header("データ")]
    [Tooltip("ラボの施設の一覧(部屋のプレハブと、施設のレベルを読むため)")]
    [SerializeField] FacilityCatalog catalog;

    [Header("カメラ(仮置き)")]
    [Tooltip("全体を見渡す時のカメラの位置(部屋の原点から)")]
    [SerializeField] Vector3 overviewPosition = new Vector3(0.2f, 2.6f, -3.2f);
    [Tooltip("全体を見渡す時にカメラが向く点")]
    [SerializeField] Vector3 overviewTarget = new Vector3(0f, 1.3f, 6.5f);
    [Tooltip("全体を見渡す時の画角(縦・度)")]
    [SerializeField] float overviewFieldOfView = 54f;
    [Tooltip("施設に寄った時の画角(縦・度)")]
    [SerializeField] float focusFieldOfView = 38f;
    [Tooltip("カメラが動く時間(秒)")]
    [SerializeField] float moveTime = 0.6f;
    [Tooltip("描く遠さ(m)。部屋より少し遠くまで(【LX-6】ハンガーは手前から奥まで約 92m)")]
    [SerializeField] float farClip = 110f;

    [Header("【HD-2】強化した時のカメラの揺れ(仮置き)")]
    [Tooltip("前へ押し込む距離(m)。0 なら揺らさない")]
    [SerializeField, Min(0f)] float kickDistance = 0.12f;
    [Tooltip("押し込んで戻るまでの時間(秒)")]
    [SerializeField, Min(0.05f)] float kickDuration = 0.45f;

    [Header("【LX-6d】ドラッグで見回す(仮置き)")]
    [Tooltip("画面の高さの分だけドラッグした時に、カメラが回る角度(度)")]
    [SerializeField, Min(0f)] float lookDegreesPerScreen = 70f;
    [Tooltip("左右に向けられる角度の上限(度。本来の向きから)")]
    [SerializeField, Range(0f, 89f)] float maxLookYaw = 40f;
    [Tooltip("上下に向けられる角度の上限(度。本来の向きから)")]
    [SerializeField, Range(0f, 80f)] float maxLookPitch = 25f;
    [Tooltip("ドラッグに追いつくまでの時間(秒)。少し遅らせて、カメラを手で持って回したような重さを出す")]
    [SerializeField, Min(0.01f)] float lookSmoothTime = 0.08f;

    // 部屋を置く、シーンの遠くの位置
    static readonly Vector3 StagePosition = new Vector3(5000f, -500f, -5000f);

    // 施設ID → 部品
    readonly Dictionary<string, LabStationView> stations = new Dictionary<string, LabStationView>();
    /// <summary>
    /// Filled in EnsureBuilt with the first view found for each LabRoom.
    /// </summary>
    readonly Dictionary<LabRoom, LabRoomView> rooms = new Dictionary<LabRoom, LabRoomView>();
    /// <summary>
    /// Camera pose before the look and kick are layered on; MoveTo sets it directly or Update eases
    /// it.
    /// </summary>
    Quaternion baseRotation = Quaternion.identity;

    Camera stageCamera;
    RenderTexture texture;
    GameObject room;
    LabUpgradeFx upgradeFx;
    /// <summary>
    /// Number of Open calls not yet matched by Close; Close never lets it drop below zero.
    /// </summary>
    int openCount;
    LabStationView hoveredStation;

    public RenderTexture Texture => texture;
    public bool IsOpen => openCount > 0;

    void Awake()
    {
        // The room is instantiated at local zero under this transform, so this places it at
        // StagePosition.
        transform.position = StagePosition;
        transform.rotation = Quaternion.identity;
    }

    void OnEnable()
    {
        // Each subscription is removed in OnDisable, so events reach this only while it is
        // enabled.
        GameEvents.OnFacilityUpgraded += HandleFacilityUpgraded;
        QualitySettings.activeQualityLevelChanged += HandleQualityChanged;
    }

    void OnDisable()
    {
        GameEvents.OnFacilityUpgraded -= HandleFacilityUpgraded;
        QualitySettings.activeQualityLevelChanged -= HandleQualityChanged;
    }

    void HandleQualityChanged(int previousLevel, int currentLevel)
    {
        ApplyQuality();
    }

    public void ApplyQuality()
    {
        // Before EnsureBuilt there is nothing to configure; EnsureBuilt calls this again once the
        // camera and room exist.
        if (stageCamera == null || room == null)
        {
            return;
        }
        BackdropQualityLevel level = BackdropRenderQuality.Current();
        BackdropRenderQuality.ApplyToCamera(stageCamera, level);
        BackdropQualityVolume.Ensure(room)?.Apply(level, false);
    }

    // 表が開く時・閉じる時
    public void Open()
    {
        // Only the first of nested Opens does any work; later ones only add to the count.
        openCount++;
        if (openCount > 1)
        {
            return;
        }
        // If the prefab is missing, nothing is shown and the blanker is not acquired.
        if (!EnsureBuilt())
        {
            return;
        }
        room.SetActive(true);
        stageCamera.enabled = true;

        // HandleFacilityUpgraded only reaches stations that already exist, so this brings every
        // station to its current level when the room is shown.
        ApplyLevels();
        ApplyAmbient(room.GetComponent<StoryBackdropLighting>());
        MainCameraBlanker.Acquire();
        // Records the Acquire so StopBlanking releases exactly once.
        blanking = true;
    }

    public void Close()
    {
        openCount = Mathf.Max(0, openCount - 1);
        if (openCount > 0)
        {
            return;
        }
        // Clearing the hover and snapping the look back means the next Open starts with no
        // highlight and the base view.
        SetHovered(null);
        ResetLook(true);
        if (room != null)
        {
            room.SetActive(false);
        }
        if (stageCamera != null)
        {
            stageCamera.enabled = false;
        }
        RestoreAmbient();
        StopBlanking();
    }

    void StopBlanking()
    {
        // Guarded by the flag, so calls from both Close and OnDestroy release the blanker at most
        // once.
        if (blanking)
        {
            blanking = false;
            MainCameraBlanker.Release();
        }
    }

    /// <summary>部屋の絵の上の点から、施設をひとつ引く</summary>
    public bool TryPickStation(Vector2 viewport, out string facilityId)
    {
        facilityId = null;
        // The viewport point is in 0..1 picture coordinates. Points outside it, or a hidden
        // camera, pick nothing.
        if (stageCamera == null || !stageCamera.enabled
            || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
        {
            return false;
        }
        Ray ray = stageCamera.ViewportPointToRay(new Vector3(viewport.x, viewport.y, 0f));
        // -5 は Ignore Raycast 層(2)以外のすべての層
        if (!Physics.Raycast(ray, out RaycastHit hit, farClip, -5, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        // Searching parents lets a hit on any child collider count for its station. A station
        // outside currentRoom is rejected even when the ray reaches it.
        LabStationView station = hit.collider.GetComponentInParent<LabStationView>();
        if (station == null || string.IsNullOrEmpty(station.FacilityId) || GetStationRoom(station) != currentRoom)
        {
            return false;
        }
        facilityId = station.FacilityId;
        return true;
    }

    /// <summary>指している施設を強調する</summary>
    public void SetHovered(string facilityId)
    {
        // A null or unknown id gives a null station, which clears the current highlight.
        TryGetStation(facilityId, out LabStationView station);
        // Prevents turning the same station off and on again.
        if (hoveredStation == station)
        {
            return;
        }
        if (hoveredStation != null)
        {
            hoveredStation.SetHovered(false);
        }
        hoveredStation = station;
        if (hoveredStation != null)
        {
            hoveredStation.SetHovered(true);
        }
    }

    // --- カメラ -------------------------------------------------------

    public LabRoom CurrentRoom => currentRoom;
    /// <summary>
    /// Holds the enum's default value until SetRoom or LookAtStation sets it.
    /// </summary>
    LabRoom currentRoom;

    /// <summary>部屋を移り、その部屋の全体を見渡す</summary>
    public void SetRoom(LabRoom room, bool immediate = false)
    {
        // Must be set first because LookOverview reads currentRoom.
        currentRoom = room;
        LookOverview(immediate);
    }

    /// <summary>今いる部屋の全体を見渡す</summary>
    public void LookOverview(bool immediate = false)
    {
        Transform origin = transform;
        // If the room has no view, the stage's own transform is used as the origin.
        if (rooms.TryGetValue(currentRoom, out LabRoomView currentView) && currentView != null)
        {
            // 部屋に見渡す位置があればそこへ
            if (currentView.OverviewSpot != null)
            {
                MoveTo(currentView.OverviewSpot.position, currentView.OverviewSpot.rotation, overviewFieldOfView, immediate);
                return;
            }
            origin = currentView.transform;
        }
        Vector3 pos = origin.TransformPoint(overviewPosition);
        // With the defaults, the direction is (-0.2, -1.1, 9.7) in origin space, so the camera
        // looks forward and slightly down.
        Quaternion rot = Quaternion.LookRotation(origin.TransformPoint(overviewTarget) - pos);
        MoveTo(pos, rot, overviewFieldOfView, immediate);
    }

    /// <summary>施設に寄る(見つからなければ全体を見渡す)</summary>
    public void LookAtStation(string facilityId, bool immediate = false)
    {
        if (!TryGetStation(facilityId, out LabStationView station) || station.CameraSpot == null)
        {
            LookOverview(immediate);
            return;
        }
        // Keeps currentRoom on the station's room, so later picks and tag positions are tested
        // against the room being shown.
        currentRoom = GetStationRoom(station);
        MoveTo(station.CameraSpot.position, station.CameraSpot.rotation, focusFieldOfView, immediate);
    }

    /// <summary>この部屋があるか</summary>
    public bool HasRoom(LabRoom room)
    {
        // Empty until EnsureBuilt has run, so this is false before the first Open.
        return rooms.ContainsKey(room);
    }

    /// <summary>
    /// 今いる部屋の施設の頭上の点を、カメラの絵の中の位置(0〜1)で返す。カメラの後ろにあれば false
    /// </summary>
    public bool TryGetTagViewport(string facilityId, out Vector2 viewport)
    {
        viewport = Vector2.zero;
        if (stageCamera == null || !stageCamera.enabled
            || !TryGetStation(facilityId, out LabStationView station)
            || GetStationRoom(station) != currentRoom)
        {
            return false;
        }
        Vector3 point = stageCamera.WorldToViewportPoint(station.TagAnchor.position);
        // z <= 0 means the anchor is behind the camera. x and y can still fall outside 0..1 when
        // the anchor is in front but off-screen.
        if (point.z <= 0f)
        {
            return false;
        }
        viewport = new Vector2(point.x, point.y);
        return true;
    }

    public bool TryGetStation(string facilityId, out LabStationView station)
    {
        station = null;
        // The final check also rejects a view that Unity has destroyed.
        return !string.IsNullOrEmpty(facilityId) && stations.TryGetValue(facilityId, out station) && station != null;
    }

    static LabRoom GetStationRoom(LabStationView station)
    {
        LabRoomView room = station != null ? station.GetComponentInParent<LabRoomView>() : null;
        // A station with no LabRoomView above it counts as being in Maintenance.
        return room != null ? room.Room : LabRoom.Maintenance;
    }

    void Update()
    {
        if (stageCamera == null || !stageCamera.enabled)
        {
            return;
        }
        // Target size follows both the screen and the quality scale, so it is checked every frame
        // while the camera runs.
        if (texture != null && (texture.width != TargetWidth || texture.height != TargetHeight))
        {
            // 解像度が変わったら描き出し先を作り直す
            CreateTexture();
        }

        if (moveProgress < 1f)
        {
            // Progress rises from 0 to 1 over moveTime in unscaled time, so moves still play when
            // time is paused. SmoothStep eases the start and end.
            moveProgress = Mathf.Min(1f, moveProgress + Time.unscaledDeltaTime / Mathf.Max(0.01f, moveTime));
            float eased = Mathf.SmoothStep(0f, 1f, moveProgress);
            basePosition = Vector3.Lerp(fromPosition, toPosition, eased);
            baseRotation = Quaternion.Slerp(fromRotation, toRotation, eased);
            stageCamera.fieldOfView = Mathf.Lerp(fromFov, toFov, eased);
        }

        // 強化した時の揺れ
        Vector3 kickOffset = Vector3.zero;
        if (kickTimer > 0f)
        {
            kickTimer = Mathf.Max(0f, kickTimer - Time.unscaledDeltaTime);
            // k runs from 0 to 1 as the timer counts down. Example: at k = 0.5 the forward push
            // equals kickDistance, and the vertical term is 0.25 × kickDistance × sin(2.5π) × 0.5
            // = 0.125 × kickDistance.
            float k = 1f - kickTimer / kickDuration;
            kickOffset = baseRotation * Vector3.forward * (kickDistance * Mathf.Sin(k * Mathf.PI))
                       + Vector3.up * (kickDistance * 0.25f * Mathf.Sin(k * Mathf.PI * 5f) * (1f - k));
        }

        // ドラッグで見回す。目標角へ少し遅らせて近づけて、手で持って回したような重さを出す
        look = Vector2.SmoothDamp(look, lookTarget, ref lookVelocity, lookSmoothTime, Mathf.Infinity, Time.unscaledDeltaTime);
        // Yaw turns about world up before the base rotation, and pitch turns about the camera's
        // own right axis after it, so the horizon stays level. A positive look.y turns the view
        // upward.
        Quaternion lookRotation = Quaternion.AngleAxis(look.x, Vector3.up) * baseRotation * Quaternion.AngleAxis(-look.y, Vector3.right);
        stageCamera.transform.SetPositionAndRotation(basePosition + kickOffset, lookRotation);

        // 透視投影のずらしと画角の倍率は速さ一定で目標へ進める
        float slide = Time.unscaledDeltaTime / Mathf.Max(0.01f, moveTime);
        viewShift = Mathf.MoveTowards(viewShift, viewShiftTarget, slide * 0.5f);
        viewFovScale = Mathf.MoveTowards(viewFovScale, viewFovScaleTarget, slide * 0.5f);
        ApplyViewShift();
    }

    // 透視投影の左右をずらし、画角に倍率をかける
    public void SetViewShift(float shift, float fovScale, bool immediate)
    {
        // Shift is kept within ±0.45 and the FOV scale within 0.5 to 2.
        viewShiftTarget = Mathf.Clamp(shift, -0.45f, 0.45f);
        viewFovScaleTarget = Mathf.Clamp(fovScale, 0.5f, 2f);
        if (immediate)
        {
            viewShift = viewShiftTarget;
            viewFovScale = viewFovScaleTarget;
            ApplyViewShift();
        }
    }

    void ApplyViewShift()
    {
        if (stageCamera == null)
        {
            return;
        }
        // Resetting first lets the projection follow changes to fieldOfView and aspect. With no
        // shift and a scale of 1, the camera's own projection is left in place.
        stageCamera.ResetProjectionMatrix();
        if (Mathf.Approximately(viewShift, 0f) && Mathf.Approximately(viewFovScale, 1f))
        {
            return;
        }
        Matrix4x4 projection = Matrix4x4.Perspective(stageCamera.fieldOfView * viewFovScale, stageCamera.aspect, stageCamera.nearClipPlane, stageCamera.farClipPlane);
        // The NDC x value becomes the normal value plus 2 × shift, so the picture moves sideways
        // by shift times its width. Example: 0.45 moves it 45% of the width to the right.
        projection.m02 = -2f * viewShift;
        stageCamera.projectionMatrix = projection;
    }

    /// <summary>ドラッグした分(画面の高さに対する比率)だけ見回す</summary>
    public void AddLook(Vector2 screenDelta)
    {
        if (stageCamera == null || !stageCamera.enabled)
        {
            return;
        }
        // Screen.height below 64 is treated as 64, so the turn rate stays bounded on tiny screens.
        float degreesPerPixel = lookDegreesPerScreen / Mathf.Max(64, Screen.height);
        lookTarget.x = Mathf.Clamp(lookTarget.x + screenDelta.x * degreesPerPixel, -maxLookYaw, maxLookYaw);
        lookTarget.y = Mathf.Clamp(lookTarget.y + screenDelta.y * degreesPerPixel, -maxLookPitch, maxLookPitch);
    }

    /// <summary>本来の向きへ戻す(immediate で即座に)</summary>
    public void ResetLook(bool immediate)
    {
        // Without immediate, Update's SmoothDamp glides the look back to zero.
        lookTarget = Vector2.zero;
        if (immediate)
        {
            look = Vector2.zero;
            lookVelocity = Vector2.zero;
        }
    }

    /// <summary>強化した時にカメラを揺らす。kickDistance が 0 なら揺らさない</summary>
    public void Kick()
    {
        if (kickDistance > 0f)
        {
            // A new kick restarts the timer, so repeated kicks do not stack.
            kickTimer = kickDuration;
        }
    }
    float kickTimer;
    Vector3 fromPosition, toPosition, basePosition;
    Quaternion fromRotation, toRotation;
    float fromFov, toFov;
    Vector2 lookTarget, look, lookVelocity;
    // 透視投影の左右のずらし
    float viewShiftTarget, viewShift;
    float viewFovScaleTarget = 1f, viewFovScale = 1f;
    /// <summary>
    /// 1 means no move is in progress; MoveTo sets it to 0 to start one.
    /// </summary>
    float moveProgress = 1f;
    bool blanking;

    /// <summary>
    /// Both sizes are recomputed on each read, so the resize check in Update sees screen and
    /// quality changes.
    /// </summary>
    static int TargetWidth => BackdropRenderQuality.ScaledSize(Screen.width, BackdropRenderQuality.Current());
    static int TargetHeight => BackdropRenderQuality.ScaledSize(Screen.height, BackdropRenderQuality.Current());

    // ----------------------------------------------------------------

    bool EnsureBuilt()
    {
        // The build runs once; later Opens reuse the room and camera.
        if (room != null && stageCamera != null)
        {
            return true;
        }
        GameObject prefab = catalog != null ? catalog.HideoutPrefab : null;
        if (prefab == null)
        {
            Debug.LogWarning("[ラボの部屋] FacilityCatalog に部屋のプレハブ(Hideout Prefab)がありません。Tools → Defense → ラボ → 施設の部屋を作り直す を実行してください。", this);
            return false;
        }

        // Parented with worldPositionStays false and zeroed locally, so the room sits at
        // StagePosition.
        room = Instantiate(prefab, transform, false);
        room.name = "Room";
        room.transform.localPosition = Vector3.zero;
        room.transform.localRotation = Quaternion.identity;

        upgradeFx = room.GetComponent<LabUpgradeFx>();

        rooms.Clear();
        foreach (LabRoomView roomView in room.GetComponentsInChildren<LabRoomView>(true))
        {
            if (!rooms.ContainsKey(roomView.Room))
            {
                rooms.Add(roomView.Room, roomView);
            }
        }

        stations.Clear();
        foreach (LabStationView view in room.GetComponentsInChildren<LabStationView>(true))
        {
            if (!string.IsNullOrEmpty(view.FacilityId) && !stations.ContainsKey(view.FacilityId))
            {
                stations.Add(view.FacilityId, view);
            }
        }

        GameObject stageCameraObject = new GameObject("HideoutCamera");
        stageCameraObject.transform.SetParent(transform, false);
        stageCamera = stageCameraObject.AddComponent<Camera>();
        stageCamera.clearFlags = CameraClearFlags.SolidColor;
        stageCamera.backgroundColor = Color.black;
        stageCamera.nearClipPlane = 0.05f;
        stageCamera.farClipPlane = farClip;
        stageCamera.depth = -10f;
        // Tells StageCameraPost whether the prefab contains any Volume, including ones on inactive
        // objects.
        bool volumes = room.GetComponentInChildren<Volume>(true) != null;
        StageCameraPost.Apply(stageCamera, volumes);
        // The camera and room are both set now, so this call takes effect.
        ApplyQuality();

        CreateTexture();
        LookOverview(immediate: true);
        return true;
    }

    void CreateTexture()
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
        texture = new RenderTexture(TargetWidth, TargetHeight, 24)
        {
            name = "LabHideoutTexture"
        };
        texture.Create();
        if (stageCamera != null)
        {
            stageCamera.targetTexture = texture;
        }
        // Listeners get the new texture, because the previous one may just have been destroyed.
        GameEvents.RaiseLabHideoutTextureChanged(texture);
    }

    void MoveTo(Vector3 position, Quaternion rotation, float fov, bool immediate)
    {
        if (stageCamera == null)
        {
            return;
        }
        // Every move drops any drag look, either at once or gradually.
        ResetLook(immediate);
        if (immediate)
        {
            basePosition = position;
            baseRotation = rotation;
            stageCamera.transform.SetPositionAndRotation(position, rotation);
            stageCamera.fieldOfView = fov;
            moveProgress = 1f;
            return;
        }
        // The move starts from the current base pose, so a new target chosen mid-move continues
        // from where the camera is.
        fromPosition = basePosition;
        fromRotation = baseRotation;
        fromFov = stageCamera.fieldOfView;
        toPosition = position;
        toRotation = rotation;
        toFov = fov;
        moveProgress = 0f;
    }

    void ApplyLevels()
    {
        if (catalog == null)
        {
            return;
        }
        foreach (FacilityData facility in catalog.Facilities)
        {
            if (facility != null && TryGetStation(facility.Id, out LabStationView view))
            {
                view.Apply(FacilityService.GetLevel(facility));
            }
        }
    }

    void HandleFacilityUpgraded(FacilityData facility)
    {
        if (facility != null && TryGetStation(facility.Id, out LabStationView view))
        {
            view.Apply(FacilityService.GetLevel(facility));
            // The station is updated even when closed, but effects and the kick play only while
            // the room is visible.
            if (IsOpen && room != null && room.activeInHierarchy)
            {
                if (upgradeFx != null)
                {
                    upgradeFx.Play(view);
                }
                Kick();
            }
        }
    }

    // 部屋の環境光を使う
    void ApplyAmbient(StoryBackdropLighting lighting)
    {
        if (lighting == null)
        {
            return;
        }
        // Pushed with this as the key; RestoreAmbient pops the same key on Close and OnDestroy.
        AmbientOverride.Push(this, lighting.AmbientColor, lighting.SkyReflection);
    }

    void RestoreAmbient()
    {
        AmbientOverride.Pop(this);
    }

    void OnDestroy()
    {
        // Undoes the ambient light and the blanker here too, so destroying while open leaves
        // neither behind.
        RestoreAmbient();
        StopBlanking();
        // RenderTexture をカメラから外してから捨てる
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
}
