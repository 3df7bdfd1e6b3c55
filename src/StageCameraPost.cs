/*
 * Turns URP post-processing on for a camera and switches its volume effects by swapping the
 * camera's Volume Layer Mask between empty and the mask it had the first time Apply saw it.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// ステージのカメラのポストプロセスの設定。
///
/// ポストプロセスは常にオンにし、色味(Volume)を映すかどうかを
/// Volume Layer Mask で切り替える。映さない時はマスクを空にし、
/// 映す時は最初に覚えておいたマスクに戻す。
/// </summary>
public class StageCameraPost : MonoBehaviour
{
    // このコンポーネントを付けた時点の、カメラの元の Volume Layer Mask。
    private LayerMask originalMask;

    /// <summary>
    /// The first call for a camera adds this component to store its mask. Later calls reuse it, so
    /// the stored mask is never replaced by an emptied one.
    /// </summary>
    public static void Apply(Camera camera, bool hasVolume)
    {
        if (camera == null)
        {
            return;
        }

        UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();

        StageCameraPost post;
        if (!camera.TryGetComponent(out post))
        {
            post = camera.gameObject.AddComponent<StageCameraPost>();
            post.originalMask = data.volumeLayerMask;
        }

        data.renderPostProcessing = true;
        // Mask 0 matches no layer, so no volume applies.
        data.volumeLayerMask = hasVolume ? post.originalMask : (LayerMask)0;

        // NaN が出た時の画面崩れを防ぐ。
        data.stopNaN = true;
    }
}
