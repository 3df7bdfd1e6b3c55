/*
 * Places the bound camera each frame between two rig markers. On the first frame that finds a rig
 * above the camera, it resolves the from, to and look-at markers by name and caches them. The
 * clip's local time over its duration, after easing, drives position, rotation and field of view
 * together. A look-at marker replaces the interpolated rotation, and an optional Perlin-noise
 * shake is layered on top.
 */
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// カメラの動きの中身。毎フレーム両方の目印から位置・向き・画角を求めて置く
///
/// 目印はリグから最初の一回だけ取る。
/// </summary>
public class EndingCameraBehaviour : PlayableBehaviour
{
    private string fromMarker;
    private string toMarker;
    private string lookAtMarker;
    private float fovFrom;
    private float fovTo;
    private EndingEase ease;
    private float shake;

    private bool resolved;
    private Transform from;
    private Transform to;
    private Transform lookAt;

    public void Init(string from, string to, string look,
        float fovStart, float fovEnd, EndingEase newEase, float newShake)
    {
        fromMarker = from;
        toMarker = to;
        lookAtMarker = look;
        fovFrom = fovStart;
        fovTo = fovEnd;
        ease = newEase;
        shake = newShake;
    }

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        var camera = playerData as Camera;
        if (camera == null)
        {
            return;
        }

        // resolved is set only once a rig is found, so a camera without a rig retries the lookup
        // every frame.
        if (!resolved)
        {
            var rig = camera.GetComponentInParent<EndingCinematicRig>();
            if (rig == null)
            {
                return;
            }
            from = rig.FindMarker(fromMarker);
            to = rig.FindMarker(toMarker);
            lookAt = rig.FindMarker(lookAtMarker);
            resolved = true;
            // The warning is logged only once, and the camera is then left untouched for the rest
            // of this clip.
            if (from == null)
            {
                Debug.LogWarning(
                    $"[エンドの映像] カメラの目印「{fromMarker}」がリグにありません。", camera);
            }
        }
        if (from == null)
        {
            return;
        }

        double duration = playable.GetDuration();
        // Unlike the state mixer, this uses the clip's own local time. For example, duration 4 and
        // local time 1 give 0.25 before easing.
        float progress = duration > 0d
            ? (float)(playable.GetTime() / duration)
            : 0f;
        float eased = EndingEasing.Evaluate(ease, progress);

        // With no to marker, the target is the from marker itself, so the camera holds still apart
        // from field of view and shake.
        Transform target = to != null ? to : from;
        Vector3 position = Vector3.Lerp(from.position, target.position, eased);
        Quaternion rotation;
        if (lookAt != null)
        {
            rotation = Quaternion.LookRotation(lookAt.position - position, Vector3.up);
        }
        else
        {
            rotation = Quaternion.Slerp(from.rotation, target.rotation, eased);
        }

        // 手持ちのようなわずかな揺れ(クリップの時刻から求めるので、同じ時刻なら同じ揺れ)
        if (shake > 0f)
        {
            float timing = (float)playable.GetTime();
            // Perlin noise gives roughly 0..1; subtracting 0.5 and doubling makes it about -1..1,
            // then it is scaled to ±shake degrees. For example, shake 1 and noise 0.75 give 0.5°.
            // Pitch and yaw sample different lines at different speeds, so they drift
            // independently.
            float pitch = (Mathf.PerlinNoise(timing * 0.6f, 0.1f) - 0.5f) * 2f * shake;
            float yaw = (Mathf.PerlinNoise(0.7f, timing * 0.5f) - 0.5f) * 2f * shake;
            rotation *= Quaternion.Euler(pitch, yaw, 0f);
        }

        camera.transform.SetPositionAndRotation(position, rotation);
        camera.fieldOfView = Mathf.Lerp(fovFrom, fovTo, eased);
    }
}
