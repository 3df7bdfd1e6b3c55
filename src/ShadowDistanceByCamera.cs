/*
 * Rewrites the shadow distance and cascade splits of the active URP asset every LateUpdate from
 * the camera controller's distance, rounded to a step read from BattleRenderQuality. The first
 * time it touches an asset it records that asset's original values. Restore writes them back and
 * clears the applied values; it runs on disable, on a quality-level change, and before switching
 * to another asset, so the next LateUpdate re-records from whichever asset is active then.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// カメラの距離に合わせて、影が落ちる距離と段の分け方を変える。
///
/// 影の距離は UniversalRenderPipelineAsset の値だが、共有アセットなので、
/// 無効になる時や品質レベルが変わった時に必ず元に戻す。
///
/// 距離を段階に丸めるのは、カメラが毎フレーム動いている間に値も毎フレーム変わって
/// 影が焼き直され続けないようにするため。
///
/// 品質レベルごとの影の距離は BattleRenderQuality.asset で調整する。
/// </summary>
[RequireComponent(typeof(Camera))]
public class ShadowDistanceByCamera : MonoBehaviour
{
    // 実際に反映した値(影の距離・丸めたカメラの距離)。
    private float appliedDistance = -1f;
    /// <summary>
    /// The -1 values mean nothing has been applied yet. The early return in Apply needs
    /// appliedDistance &gt; 0, so after Restore the next Apply always writes.
    /// </summary>
    private float appliedCameraDistance = -1f;

    /// <summary>
    /// Optional. Without it, LateUpdate never calls Apply.
    /// </summary>
    private GameCameraController cameraController;

    private UniversalRenderPipelineAsset changedAsset;
    private float originalDistance;
    private float originalCascade2;
    private Vector3 originalCascade4;

    private void Awake()
    {
        cameraController = GetComponent<GameCameraController>();
    }

    private void OnEnable()
    {
        // 品質レベルが変わったら(設定から切り替えた時など)、元に戻して
        // 次のフレームでその時の品質から作り直す。
        QualitySettings.activeQualityLevelChanged += HandleQualityChanged;
    }

    private void OnDisable()
    {
        QualitySettings.activeQualityLevelChanged -= HandleQualityChanged;
        Restore();
    }

    private void LateUpdate()
    {
        if (cameraController != null)
        {
            Apply(cameraController.CurrentDistance, QualitySettings.GetQualityLevel());
        }
    }

    private void HandleQualityChanged(int previousLevel, int currentLevel)
    {
        Restore();
    }

    /// <summary>その時のカメラの距離に合わせて、影が落ちる距離を変える。</summary>
    public void Apply(float cameraDistance, int level)
    {
        var quality = BattleRenderQuality.Load();
        var entry = quality != null ? quality.ForLevel(level) : null;

        // 現在の品質に対応するアセット(なければ既定)。
        var urpAsset = QualitySettings.renderPipeline as UniversalRenderPipelineAsset;
        if (urpAsset == null)
        {
            urpAsset = UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline
                as UniversalRenderPipelineAsset;
        }
        if (entry == null || urpAsset == null)
        {
            return;
        }

        // On an asset change, the old asset is restored first; only then are the new asset's
        // originals recorded, so neither asset keeps modified values that Restore cannot undo.
        if (urpAsset != changedAsset)
        {
            Restore();
            changedAsset = urpAsset;
            originalDistance = urpAsset.shadowDistance;
            originalCascade2 = urpAsset.cascade2Split;
            originalCascade4 = urpAsset.cascade4Split;
        }

        var step = quality.ShadowDistanceStep;
        // Example: step 5 and camera distance 12.6 give 12.6/5 = 2.52, which rounds to 3, so 15. A
        // distance of 1 rounds to 0 and Max lifts it to 5, so the result never drops below one
        // step.
        var roundedCameraDistance = Mathf.Max(step, Mathf.Round(cameraDistance / step) * step);
        // The asset is written only when the rounded distance changes, not on every frame the
        // camera moves.
        if (Mathf.Approximately(roundedCameraDistance, appliedCameraDistance) && appliedDistance > 0f)
        {
            return;
        }

        var targetDistance = entry.ShadowDistanceFor(roundedCameraDistance);
        appliedCameraDistance = roundedCameraDistance;
        appliedDistance = targetDistance;

        urpAsset.shadowDistance = targetDistance;

        // 分割の割合は「今の影が届く奥行き」に対するカメラの距離から組み立てる。
        var cascade2 = (roundedCameraDistance + quality.CascadePadding) / targetDistance;
        urpAsset.cascade2Split = Mathf.Clamp(cascade2, 0.15f, 0.8f);

        // 4段の時は、どの境も手前の境より少し奥になるようにする。
        var firstSplit = Mathf.Clamp(roundedCameraDistance * 0.6f / targetDistance, 0.05f, 0.5f);
        var secondSplit = Mathf.Clamp(cascade2, firstSplit + 0.05f, 0.8f);
        var thirdSplit = Mathf.Clamp(
            (roundedCameraDistance * 2f + quality.CascadePadding) / targetDistance,
            secondSplit + 0.05f, 0.95f);
        urpAsset.cascade4Split = new Vector3(firstSplit, secondSplit, thirdSplit);
    }

    /// <summary>変えた値を元に戻す。</summary>
    public void Restore()
    {
        // With no changed asset this only resets the applied values.
        if (changedAsset != null)
        {
            changedAsset.shadowDistance = originalDistance;
            changedAsset.cascade2Split = originalCascade2;
            changedAsset.cascade4Split = originalCascade4;
        }

        changedAsset = null;
        appliedDistance = -1f;
        appliedCameraDistance = -1f;
    }
}
