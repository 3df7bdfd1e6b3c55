/*
 * Renders a second copy of a unit's model, placed far from the origin, into a RenderTexture
 * through its own camera for story dialogue. Create builds the stage root, camera, fill light and
 * texture. Prepare or Show build one model per UnitData on first use and cache it, and Show swaps
 * which cached model is active and sets the target face. Update eases the expression weights
 * toward that face each frame on unscaled time. SetBackdrop caches one instance per prefab and
 * retunes camera post-processing, ambient light and quality for it, and OnDestroy releases the
 * ambient override, the playable graphs and the texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;
using UnityEngine.Rendering.Universal;
using UniVRM10;

/// <summary>
/// ストーリー演出の舞台。見えない場所にモデルをもう一体置いて、専用カメラで
/// RenderTexture に描く。
/// </summary>
public class StoryStage : MonoBehaviour
{
    /// <summary>
    /// Name of the child looked up on the unit prefab; only that subtree is cloned onto the stage.
    /// </summary>
    const string ModelRootName = "ModelRoot";
    /// <summary>
    /// Every transform in the clone with exactly this name is deactivated.
    /// </summary>
    const string GunSocketName = "GunSocket";
    /// <summary>
    /// World height that FitHeight scales each model's combined renderer bounds to.
    /// </summary>
    const float DisplayHeight = 1.65f;
    const float CameraHeight = 1.28f;
    const float CameraDistance = 2.3f;
    /// <summary>
    /// Camera offset from the stage root is 0.38 right, 1.28 up and 2.3 back, so the model at x = 0
    /// sits a little left of frame centre.
    /// </summary>
    const float CameraSideOffset = 0.38f;
    const float FieldOfView = 30f;
    const float FarClip = 30f;
    const float FillLightIntensity = 1.2f;
    const float FillLightRange = 8f;
    public RenderTexture Texture => texture;

    /// <summary>
    /// Order matters: Update and ApplyWeights cast the FinisherFace value to int and use it as an
    /// index into this array, so FinisherFace values must line up with these positions.
    /// </summary>
    static readonly ExpressionKey[] FaceKeys =
    {
        ExpressionKey.CreateFromPreset(ExpressionPreset.happy),
        ExpressionKey.CreateFromPreset(ExpressionPreset.angry),
        ExpressionKey.CreateFromPreset(ExpressionPreset.sad),
        ExpressionKey.CreateFromPreset(ExpressionPreset.relaxed),
        ExpressionKey.CreateFromPreset(ExpressionPreset.surprised),
        ExpressionKey.CreateFromPreset(ExpressionPreset.aa),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ih),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ou),
        ExpressionKey.CreateFromPreset(ExpressionPreset.ee),
        ExpressionKey.CreateFromPreset(ExpressionPreset.oh),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blink),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blinkLeft),
        ExpressionKey.CreateFromPreset(ExpressionPreset.blinkRight),
        ExpressionKey.CreateFromPreset(ExpressionPreset.neutral)
    };

    /// <summary>
    /// World position of the stage root, far from the origin; the camera, model anchor and
    /// backdrops are all parented under it.
    /// </summary>
    static readonly Vector3 StagePosition = new Vector3(5000f, -500f, 5000f);

    UnityEngine.Transform modelAnchor;
    UnityEngine.Camera stageCamera;
    RenderTexture texture;
    /// <summary>
    /// One cached model per UnitData; a null is stored when the model could not be built, so a
    /// failed build is not retried.
    /// </summary>
    readonly Dictionary<UnitData, StageModel> models = new Dictionary<UnitData, StageModel>();
    /// <summary>
    /// Blend weight per FaceKeys entry, cleared when the shown model changes and eased toward the
    /// target face each frame.
    /// </summary>
    readonly float[] weights = new float[FaceKeys.Length];
    /// <summary>
    /// The model now shown; null after HideAll or when the shown unit had no buildable model.
    /// </summary>
    StageModel current;
    FinisherFace targetFace = FinisherFace.Neutral;
    /// <summary>
    /// Seconds for a weight to travel the full 0 to 1 range; Create clamps it to at least 0.01.
    /// </summary>
    float fadeTime = 0.2f;

    class StageModel
    {
        public GameObject Root;
        public Vrm10Instance Vrm;
    }

    /// <summary>
    /// Handed to each model's UnitPreviewLife; Build sets headWeight to 0.35.
    /// </summary>
    PreviewLifeSettings life;
    /// <summary>
    /// Each idle graph created, kept so StepForTool can evaluate them and OnDestroy can destroy
    /// them.
    /// </summary>
    readonly List<PlayableGraph> graphs = new List<PlayableGraph>();
    AnimationClip idleClip;
    float idleSpeed = 1f;
    /// <summary>
    /// Spring and idle tuning is read only when a model is built, so a SetTalkMotion call affects
    /// models created after it, not cached ones.
    /// </summary>
    float springDragMin;
    float springDragScale = 1f;
    float springDragMax = 1f;
    float springStiffnessScale = 1f;

    /// <summary>
    /// Sizes below 64 are raised to 64 and the fade time to at least 0.01 before Build runs, so the
    /// texture and camera already exist when the stage is returned.
    /// </summary>
    public static StoryStage Create(int width, int height, Color background,
        float expressionFadeTime, AnimationClip talkIdleClip = null)
    {
        var go = new GameObject("StoryStage");
        var stage = go.AddComponent<StoryStage>();
        stage.fadeTime = Mathf.Max(0.01f, expressionFadeTime);
        stage.idleClip = talkIdleClip;
        stage.Build(Mathf.Max(64, width), Mathf.Max(64, height), background);
        return stage;
    }

    /// <summary>
    /// Simulated seconds of spring-bone motion run when a model is switched in; see SettleSprings.
    /// </summary>
    float springSettleTime;

    /// <summary>
    /// Clamps inputs: speed to at least 0.01, dragMin and dragMax to 0..1, both scales to at least
    /// 1, and settle time to at least 0.
    /// </summary>
    public void SetTalkMotion(float speed, float dragMin, float dragScale, float dragMax, float stiffnessScale, float settleTime)
    {
        springSettleTime = Mathf.Max(0f, settleTime);
        idleSpeed = Mathf.Max(0.01f, speed);
        springDragMin = Mathf.Clamp01(dragMin);
        springDragScale = Mathf.Max(1f, dragScale);
        springDragMax = Mathf.Clamp01(dragMax);
        springStiffnessScale = Mathf.Max(1f, stiffnessScale);
    }

    /// <summary>
    /// Places the root at StagePosition turned to the main camera's yaw, then adds the model
    /// anchor, a camera rendering into the texture, and a warm point light parented to the camera.
    /// </summary>
    void Build(int width, int height, Color background)
    {
        transform.position = StagePosition;
        // 方向だけ戦場側のカメラに揃える
        var battleCamera = Camera.main;
        // With no main camera the stage keeps yaw 0.
        float yaw = battleCamera != null ? battleCamera.transform.eulerAngles.y : 0f;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        modelAnchor = new GameObject("ModelAnchor").transform;
        modelAnchor.SetParent(transform, false);

        var cameraHolder = new GameObject("StoryCamera");
        cameraHolder.transform.SetParent(transform, false);
        cameraHolder.transform.localPosition = new Vector3(CameraSideOffset, CameraHeight, -CameraDistance);
        // Faces forward with a slight downward tilt.
        cameraHolder.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -0.08f, 1f));
        stageCamera = cameraHolder.AddComponent<Camera>();
        stageCamera.clearFlags = CameraClearFlags.SolidColor;
        stageCamera.backgroundColor = background;
        stageCamera.fieldOfView = FieldOfView;
        stageCamera.nearClipPlane = 0.1f;
        stageCamera.farClipPlane = 30f;
        stageCamera.depth = -10f;
        StageCameraPost.Apply(stageCamera, false);
        // The camera exists by this point, so CreateTexture sets the new texture as its target.
        CreateTexture(width, height);

        var lightHolder = new GameObject("FillLight");
        lightHolder.transform.SetParent(cameraHolder.transform, false);
        lightHolder.transform.localPosition = new Vector3(-0.6f, 0.4f, 0f);
        var light = lightHolder.AddComponent<Light>();
        light.type = LightType.Point;
        light.intensity = FillLightIntensity;
        light.range = 8f;
        light.color = new Color(1f, 0.95f, 0.9f, 1f);
        light.shadows = LightShadows.None;

        life = new PreviewLifeSettings { headWeight = 0.35f };
    }

    /// <summary>会話に出てくるモデルを先に作っておく</summary>
    public void Prepare(IEnumerable<UnitData> units)
    {
        // Null units are skipped; each other unit has its model built now instead of on its first
        // Show.
        foreach (UnitData unit in units)
        {
            if (unit != null) GetOrCreate(unit);
        }
    }

    public void Show(UnitData unit, FinisherFace face)
    {
        if (unit == null) return;
        // Switching models hides the old one, zeroes every weight, writes the zeroes to the new
        // model and settles its springs; showing the same unit again only changes the target face,
        // which Update then fades toward.
        StageModel next = GetOrCreate(unit);
        if (next != current)
        {
            if (current != null && current.Root != null) current.Root.SetActive(false);
            current = next;
            // Starting from zero makes the new face fade in instead of inheriting the previous
            // model's blend.
            Array.Clear(weights, 0, weights.Length);
            // A unit whose model failed yields null here, leaving nothing visible while the face
            // is still recorded.
            if (current != null && current.Root != null)
            {
                current.Root.SetActive(true);
                ApplyWeights();
                ResetSprings(current, springSettleTime);
            }
        }
        targetFace = face;
    }

    /// <summary>
    /// One instance per backdrop prefab, kept inactive while not shown.
    /// </summary>
    readonly Dictionary<GameObject, GameObject> backdrops = new Dictionary<GameObject, GameObject>();
    GameObject currentBackdrop;

    /// <summary>
    /// 背景を切り替える。一度出したものは残して使い回す。
    /// </summary>
    public void SetBackdrop(GameObject prefab)
    {
        GameObject next = null;
        // A null prefab leaves next null, which hides the current backdrop; a prefab seen for the
        // first time is instantiated at the stage origin and cached inactive.
        if (prefab != null && !backdrops.TryGetValue(prefab, out next))
        {
            next = Instantiate(prefab, transform, false);
            LoadTimer.Mark($"会話の背景 {prefab.name} を作った");
            next.transform.localPosition = Vector3.zero;
            next.transform.localRotation = Quaternion.identity;
            next.SetActive(false);
            backdrops[prefab] = next;
        }
        // The same backdrop as before leaves camera, ambient and quality settings untouched.
        if (next == currentBackdrop) return;
        if (currentBackdrop != null) currentBackdrop.SetActive(false);
        currentBackdrop = next;
        if (currentBackdrop != null) currentBackdrop.SetActive(true);
        if (stageCamera != null)
        {
            // 背景に Volume がある時だけそれに合わせたカメラ設定にする
            bool volumetric = currentBackdrop != null
                && currentBackdrop.GetComponentInChildren<UnityEngine.Rendering.Volume>(true) != null;
            // The camera setting is reapplied on every backdrop change, so switching to a backdrop
            // without a Volume turns the volumetric setting back off.
            StageCameraPost.Apply(stageCamera, volumetric);
        }
        // A backdrop without StoryBackdropLighting, or no backdrop at all, pops this stage's
        // ambient override.
        ApplyAmbient(currentBackdrop != null ? currentBackdrop.GetComponent<StoryBackdropLighting>() : null);
        ApplyBackdropQuality(BackdropRenderQuality.Current());
    }

    public void SetRendering(bool on)
    {
        if (stageCamera != null) stageCamera.enabled = on;
    }

    /// <summary>
    /// Ignores the size passed to Create and derives it from the screen size at the current quality
    /// level; the texture is rebuilt only when that size differs.
    /// </summary>
    public void ApplyQuality()
    {
        var level = BackdropRenderQuality.Current();
        int width = BackdropRenderQuality.ScaledSize(Screen.width, level);
        int height = BackdropRenderQuality.ScaledSize(Screen.height, level);
        if (texture == null || texture.width != width || texture.height != height)
            CreateTexture(width, height);
        BackdropRenderQuality.ApplyToCamera(stageCamera, level);
        ApplyBackdropQuality(level);
    }

    void ApplyBackdropQuality(BackdropQualityLevel level)
    {
        if (currentBackdrop != null)
        {
            // Does nothing while no backdrop is shown.
            BackdropQualityVolume.Ensure(currentBackdrop)?.Apply(level, true);
        }
    }

    /// <summary>
    /// Detaches and frees the old texture before creating the new one, so the camera is never left
    /// targeting a released texture.
    /// </summary>
    void CreateTexture(int width, int height)
    {
        if (texture != null)
        {
            if (stageCamera != null) stageCamera.targetTexture = null;
            texture.Release();
            Destroy(texture);
        }
        // 24-bit depth buffer.
        texture = new RenderTexture(width, height, 24) { name = "StoryStageTexture" };
        texture.Create();
        if (stageCamera != null) stageCamera.targetTexture = texture;
    }

    void ApplyAmbient(StoryBackdropLighting lighting)
    {
        // Null lighting removes the override instead of pushing one.
        if (lighting == null) { RestoreAmbient(); return; }
        // Passes this stage as the owner; RestoreAmbient pops with the same owner.
        AmbientOverride.Push(this, lighting.AmbientColor, lighting.SkyReflection);
    }

    void RestoreAmbient()
    {
        AmbientOverride.Pop(this);
    }

    /// <summary>
    /// Only deactivates the shown model; cached models stay, and the next Show of any unit counts
    /// as a switch.
    /// </summary>
    public void HideAll()
    {
        if (current != null && current.Root != null) current.Root.SetActive(false);
        current = null;
    }

    void Update()
    {
        if (current == null || current.Vrm == null) return;
        // Per-frame step as a share of the full range: fadeTime 0.2 at 60 fps gives 0.0167 / 0.2 ≈
        // 0.083, so a full fade takes about 12 frames, also while the time scale is 0.
        float delta = Time.unscaledDeltaTime / fadeTime;
        int activeIndex = (int)targetFace;
        for (int i = 0; i < weights.Length; i++)
        {
            // Once blink stops being the target, its weight is neither faded here nor written by
            // ApplyWeights, so the runtime keeps the last blink value written.
            if (FaceKeys[i].Preset == ExpressionPreset.blink && i != activeIndex) continue;
            weights[i] = Mathf.MoveTowards(weights[i], i == activeIndex ? 1f : 0f, delta);
        }
        ApplyWeights();
    }

    void ApplyWeights()
    {
        // Writes nothing until the model's VRM runtime exists.
        if (current == null || current.Vrm == null || current.Vrm.Runtime == null) return;
        Vrm10RuntimeExpression runtime = current.Vrm.Runtime.Expression;
        int activeIndex = (int)targetFace;
        for (int i = 0; i < FaceKeys.Length; i++)
        {
            // blink は選ばれている時だけ書き込む
            if (FaceKeys[i].Preset == ExpressionPreset.blink && i != activeIndex) continue;
            runtime.SetWeight(FaceKeys[i], weights[i]);
        }
    }

    StageModel GetOrCreate(UnitData unit)
    {
        StageModel model;
        if (!models.TryGetValue(unit, out model))
        {
            model = CreateModel(unit);
            // A null model from CreateModel is cached too.
            models[unit] = model;
        }
        return model;
    }

    StageModel CreateModel(UnitData unit)
    {
        // 着せ替えを選んでいるなら、ストーリーの中でも同じ服で話す
        Unit prefab = OutfitSelection.GetPrefab(unit, OutfitSelection.GetSelectedIndex(unit));
        // A null result here ends up cached by GetOrCreate.
        Transform source = prefab != null ? prefab.transform.Find(ModelRootName) : null;
        if (source == null)
        {
            Debug.LogWarning($"[ストーリー] {unit.name} のプレハブか {ModelRootName} が見つからないので、モデルを出せません(セリフは出ます)。", this);
            return null;
        }

        // An extra root holds the clone so FitHeight can scale and offset it without touching the
        // clone's own transform.
        var root = new GameObject($"Story_{unit.Id}");
        root.transform.SetParent(modelAnchor, false);
        GameObject body = Instantiate(source.gameObject, root.transform, false);
        LoadTimer.Mark($"会話のモデル {unit.name} を作った");
        body.transform.localPosition = Vector3.zero;
        body.transform.localRotation = Quaternion.identity;
        // Folds the prefab root's scale into the clone, because only the child is copied and the
        // root's scale would otherwise be lost.
        body.transform.localScale = Vector3.Scale(source.localScale, prefab.transform.localScale);
        CharacterLook.FixShadeColor(body);
        // Turned 172 degrees so the model faces back toward the camera, 8 degrees off square.
        root.transform.localRotation = Quaternion.Euler(
            0f,
            172f,
            0f);
        HideWeapons(body);
        // Runs after HideWeapons and counts only active renderers, so hidden weapons don't affect
        // the height.
        FitHeight(root.transform, body.GetComponentsInChildren<Renderer>(false));
        PlayTalkIdle(body);
        CalmSprings(body);
        var life = root.AddComponent<UnitPreviewLife>();
        // Hands the head behaviour the stage camera to work with, or null if the camera is
        // missing.
        life.Setup(stageCamera != null ? stageCamera.transform : null, this.life);
        // Built inactive; Show activates it.
        root.SetActive(false);

        return new StageModel
        {
            Root = root,
            Vrm = body.GetComponentInChildren<Vrm10Instance>(true)
        };
    }

    // ---- 会話の立ち姿 ----

    static void HideWeapons(GameObject model)
    {
        // Matches at any depth, inactive transforms included.
        var all = model.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name == GunSocketName) all[i].gameObject.SetActive(false);
        }
    }

    void PlayTalkIdle(GameObject model)
    {
        // With no clip the model keeps its own animator setup.
        if (idleClip == null) return;
        Animator animator = model.GetComponentInChildren<Animator>(true);
        if (animator == null || animator.avatar == null || !animator.avatar.isValid)
        {
            Debug.LogWarning($"[ストーリー] {model.name} に使える Animator か Avatar が無いので、立ち姿の動きを流せません(いつもの待機のままです)。", this);
            return;
        }
        // Clearing the controller leaves the clip graph below as the only driver, root motion off
        // keeps the model on its fitted spot, and AlwaysAnimate keeps it animating when no camera
        // is judged to see it.
        animator.runtimeAnimatorController = null;
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        var graph = PlayableGraph.Create("StoryIdle_" + model.name);
        // Unscaled time keeps the idle playing while the time scale is 0.
        graph.SetTimeUpdateMode(DirectorUpdateMode.UnscaledGameTime);
        var output = AnimationPlayableOutput.Create(graph, "Idle", animator);
        var playable = AnimationClipPlayable.Create(graph, idleClip);
        playable.SetApplyFootIK(true);
        playable.SetSpeed(idleSpeed);
        output.SetSourcePlayable(playable);
        graph.Play();
        // 0 秒の姿勢をすぐに読ませる
        graph.Evaluate(0f);
        // The graph is not tied to the model's lifetime; only OnDestroy destroys it.
        graphs.Add(graph);
    }

    /// <summary>揺れてもすぐ落ち着く程度まで粘りを足す</summary>
    void CalmSprings(GameObject model)
    {
        // Skips the pass when every joint would stay unchanged, which is the case with a drag
        // floor of 0 and both scales at 1.
        if (springDragMin <= 0f && springDragScale <= 1f && springStiffnessScale <= 1f) return;
        foreach (var joint in model.GetComponentsInChildren<VRM10SpringBoneJoint>(true))
        {
            // Example: drag 0.1, scale 2, min 0.3, max 0.6 gives max(0.2, 0.3) = 0.3, under the
            // 0.6 cap, then max(0.1, 0.3) = 0.3; the result never lowers a joint's drag, so one
            // already above the cap keeps its own value.
            float adjusted = Mathf.Min(
                Mathf.Max(joint.m_dragForce * springDragScale, springDragMin), springDragMax);
            joint.m_dragForce = Mathf.Max(joint.m_dragForce, adjusted);
            // Stiffness is multiplied with no cap.
            joint.m_stiffnessForce = joint.m_stiffnessForce * springStiffnessScale;
        }
    }

    /// <summary>
    /// 実行中だけ、Spring を初期姿勢へ戻してから落ち着くまで進める。
    /// </summary>
    static void ResetSprings(StageModel model, float settleTime)
    {
        // SettleForTool reaches SettleSprings directly, skipping this play-mode check.
        if (!UnityEngine.Application.isPlaying) return;
        SettleSprings(model, settleTime);
    }

    static void SettleSprings(StageModel model, float settleTime)
    {
        if (model == null || model.Vrm == null || model.Vrm.Runtime == null || model.Vrm.Runtime.SpringBone == null) return;
        var springBone = model.Vrm.Runtime.SpringBone;
        // Returns the bones to their initial pose first, so settling doesn't start from the
        // previous pose.
        springBone.RestoreInitialTransform();
        // Whole 1/60 s steps covering settleTime, rounded up: 0.5 s gives 30 steps and 0.51 s
        // gives 31; 0 gives none, leaving only the restore.
        int steps = Mathf.CeilToInt(Mathf.Max(0f, settleTime) / SettleStep);
        for (int i = 0; i < steps; i++)
        {
            springBone.Process(SettleStep);
        }
    }

    public void SettleForTool() => SettleSprings(current, springSettleTime);
    const float SettleStep = 0.0166666675f;

    /// <summary>
    /// Manually advances every valid idle graph and the shown model's springs by the same
    /// deltaTime.
    /// </summary>
    public void StepForTool(float deltaTime)
    {
        foreach (var graph in graphs)
        {
            if (graph.IsValid()) graph.Evaluate(deltaTime);
        }
        if (current != null && current.Vrm != null && current.Vrm.Runtime != null)
            current.Vrm.Runtime.SpringBone.Process(deltaTime);
    }

    /// <summary>
    /// Null when no model is shown or the shown one has no Vrm10Instance.
    /// </summary>
    public GameObject CurrentModelForTool =>
        current != null && current.Vrm != null ? current.Vrm.gameObject : null;

    // 高さを揃え、足元をステージの床に合わせる
    void FitHeight(Transform holder, Renderer[] renderers)
    {
        // With no active renderers the holder keeps its default scale and position.
        if (renderers.Length == 0) return;
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }
        // Bounds 0.01 or less tall are skipped, avoiding a huge scale.
        if (bounds.size.y <= 0.01f) return;
        // Example: a model 1.5 tall gets scale 1.65 / 1.5 = 1.1; if its lowest point is 0.2 below
        // the anchor, floorLocalY is -0.22 and the holder moves up 0.22, putting the feet on the
        // anchor.
        float scale = DisplayHeight / bounds.size.y;
        holder.localScale = Vector3.one * scale;
        float floorLocalY = (bounds.min.y - modelAnchor.position.y) * scale;
        holder.localPosition = new Vector3(0f, -floorLocalY, 0f);
    }

    void OnDestroy()
    {
        // Pops the ambient override, destroys the graphs, then frees the texture after detaching
        // it from the camera.
        RestoreAmbient();
        foreach (var graph in graphs)
        {
            if (graph.IsValid()) graph.Destroy();
        }
        graphs.Clear();
        if (stageCamera != null) stageCamera.targetTexture = null;
        if (texture != null)
        {
            texture.Release();
            Destroy(texture);
            texture = null;
        }
    }
}
