/*
 * Keeps an orbit camera on a point on the ground. Each LateUpdate turns mouse presses into a
 * rotate or pan mode, then applies the drag delta and the wheel to four values: pivot, distance,
 * yaw and pitch. ApplyPose rebuilds the transform from these four values alone, so the pivot stays
 * at the centre of the screen. Other scripts read Pivot, and they call SetInputBlocked while the
 * pointer is over a panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// 演出確認シーンの視点担当。
/// 右ドラッグで回転、ホイールで拡大・縮小、中ドラッグか Shift+右ドラッグで平行移動です。
/// 注目点を中心にまわすので、拡大・縮小しても注目点は画面の中央に残ります。
/// </summary>
public class FinisherStudioCamera : MonoBehaviour
{
    [Header("最初の見え方")]
    [Tooltip("最初の注目点(地面の上のメートル。Y は 0 のまま)")]
    [SerializeField]
    private Vector3 startPivot = Vector3.zero;

    [Tooltip("最初の、注目点からの距離(m)")]
    [SerializeField, Min(0.1f)]
    private float startDistance = 6f;

    [Tooltip("最初の見下ろし角度(度)。0 = 真横、90 = 真上から")]
    [SerializeField, Range(0f, 89f)]
    private float startPitch = 12f;

    [Tooltip("最初の向き(度)。0 = 北(+Z)を向いて見る")]
    [SerializeField]
    private float startYaw;

    [Header("動かし方")]
    [Tooltip("回る速さ(マウス 1 ピクセルあたりの度)")]
    [SerializeField, Min(0f)]
    private float rotateSpeed = 0.2f;

    [Tooltip("ホイール 1 目盛りで、距離が変わる割合(0.15 = 15%)。近いほど細かく動く")]
    [SerializeField, Range(0.01f, 0.5f)]
    private float zoomStep = 0.15f;

    [Tooltip("注目点を動かす速さ(マウス 1 ピクセルあたり、距離に対する割合)")]
    [SerializeField, Min(0f)]
    private float panSpeed = 0.0012f;

    [Header("制限(近づきすぎて顔の中に入ったり、遠くへ行きすぎないように)")]
    [SerializeField, Min(0.05f)]
    private float minDistance = 0.4f;

    [SerializeField, Min(0.1f)]
    private float maxDistance = 30f;

    [Tooltip("見下ろし角度の下限(度)。地面の下に回り込まないようにする")]
    [SerializeField, Range(0f, 30f)]
    private float minPitch = 2f;

    [Tooltip("見下ろし角度の上限(度)")]
    [SerializeField, Range(60f, 89f)]
    private float maxPitch = 85f;

    [Tooltip("注目点が、最初の位置から離れてよい範囲(m)。迷子にならないための制限")]
    [SerializeField, Min(1f)]
    private float pivotRange = 20f;

    /// <summary>カメラの注目点。マーカー表示（FinisherStudioMarkers）も同じ点を基準にする。</summary>
    public Vector3 Pivot => pivot;

    private Vector3 pivot;
    private float distance;
    private float yaw;
    private float pitch;
    /// <summary>
    /// UpdateDragState can leave both flags true (a middle press during a right drag). LateUpdate
    /// checks rotation first, so in that case only rotation applies.
    /// </summary>
    private bool isRotating;
    private bool isPanning;
    /// <summary>
    /// Set from outside on every GUI repaint. It makes IsPointerOverUi true, which stops new drags
    /// and wheel zoom from starting, but a drag already running goes on.
    /// </summary>
    private bool isInputBlocked;

    private void Awake()
    {
        ResetView();
    }

    private void LateUpdate()
    {
        Mouse mouse = Mouse.current;
        Keyboard keyboard = Keyboard.current;
        if (mouse == null)
        {
            // With no mouse, the whole frame is skipped, including the F-key reset and ApplyPose.
            return;
        }

        UpdateDragState(mouse, keyboard);
        Vector2 delta = mouse.delta.ReadValue();

        if (isRotating)
        {
            // Example: with rotateSpeed 0.2, a 50-pixel drag to the right adds 10° of yaw. Yaw has
            // no bounds. Pitch is clamped, so the view cannot tip below the ground.
            yaw += delta.x * rotateSpeed;
            pitch = Mathf.Clamp(pitch - (delta.y * rotateSpeed), minPitch, maxPitch);
        }
        else if (isPanning)
        {
            Pan(delta);
        }

        // The wheel zooms whether or not a drag is active.
        ZoomByWheel(mouse);

        if (keyboard != null && keyboard.fKey.wasPressedThisFrame)
        {
            ResetView();
        }

        ApplyPose();
    }

    /// <summary>最初の見え方に戻す。</summary>
    public void ResetView()
    {
        pivot = startPivot;
        pivot.y = 0f;
        // Start values that fall outside the limits are clamped here rather than used as they are.
        distance = Mathf.Clamp(startDistance, minDistance, maxDistance);
        yaw = startYaw;
        pitch = Mathf.Clamp(startPitch, minPitch, maxPitch);
        ApplyPose();
    }

    /// <summary>現在の値をカメラに反映する。</summary>
    public void ApplyPose()
    {
        // Example: with pitch 12, yaw 0 and distance 6, the camera sits about 5.87 m toward -Z and
        // 1.25 m above the pivot, looking down at it.
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        transform.SetPositionAndRotation(pivot - (rotation * Vector3.forward * distance), rotation);
    }

    private void UpdateDragState(Mouse mouse, Keyboard keyboard)
    {
        bool fromCenter = keyboard != null && keyboard.shiftKey.isPressed;

        // Only a press can start a mode. A press over the UI starts nothing, and the state of
        // Shift at the moment of the press decides pan or rotate.
        if (mouse.rightButton.wasPressedThisFrame && !IsPointerOverUi())
        {
            isRotating = !fromCenter;
            isPanning = fromCenter;
        }
        else if (mouse.middleButton.wasPressedThisFrame && !IsPointerOverUi())
        {
            isPanning = true;
        }

        // Releasing the right button ends rotation. Panning ends only when the middle button is up
        // as well.
        if (!mouse.rightButton.isPressed)
        {
            isRotating = false;
            if (!mouse.middleButton.isPressed)
            {
                isPanning = false;
                return;
            }
        }
        else if (isPanning && !mouse.middleButton.isPressed && !fromCenter && !isRotating)
        {
            isPanning = false;
            isRotating = true;
        }
    }

    /// <summary>画面の左右・上下の動きに合わせて、注目点を動かす。横から見るか上から見るかで方向が変わらない。</summary>
    private void Pan(Vector2 delta)
    {
        // The camera axes are flattened onto the ground, so a drag moves the pivot across the
        // floor the same way at any pitch.
        Vector3 right = transform.right;
        Vector3 up = transform.forward;
        right.y = 0f;
        up.y = 0f;
        right.Normalize();
        up.Normalize();

        // 遠くから見ているほど、同じマウスの動きで動く距離を大きくする。
        float amount = panSpeed * distance;
        // Example: with panSpeed 0.0012 and distance 6, each pixel moves the pivot 0.0072 m, so
        // 100 pixels move it 0.72 m. The pivot moves against the drag.
        pivot -= (right * (delta.x * amount)) + (up * (delta.y * amount));
        pivot.y = 0f;

        Vector3 offset = pivot - startPivot;
        offset.y = 0f;
        // The offset is measured from startPivot, and only its ground-plane part counts. A pivot
        // outside the range is pulled back onto the circle of radius pivotRange.
        if (offset.magnitude > pivotRange)
        {
            pivot = startPivot + (offset.normalized * pivotRange);
            pivot.y = 0f;
        }
    }

    private void ZoomByWheel(Mouse mouse)
    {
        float scroll = mouse.scroll.ReadValue().y / 120f;    // ホイール 1 目盛りがおよそ ±120
        if (Mathf.Approximately(scroll, 0f) || IsPointerOverUi())
        {
            return;
        }

        // The zoom is multiplicative. With zoomStep 0.15, one notch forward takes a distance of 6
        // to 5.1, and one notch back takes it to about 7.06.
        distance = Mathf.Clamp(distance * Mathf.Pow(1f - zoomStep, scroll), minDistance, maxDistance);
    }

    /// <summary>スタジオ UI が開いている時は、パネル上のクリックでカメラを動かさない。</summary>
    public void SetInputBlocked(bool blocked)
    {
        isInputBlocked = blocked;
    }

    private bool IsPointerOverUi()
    {
        return isInputBlocked
            || (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject());
    }
}
