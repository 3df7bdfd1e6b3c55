/*
 * Shows the selected unit's model at the center of the upgrade stage and lets the player turn it.
 * Show should follow Prepare: Prepare stores the camera's rest position and creates the look
 * target, and CreateModel passes that target to every new model. Show hides the previous model and
 * takes one from a cache keyed by unit and outfit, building it on the first request. It applies a
 * silhouette to a locked unit and carries the current yaw over to the new model. Each frame,
 * Update turns the model by drag, auto-rotation or easing back to rest, and moves the look target
 * under the mouse. The upgrade and switch-in effects are coroutines that both move the camera, so
 * each stops the other before it starts and returns the camera to the stored rest position when it
 * ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// 強化画面のメイン表示。選んだユニットを、ステージの中央に大きく出す
///
/// 【生きている感じ】
/// - まばたき・目線・首の動きは、UnitPreviewLife が受け持つ
/// - ここでは「どこを向かせるか」（見る点）だけを、マウスの位置から決める
///
/// 【選ぶとその場で切り替わる】
/// - 前のモデルを隠し、新しいモデルをその場へ置く（位置は変えない）
/// - 向きは引き継ぐ
/// </summary>
public class UnitPreviewStage : MonoBehaviour
{
    /// <summary>
    /// When this is null, SetSilhouette does nothing, so a locked unit shows its normal materials
    /// and the switch-in never darkens a model.
    /// </summary>
    [Header("未解放の表示")]
    [Tooltip("未解放のユニットに使う、黒いシルエット用のマテリアル")]
    [SerializeField] private Material silhouetteMaterial;

    /// <summary>
    /// If this is still null after Prepare, the look target, TryGetStagePoint and all camera
    /// movement are skipped.
    /// </summary>
    [Header("【UQ-2】生きている感じ")]
    [Tooltip("撮影台を映すカメラ。マウスの位置から「見る点」を求めるのに使う。空なら Main Camera を最初に1回だけ探す")]
    [SerializeField] private Camera previewCamera;

    /// <summary>
    /// CreateModel clones only this child of the prefab, and a prefab without it produces no model.
    /// </summary>
    [Header("モデル")]
    [Tooltip("ユニットのプレハブの中で、見た目が入っている子オブジェクトの名前")]
    [SerializeField] private string modelRootName = "ModelRoot";

    /// <summary>
    /// UpdateLookTarget and the starting look-target point also use this as their height. FitHeight
    /// scales a model that is 3.4 m tall by 0.5.
    /// </summary>
    [Tooltip("モデルの高さをこの大きさ(m)にそろえる。ボスなど大きさが違うユニットも、同じように画面に収めるため")]
    [SerializeField, Min(0.1f)] private float displayHeight = 1.7f;

    [Tooltip("最初の向き(度)。モデルは +Z を向いているので、180 でカメラ(-Z 側)の方を向く")]
    [SerializeField] private float initialYaw = 180f;

    [Header("回転")]
    [Tooltip("自動でゆっくり回る速さ(度/秒)。0 なら回らない")]
    [SerializeField] private float autoRotateSpeed = 20f;

    /// <summary>
    /// At 0.4, dragging 100 px to the right lowers yaw by 40 degrees.
    /// </summary>
    [Tooltip("ドラッグで回る量(マウス1ピクセルあたりの度)")]
    [SerializeField] private float dragRotateSpeed = 0.4f;

    [Tooltip("ドラッグをやめてから、自動回転に戻るまでの時間(秒)")]
    [SerializeField, Min(0f)] private float autoRotateResumeDelay = 2f;

    /// <summary>
    /// This is used as an exponential rate. At 3 and 60 fps, each frame closes about 5% of the
    /// remaining angle.
    /// </summary>
    [Tooltip("【UQ-1】自動で回らない時(速さ 0)に、最初の向きへ戻る速さ。大きいほど早く戻る")]
    [SerializeField, Min(0f)] private float returnToRestSpeed = 3f;

    /// <summary>
    /// At 0.5 the plane sits halfway between the model's center and the camera.
    /// </summary>
    [Tooltip("見る点を置く深さ。0 でモデルと同じ深さ、1 でカメラの位置。少し手前にすると、目がこちらを向いて見える")]
    [SerializeField, Range(0f, 1f)] private float lookDepth = 0.5f;

    [Tooltip("まばたき・目線・首の動きの設定(全員で共通)")]
    [SerializeField] private PreviewLifeSettings life = new PreviewLifeSettings();

    [Header("【UQ-4】強化した時の演出(空なら、その演出はしない)")]
    [Tooltip("キャラを一瞬明るく照らすライト(ふだんは明るさ 0)")]
    [SerializeField] private Light upgradeFlashLight;

    [Tooltip("キャラのまわりに出す、キラキラの粒")]
    [SerializeField] private ParticleSystem upgradeBurst;

    /// <summary>
    /// Zero skips the particle burst entirely.
    /// </summary>
    [Tooltip("キラキラの粒の数")]
    [SerializeField, Min(0)] private int burstCount = 40;

    [Tooltip("ライトの一番明るい時の明るさ")]
    [SerializeField, Min(0f)] private float flashPeakIntensity = 6f;

    /// <summary>
    /// The upgrade routine runs for the longer of flashDuration and cameraPushDuration.
    /// </summary>
    [Tooltip("ライトが光って消えるまでの時間(秒)")]
    [SerializeField, Min(0.01f)] private float flashDuration = 0.5f;

    [Tooltip("カメラがキャラへ寄る距離(m)")]
    [SerializeField, Min(0f)] private float cameraPushDistance = 0.3f;

    [Tooltip("カメラが寄って、元に戻るまでの時間(秒)")]
    [SerializeField, Min(0.01f)] private float cameraPushDuration = 0.6f;

    [Header("【UQ-5】選び直した時の登場")]
    [Tooltip("カメラが、横のこの距離(m)から、元の位置へすべりこむ")]
    [SerializeField] private float switchCameraOffset = 0.35f;

    [Tooltip("カメラがすべりこむ時間(秒)")]
    [SerializeField, Min(0.01f)] private float switchDuration = 0.45f;

    [Tooltip("最初にシルエット(黒い影)で見せる時間(秒)。そのあと色が付く。0 ならシルエットにしない")]
    [SerializeField, Min(0f)] private float revealDelay = 0.12f;

    // 作ったモデルを覚えておき、切り替えるたびに作り直さない
    private readonly Dictionary<(UnitData unit, int outfit), PreviewModel> models = new Dictionary<(UnitData, int), PreviewModel>();

    /// <summary>
    /// This is null after Show finds no model, and Update, PlaySwitchIn and the upgrade handler do
    /// nothing while it is null.
    /// </summary>
    private PreviewModel current;
    /// <summary>
    /// The value is kept across Show calls, so a new model takes the previous model's angle.
    /// </summary>
    private float yaw;
    /// <summary>
    /// Starting at negative infinity lets auto-rotation run from the first frame without waiting
    /// out the delay.
    /// </summary>
    private float lastDragTime = float.NegativeInfinity;
    private bool isDragging;
    private Transform lookTarget;
    /// <summary>
    /// This is not cleared when Show finds no model, so the handlers also check current.
    /// </summary>
    private UnitData currentUnit;
    /// <summary>
    /// This is recorded once, by the first Prepare that has a camera. Every camera effect offsets
    /// from this point and snaps back to it.
    /// </summary>
    private Vector3 cameraBasePosition;
    private bool hasCameraBase;

    private Coroutine upgradeRoutine;
    private Coroutine switchRoutine;

    // 最初にシルエットで見せたモデル。切り替えが早く終わったら、ここで戻す
    private PreviewModel revealingModel;

    // ユニット一覧画面が前にある間は、回さない・演出を出さない
    private bool isSuspended;

    // 服の画面が開いている間は、今のモデルを隠す
    private bool outfitLocked;

    private void OnEnable()
    {
        // The events are static, so these subscriptions have to be removed in OnDisable to stop
        // calls into a disabled stage.
        GameEvents.OnUnitUpgraded += HandleUnitUpgraded;
        GameEvents.OnOutfitChanged += HandleOutfitChanged;
        GameEvents.OnOutfitPreviewLocked += HandleOutfitPreviewLocked;
    }

    private void OnDisable()
    {
        GameEvents.OnUnitUpgraded -= HandleUnitUpgraded;
        GameEvents.OnOutfitChanged -= HandleOutfitChanged;
        GameEvents.OnOutfitPreviewLocked -= HandleOutfitPreviewLocked;
        // Stopping both effects keeps the camera and light from being left partway through an
        // effect.
        StopUpgradeEffect();
        StopSwitchEffect();
    }

    /// <summary>
    /// ユニット一覧の出し入れで止める・再開する
    /// - 止める時は演出も止め、今のモデルの見た目だけを隠す
    /// </summary>
    public void SetSuspended(bool suspended)
    {
        // Repeating the same state does nothing and doesn't interrupt effects.
        if (isSuspended == suspended)
        {
            return;
        }

        isSuspended = suspended;

        if (suspended)
        {
            StopUpgradeEffect();
            StopSwitchEffect();
        }

        if (current != null && current.Root != null)
        {
            // A model is visible only when the stage is neither suspended nor outfit-locked;
            // HandleOutfitPreviewLocked and Show apply the same rule.
            current.Root.SetActive(!suspended && !outfitLocked);
        }
    }

    /// <summary>
    /// ユニットを選び直した時の登場
    /// - カメラが、少し横からすべりこむ
    /// - 最初は黒い影で見せる（未解放ならそのまま影）。少したってから色をつける
    /// - 位置は動かさない。向きも引き継ぐ
    /// </summary>
    public void PlaySwitchIn()
    {
        // A coroutine can't start on an inactive object, and a suspended stage shows no effects.
        if (current == null || !isActiveAndEnabled || isSuspended)
        {
            return;
        }

        // Both effects write the camera position, so only one may run at a time.
        StopUpgradeEffect();
        StopSwitchEffect();
        switchRoutine = StartCoroutine(SwitchInRoutine());
    }

    /// <summary>
    /// With the defaults, total is max(0.45, 0.12) = 0.45 s and color returns on the first frame
    /// where t ≥ 0.12. At t = 0.225, linear is 0.5, eased is 0.875, and the camera is 0.35 × 0.125
    /// ≈ 0.044 m to the side.
    /// </summary>
    private IEnumerator SwitchInRoutine()
    {
        // 未解放なら元から影。解放済みなら、少しの間だけ影にしておく
        if (!current.IsSilhouette && revealDelay > 0f && silhouetteMaterial != null)
        {
            revealingModel = current;
            SetSilhouette(revealingModel, true);
        }

        float total = Mathf.Max(switchDuration, revealDelay);

        // Unscaled time keeps the effect at full speed while the game is paused or slowed.
        for (float t = 0f; t < total; t += Time.unscaledDeltaTime)
        {
            // 少し待ってから、色を付ける
            if (revealingModel != null && t >= revealDelay)
            {
                SetSilhouette(revealingModel, false);
                revealingModel = null;
            }

            if (previewCamera != null && hasCameraBase)
            {
                float linear = Mathf.Clamp01(t / switchDuration);
                float eased = 1f - Mathf.Pow(1f - linear, 3f); // 終わりがゆっくり止まる

                // 横からすべりこんで、元の位置に着く
                previewCamera.transform.position = cameraBasePosition + previewCamera.transform.right * (switchCameraOffset * (1f - eased));
            }

            yield return null;
        }

        // The last frame can leave a small offset, and if revealDelay is longer than
        // switchDuration the loop can end before the color check runs. This call settles both.
        StopSwitchEffect();
    }

    private void StopSwitchEffect()
    {
        if (switchRoutine != null)
        {
            StopCoroutine(switchRoutine);
            switchRoutine = null;
        }

        // 切り替えの途中で止めたら、影を残さない
        if (revealingModel != null)
        {
            SetSilhouette(revealingModel, false);
            revealingModel = null;
        }

        if (previewCamera != null && hasCameraBase)
        {
            previewCamera.transform.position = cameraBasePosition;
        }
    }

    /// <summary>
    /// カメラと「見る点」の目印を用意する（カメラは最初の1回だけ探す）
    /// </summary>
    public void Prepare(IReadOnlyList<UnitData> units)
    {
        yaw = initialYaw;

        if (previewCamera == null)
        {
            previewCamera = Camera.main;
        }

        // Later calls keep the first rest position even if the camera has been displaced by an
        // effect.
        if (previewCamera != null && !hasCameraBase)
        {
            cameraBasePosition = previewCamera.transform.position;
            hasCameraBase = true;
        }

        if (lookTarget == null)
        {
            // The look target is created once, parented to the stage, and starts displayDeight
            // above the stage and 2 m toward -Z.
            lookTarget = new GameObject("LookTarget").transform;
            lookTarget.SetParent(transform, false);
            lookTarget.localPosition = new Vector3(0f, displayHeight, -2f);
        }
    }

    /// <summary>
    /// 作ったモデル（なければ作る）。解放の有無はここでは見ない — 影にするかは Show が決める
    /// </summary>
    private PreviewModel GetOrCreateModel(UnitData unit, int outfitIndex)
    {
        (UnitData, int) key = (unit, outfitIndex);

        if (!models.TryGetValue(key, out PreviewModel model))
        {
            model = CreateModel(unit, outfitIndex);
            models[key] = model;  // 作れなかった時も覚え、毎回探し直さない
        }

        return model;
    }

    private void HandleOutfitPreviewLocked(bool locked)
    {
        outfitLocked = locked;

        if (current != null && current.Root != null)
        {
            current.Root.SetActive(!isSuspended && !outfitLocked);
        }
    }

    private void HandleOutfitChanged(string unitId)
    {
        // Only a change to the unit now on the stage matters. Show reads the newly selected outfit
        // index, so the stage swaps to a different cached model.
        if (currentUnit == null || currentUnit.Id != unitId || !isActiveAndEnabled)
        {
            return;
        }

        Show(currentUnit);
        PlaySwitchIn();
    }

    /// <summary>
    /// ステージの点（足もと）と、カメラの方への向き（水平）
    /// — モデルは使わないので、まだ作っていなくても取れる。カメラが無ければ false
    /// </summary>
    public bool TryGetStagePoint(out Vector3 groundPosition, out Vector3 towardCamera)
    {
        groundPosition = transform.position;
        towardCamera = Vector3.back;

        if (previewCamera == null)
        {
            return false;
        }

        Vector3 toCamera = previewCamera.transform.position - groundPosition;
        // Zeroing y makes the direction horizontal. If the camera sits straight above the stage
        // point, the vector is near zero and the Vector3.back default stays.
        toCamera.y = 0f;

        if (toCamera.sqrMagnitude > 0.0001f)
        {
            towardCamera = toCamera.normalized;
        }

        return true;
    }

    /// <summary>
    /// 選んだユニットを出す（未解放ならシルエットにする）
    /// </summary>
    public void Show(UnitData unit)
    {
        if (current != null && current.Root != null)
        {
            current.Root.SetActive(false);
        }

        // Clearing first means a failed lookup leaves no model shown, and Update stops turning
        // anything.
        current = null;

        PreviewModel model = unit == null ? null : GetOrCreateModel(unit, OutfitSelection.GetSelectedIndex(unit));
        if (model == null)
        {
            return;
        }

        current = model;
        currentUnit = unit;

        // Unlock status is checked on every Show, so a cached model of a unit unlocked since its
        // last display appears in color.
        SetSilhouette(model, !MetaUpgradeService.IsUnlocked(unit));
        model.Root.SetActive(!isSuspended && !outfitLocked);
        ApplyYaw();
        LightingSnapshot.Log($"強化画面の {unit.name}", model.Root, previewCamera);
    }

    /// <summary>
    /// ユニットのプレハブ（選んだ服）から、見た目だけを複製した表示用モデルを作る
    /// </summary>
    private PreviewModel CreateModel(UnitData unit, int outfitIndex)
    {
        Unit prefab = OutfitSelection.GetPrefab(unit, outfitIndex);
        if (prefab == null)
        {
            Debug.LogWarning($"[強化画面] {unit.name} の Prefab が未設定なので、モデルを出せません。", this);
            return null;
        }

        Transform modelSource = prefab.transform.Find(modelRootName);
        if (modelSource == null)
        {
            Debug.LogWarning($"[強化画面] {prefab.name} の中に「{modelRootName}」が見つからないので、モデルを出せません。", this);
            return null;
        }

        GameObject rootObject = new GameObject($"Preview_{unit.Id}");
        rootObject.transform.SetParent(transform, false);

        // 見た目だけを複製する（NavMeshAgent・Animator は持ってこない）
        GameObject modelObject = Object.Instantiate(modelSource.gameObject, rootObject.transform, false);
        modelObject.transform.localPosition = Vector3.zero;
        modelObject.transform.localRotation = Quaternion.identity;
        // The prefab root itself isn't cloned, so its scale is folded into the copy here.
        modelObject.transform.localScale = Vector3.Scale(modelSource.localScale, prefab.transform.localScale);
        CharacterLook.FixShadeColor(modelObject);

        Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
        Material[][] originalMaterials = new Material[renderers.Length][];
        for (int i = 0; i < renderers.Length; i++)
        {
            // The shared materials are saved before any silhouette swap so SetSilhouette can
            // restore them slot for slot.
            originalMaterials[i] = renderers[i].sharedMaterials;
        }

        // Bounds are measured after the copy is placed and scaled, so the fit reflects the final
        // size.
        FitHeight(rootObject.transform, renderers);

        UnitPreviewLife moveLife = rootObject.AddComponent<UnitPreviewLife>();
        moveLife.Setup(lookTarget, life);

        // モデルの見た目の異常を見張る
        ModelHealthWatcher.Attach(rootObject, $"強化画面の {unit.name}(服 {outfitIndex})");

        // The model stays hidden until Show activates it.
        rootObject.SetActive(false);
        return new PreviewModel { Root = rootObject, Renderers = renderers, OriginalMaterials = originalMaterials, Life = moveLife };
    }

    /// <summary>
    /// 選んだ時の動きを出す（シルエットの時は出さない）
    /// </summary>
    public void PlaySelectMotion()
    {
        // While the silhouette is on, no select motion plays.
        if (current != null && current.Life != null && !current.IsSilhouette)
        {
            current.Life.PlaySelectMotion();
        }
    }

    /// <summary>
    /// モデルの高さを揃える（大きさの違うユニットも同じ画面に収める）
    /// 足もとがステージの点に合うようにもする
    /// </summary>
    private void FitHeight(Transform holder, Renderer[] renderers)
    {
        if (renderers.Length == 0)
        {
            return;
        }

        Bounds combined = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            combined.Encapsulate(renderers[i].bounds);
        }

        if (combined.size.y <= 0.01f)
        {
            return;
        }

        float scale = displayHeight / combined.size.y;
        holder.localScale = Vector3.one * scale;

        float footOffset = (combined.min.y - transform.position.y) * scale;
        holder.localPosition = new Vector3(0f, -footOffset, 0f);
    }

    /// <summary>
    /// 黒いシルエット／元の見た目を切り替える
    /// </summary>
    private void SetSilhouette(PreviewModel model, bool silhouette)
    {
        // With no silhouette material, IsSilhouette stays false, so a locked unit still counts as
        // in color for the select motion and the upgrade effect.
        if (model.IsSilhouette == silhouette || silhouetteMaterial == null)
        {
            return;
        }

        for (int i = 0; i < model.Renderers.Length; i++)
        {
            Renderer renderer = model.Renderers[i];
            if (renderer == null)
            {
                // Renderers destroyed since the model was built are skipped.
                continue;
            }

            if (silhouette)
            {
                // One slot per original slot keeps every sub-mesh covered.
                Material[] silhouettes = new Material[model.OriginalMaterials[i].Length];
                for (int j = 0; j < silhouettes.Length; j++)
                {
                    silhouettes[j] = silhouetteMaterial;
                }
                renderer.sharedMaterials = silhouettes;
            }
            else
            {
                renderer.sharedMaterials = model.OriginalMaterials[i];
            }
        }

        model.IsSilhouette = silhouette;
    }

    /// <summary>
    /// そのユニットが強化されたら、演出を出す
    /// - 強化したのが今見ているユニットの時だけ反応する
    /// - シルエットの時は出さない
    /// </summary>
    private void HandleUnitUpgraded(UnitData unit, UpgradeType type, int newLevel)
    {
        // The unit is compared by reference against the one last shown.
        if (unit != currentUnit || current == null || current.IsSilhouette || !isActiveAndEnabled || isSuspended)
        {
            return;
        }

        StopUpgradeEffect();
        StopSwitchEffect();

        if (upgradeBurst != null && burstCount > 0)
        {
            // The burst fires once here and isn't stopped by StopUpgradeEffect.
            upgradeBurst.Emit(burstCount);
        }

        upgradeRoutine = StartCoroutine(UpgradeEffectRoutine());
    }

    /// <summary>
    /// At the defaults, at t = 0.025 the light is 6 × 0.5 × 0.9025 ≈ 2.7, and at t = 0.05 it is 6 ×
    /// 1 × 0.81 ≈ 4.86, the highest it gets. The camera reaches its full 0.3 m push at t = 0.3 s.
    /// </summary>
    private IEnumerator UpgradeEffectRoutine()
    {
        float total = Mathf.Max(flashDuration, cameraPushDuration);

        for (float t = 0f; t < total; t += Time.unscaledDeltaTime)
        {
            if (upgradeFlashLight != null)
            {
                float linear = Mathf.Clamp01(t / flashDuration);  // 0→1（ゲームの速さに関係なく flashDuration で終わる）
                float attack = Mathf.Clamp01(linear / 0.1f);      // 最初の 10% で一気に明るくする
                float fade = (1f - linear) * (1f - linear);       // 終わりに向けて暗くなる

                upgradeFlashLight.intensity = flashPeakIntensity * attack * fade;
            }

            if (previewCamera != null && hasCameraBase)
            {
                float linear = Mathf.Clamp01(t / cameraPushDuration);

                // sin で 0 → 1 → 0 と戻る
                float push = Mathf.Sin(linear * Mathf.PI) * cameraPushDistance;
                previewCamera.transform.position = cameraBasePosition + previewCamera.transform.forward * push;
            }

            yield return null;
        }

        // This returns the light to 0 and the camera to its rest position on the final frame.
        StopUpgradeEffect();
    }

    /// <summary>
    /// 演出を止めて、ライトの明るさとカメラの位置を元に戻す
    /// </summary>
    private void StopUpgradeEffect()
    {
        if (upgradeRoutine != null)
        {
            StopCoroutine(upgradeRoutine);
            upgradeRoutine = null;
        }

        if (upgradeFlashLight != null)
        {
            upgradeFlashLight.intensity = 0f;
        }

        if (previewCamera != null && hasCameraBase)
        {
            previewCamera.transform.position = cameraBasePosition;
        }
    }

    private void Update()
    {
        if (current == null || isSuspended)
        {
            return;
        }

        HandleDrag();
        UpdateLookTarget();

        // ドラッグが終わってから一定時間は、自動回転を止めておく
        if (!isDragging && Time.unscaledTime - lastDragTime >= autoRotateResumeDelay)
        {
            if (autoRotateSpeed > 0f)
            {
                yaw += autoRotateSpeed * Time.unscaledDeltaTime;
            }
            else
            {
                // 回らないモデルも、最初の向きへ少しずつ戻す
                float t = 1f - Mathf.Exp(-returnToRestSpeed * Time.unscaledDeltaTime);
                yaw = Mathf.LerpAngle(yaw, initialYaw, t);
            }
        }

        ApplyYaw();
    }

    /// <summary>
    /// 左ボタンのドラッグで回す
    /// </summary>
    private void HandleDrag()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            isDragging = false;
            return;
        }

        // The press frame alone decides whether the hold is a drag, so a press that starts over UI
        // never turns the model while held.
        if (mouse.leftButton.wasPressedThisFrame)
        {
            // UI の上で押した時はドラッグにしない（UI の操作と取り合わない）
            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            isDragging = !overUi;
        }

        if (!mouse.leftButton.isPressed)
        {
            isDragging = false;
            return;
        }

        if (isDragging)
        {
            yaw -= mouse.delta.ReadValue().x * dragRotateSpeed;
            lastDragTime = Time.unscaledTime;
        }
    }

    /// <summary>
    /// 見る点を、マウスの位置から作り直す（何もコライダーが無くても使える）
    /// </summary>
    private void UpdateLookTarget()
    {
        Mouse mouse = Mouse.current;
        if (lookTarget == null || previewCamera == null || mouse == null)
        {
            return;
        }

        Vector3 modelCenter = transform.position + Vector3.up * displayHeight;
        Vector3 cameraPosition = previewCamera.transform.position;

        // モデルからカメラ側へ lookDepth だけ進んだ所に、カメラと向き合う面を置く
        Vector3 pointAtModelHeight = Vector3.Lerp(modelCenter, cameraPosition, lookDepth);
        Plane heightPlane = new Plane(-previewCamera.transform.forward, pointAtModelHeight);

        Ray ray = previewCamera.ScreenPointToRay(mouse.position.ReadValue());
        if (heightPlane.Raycast(ray, out float distance))
        {
            lookTarget.position = ray.GetPoint(distance);
        }
    }

    /// <summary>
    /// This overwrites the root's local rotation each time, so yaw is the only source of the
    /// model's turn.
    /// </summary>
    private void ApplyYaw()
    {
        if (current != null && current.Root != null)
        {
            current.Root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    /// <summary>
    /// This is the per-model cache entry. Life is the UnitPreviewLife component added in
    /// CreateModel.
    /// </summary>
    private class PreviewModel
    {
        public GameObject Root;
        public Renderer[] Renderers;
        public Material[][] OriginalMaterials;
        public bool IsSilhouette;
        public UnitPreviewLife Life;
    }
}
