using UnityEngine;

/// <summary>
/// 画面全体を覆う絵(ノベル画面・ラボの部屋)を出している間、後ろのメインカメラに何も描かせない係。
/// 覆う側が Acquire、やめる時に Release を呼ぶ。重なって呼ばれても数えて、
/// 最後の Release で元に戻す。
/// </summary>
/// <remarks>
/// カメラは止めずに、描く物を無くすだけにする(止めると Camera.main が見つからなくなるため)。
/// </remarks>
public static class MainCameraBlanker
{
    private static int count;
    private static Camera blanked;
    private static int savedCullingMask;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        count = 0;
        blanked = null;
        savedCullingMask = 0;
    }

    /// <summary>描くのを止める(1つ目の Acquire で止める)</summary>
    public static void Acquire()
    {
        count++;
        if (count > 1)
        {
            return;
        }

        blanked = Camera.main;
        if (blanked == null)
        {
            return;
        }

        // A mask of 0 draws no layer; the camera still clears the screen, which the cover hides.
        savedCullingMask = blanked.cullingMask;
        blanked.cullingMask = 0;
    }

    /// <summary>止めるのをやめる(最後の Release で元に戻す)</summary>
    public static void Release()
    {
        // A Release without a matching Acquire is ignored, so the count never goes negative.
        if (count == 0)
        {
            return;
        }

        count--;
        if (count > 0)
        {
            return;
        }

        // The camera may have gone with its scene; then there is nothing to restore.
        if (blanked != null)
        {
            blanked.cullingMask = savedCullingMask;
        }
        blanked = null;
    }
}
