/*
 * Holds one crowd clip's settings and turns them into a position, rotation and animation time for
 * each member it covers at a given timeline time. The clip asset fills it through Init and
 * InitMotion, and marker names are looked up once, lazily, on the parent rig. TryEvaluate places a
 * member between scattered start and end points around the markers, and faces it toward the look
 * marker or its direction of travel. For walking or running clips, it derives clip time from the
 * distance covered so that steps match ground speed. Per-member variety comes from
 * EndingCrowd.Random01, with a distinct salt for each property.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// トラックの <see cref="EndingCrowdMixer"/> が 読む、クリップの 中身。
///
/// 1 体ずつの ばらつきは、番号と 種から <see cref="EndingCrowd.Random01"/> で 決まるので、
/// 何度 再生しても 同じになる。
/// </summary>
public class EndingCrowdBehaviour : PlayableBehaviour
{
    private double start;
    private double end;
    private int firstMember;
    private int memberCount;
    private string fromMarker;
    private string toMarker;
    private float spreadFrom;
    private float spreadTo;
    private string lookMarker;
    private AnimationClip animation;
    private float animationSpeed;
    private bool loop;
    private float stagger;
    private float speedJitter;
    private EndingEase ease;
    private bool visible;

    /// <summary>
    /// Set on the first Resolve even when lookup fails, so a missing marker warns once and is never
    /// looked up again.
    /// </summary>
    private bool resolved;
    private Transform from;
    private Transform to;
    private Transform look;
    /// <summary>
    /// Distinct salts let placement, delay, speed, loop phase and facing each draw a separate value
    /// for the same member.
    /// </summary>
    private const int SaltPlace = 3;
    private const int SaltDelay = 11;
    private const int SaltSpeed = 17;
    private const int SaltPhase = 23;
    private const int SaltFacing = 29;

    private const float MinTravel = 0.3f;  // これより 短い 道のりは 歩かせない

    /// <summary>
    /// 進む向きへ 向き直る 時間 (秒) と、見る先へ 向き戻す 進み具合の 始まり。
    /// </summary>
    private const float TurnInSeconds = 0.35f;

    /// <summary>
    /// The progress from which a walking member starts turning back toward the look marker.
    /// </summary>
    private const float TurnOutFrom = 0.85f;

    public double Start => start;
    public float RingInner { get; set; }
    public float FacingJitter { get; set; }

    public void Init(double newStart, double newEnd, int newFirst, int newCount, string newFrom, string newTo,
        float newSpreadFrom, float newSpreadTo, string newLook)
    {
        start = newStart;
        end = newEnd;
        firstMember = newFirst;
        memberCount = newCount;
        fromMarker = newFrom;
        toMarker = newTo;
        spreadFrom = newSpreadFrom;
        spreadTo = newSpreadTo;
        lookMarker = newLook;
    }

    public void InitMotion(AnimationClip newAnimation, float newSpeed, bool newLoop, float newStagger,
        float newSpeedJitter, EndingEase newEase, bool newVisible)
    {
        animation = newAnimation;
        animationSpeed = newSpeed;
        loop = newLoop;
        stagger = newStagger;
        speedJitter = newSpeedJitter;
        ease = newEase;
        visible = newVisible;
    }

    /// <summary>この組が 受け持つ 番号か。持ち分の 外の 子に 触れない</summary>
    public bool Covers(int index) => index >= firstMember && index < firstMember + memberCount;

    public double End => end;
    public AnimationClip Animation => animation;
    public bool Visible => visible;

    /// <summary>
    /// 1 体ぶんの 姿を 決めて、群れに 渡す。
    /// </summary>
    public void PoseMember(EndingCrowd crowd, int index, double time)
    {
        // The stride decides whether the clip counts as walking; zero means the member is animated
        // by elapsed time instead.
        float stride = crowd.StrideLength(index, animation);
        if (!TryEvaluate(crowd, index, time, stride, out Vector3 position, out Quaternion rotation, out float clipTime))
        {
            // Any failure hides the member rather than leaving its last pose on screen.
            crowd.Pose(index, false, Vector3.zero, Quaternion.identity, null, 0f);
            return;
        }

        crowd.Pose(index, true, position, rotation, animation, clipTime);
    }

    /// <summary>1 体の 通る 始まりと 終わりと、動く 時間。<see cref="TryEvaluate"/> と 計算を そろえる</summary>
    public bool TryGetPath(EndingCrowd crowd, int index, float stride, out Vector3 from, out Vector3 to, out float moveLength)
    {
        from = to = Vector3.zero;
        moveLength = 0f;
        if (!Resolve(crowd))
        {
            return false;
        }

        // Uses the same length, delay and move length as TryEvaluate, but without the visible
        // check.
        double length = Math.Max(0.01, end - start);
        float delay = Delay(crowd, index, length, stride);
        moveLength = Mathf.Max(0.01f, (float)length - delay);
        GetEnds(crowd, index, out from, out to);
        return true;
    }

    /// <summary>
    /// 1 体の 位置・向き・クリップの 時刻を 求める。隠す組や、目印が ない時は false。
    /// </summary>
    public bool TryEvaluate(EndingCrowd crowd, int index, double time, float stride, out Vector3 position,
        out Quaternion rotation, out float clipTime)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        clipTime = 0f;
        if (!Resolve(crowd) || !visible)
        {
            return false;
        }

        // Only clips with a measured stride are cyclic, and those get no start delay.
        bool cyclic = stride > 0f;
        double length = Math.Max(0.01, end - start);
        // Example: a 10 s clip with stagger 0.2 and a Random01 of 0.5 gives a 1 s delay and a 9 s
        // move. At 5.5 s into the clip, elapsed is 4.5 s and raw progress is 0.5 before easing.
        float delay = Delay(crowd, index, length, stride);
        float elapsed = Mathf.Max(0f, (float)(time - start) - delay);
        float moveLength = Mathf.Max(0.01f, (float)length - delay);
        float progress = EndingEasing.Evaluate(ease, Mathf.Clamp01(elapsed / moveLength));

        GetEnds(crowd, index, out Vector3 a, out Vector3 b);
        position = Vector3.Lerp(a, b, progress);

        // Horizontal travel only; any height difference between the two ends never affects walking
        // or facing.
        Vector3 travel = b - a;
        travel.y = 0f;
        float dist = travel.magnitude;

        // 走る・歩く クリップで、実際に 動く時
        bool walking = cyclic && dist > MinTravel;

        // 見る先が あれば そちらへ、なければ 進む向きへ
        rotation = from.rotation;
        // The from-marker's rotation set above stays in place if the chosen direction turns out
        // too short.
        Vector3 look = this.look != null ? this.look.position - position : travel;
        look.y = 0f;
        if (walking)
        {
            // クリップが 進む向きの ずれを 打ち消す
            Vector3 strideDir = crowd.StrideDirection(index, animation);
            // Turns travel by minus the clip's drift angle, so that facing move lines the clip's
            // drift up with travel. If the clip drifts to the member's right (strideDir (1,0,0),
            // 90°), move is travel turned 90° to the left.
            Vector3 move = Quaternion.AngleAxis(
                -(Mathf.Atan2(strideDir.x, strideDir.z) * Mathf.Rad2Deg), Vector3.up) * (travel / dist);

            if (this.look != null && look.sqrMagnitude > 1e-4f)
            {
                Vector3 toward = look.normalized;
                // 歩き出しで 進む向きへ 向き、着く前に 見る先へ 向き戻す
                float turnIn = Mathf.SmoothStep(0f, 1f,
                    Mathf.Clamp01(elapsed / Mathf.Min(TurnInSeconds, moveLength * MinTravel)));
                float turnOut = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TurnOutFrom, 1f, progress));
                // Blends from look toward move over the turn-in window, then back toward look over
                // the last 15% of progress.
                look = Vector3.Slerp(Vector3.Slerp(toward, move, turnIn), toward, turnOut);
            }
            else
            {
                look = move;
            }
        }

        if (look.sqrMagnitude > 0.0001f)
        {
            rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
        }

        // 1 体ずつの 向きの ばらつき
        if (FacingJitter > 0f)
        {
            // Adds a fixed yaw of up to ±FacingJitter degrees per member, after the facing
            // direction has been chosen.
            rotation = rotation * Quaternion.AngleAxis(
                FacingJitter * ((crowd.Random01(index, SaltFacing) * 2f) - 1f), Vector3.up);
        }

        if (animation != null)
        {
            float sampleLength = Mathf.Max(0.01f, animation.length);
            if (walking)
            {
                // 進んだ 道のりを 歩幅で 割った 歩数。着いた後も 同じ 速さで 足を 進める
                float phase = progress * dist / stride;  // main
                float tailUnits = Mathf.Max(0f, elapsed - moveLength);
                // For walking clips the delay is zero, so elapsed exceeds moveLength only past the
                // clip's end. The extra time keeps cycles going at the average speed dist /
                // moveLength.
                phase += tailUnits * (dist / moveLength) / stride;  // tail
                clipTime = phase * sampleLength;
            }
            else
            {
                // Non-walking clips run on elapsed time, with speed scaled by up to ±speedJitter
                // per member.
                float speed = animationSpeed * (1f + (speedJitter * ((crowd.Random01(index, SaltSpeed) * 2f) - 1f)));
                clipTime = elapsed * speed;
            }

            if (loop)
            {
                // Looping adds a per-member offset of up to one clip length so members are out of
                // step. Without loop, the clip holds its last frame.
                clipTime = Mathf.Repeat(clipTime + (crowd.Random01(index, SaltPhase) * sampleLength), sampleLength);
            }
            else
            {
                clipTime = Mathf.Min(clipTime, sampleLength);
            }
        }

        return true;
    }

    // 走る・歩く クリップでは 遅らせない
    private float Delay(EndingCrowd crowd, int index, double length, float stride)
        => stride > 0f ? 0f : (float)(length * stagger) * crowd.Random01(index, SaltDelay);

    // 目印の まわりに 散らばった、始まりと 終わりの 位置
    private void GetEnds(EndingCrowd crowd, int index, out Vector3 from, out Vector3 to)
    {
        // Each member keeps the same offset at both ends, scaled by spreadFrom and spreadTo, so
        // the group keeps its layout while it grows or shrinks.
        Vector2 offset = crowd.DiscOffset(index, SaltPlace);
        // Ring mode maps a radius r in [0,1] to [RingInner,1]. With RingInner 0.7, a point at 0.5
        // moves to 0.85; a point exactly at the centre is left alone.
        if (RingInner > 0f && offset.sqrMagnitude > 1e-6f)
        {
            // 輪にする時は、内側の 半径より 内に 入れない
            offset = offset.normalized * Mathf.Lerp(RingInner, 1f, offset.magnitude);
        }

        Vector3 around = new Vector3(offset.x, 0f, offset.y);

        from = this.from.position + (around * spreadFrom);
        // Without a to marker, the member stays around the from marker.
        to = (this.to != null ? this.to.position : this.from.position) + (around * spreadTo);
    }

    private bool Resolve(EndingCrowd crowd)
    {
        if (!resolved)
        {
            resolved = true;
            // Markers are looked up on an EndingCinematicRig above the crowd. Without one, all
            // three stay null and evaluation fails.
            EndingCinematicRig rig = crowd.GetComponentInParent<EndingCinematicRig>();
            if (rig != null)
            {
                from = rig.FindMarker(fromMarker);
                to = rig.FindMarker(toMarker);
                look = rig.FindMarker(lookMarker);
            }

            if (from == null)
            {
                Debug.LogWarning($"[エンドの映像] 群れの目印「{fromMarker}」がリグにありません。", crowd);
            }
        }

        // Only the from marker is required.
        return from != null;
    }
}
