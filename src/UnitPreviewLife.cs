using UnityEngine;
using UniVRM10;

/// <summary>
/// 立っている子を生きて見せる世話。モデルを入れた物の一番上に付ける。
/// - まばたき(VRM の表情 blink)。止めることもできる
/// - 見る先(カメラ・相手の頭・注視点)へ首を向ける。体の正面から上限の角度まで、設定の強さで
/// - 呼吸で胸を少し動かす
/// - 居眠り(首を垂れて目を閉じる)と、選んだ時のうなずき
/// どれもアニメーションの後(LateUpdate)に、今の姿勢へ足す。
/// </summary>
public class UnitPreviewLife : MonoBehaviour
{
    private static readonly ExpressionKey BlinkKey = ExpressionKey.CreateFromPreset(ExpressionPreset.blink);

    private PreviewLifeSettings settings;
    private Transform target;
    private Transform head;
    private Transform chest;
    private Vrm10Instance vrm;

    // 首の今の向き(体の正面からの度)
    private float yaw;
    private float pitch;
    private bool snapPending = true;

    // まばたき
    private float nextBlink;
    private float blinkElapsed = -1f;
    private float lastBlinkWeight;
    private bool blinkFrozen;

    private float stare;
    private bool dozing;
    private float dozeBlend;
    private float selectElapsed = -1f;
    private float breathTime;

    // What was written last frame, so a pose no animation rewrote is not offset twice.
    private Quaternion headBase;
    private Quaternion headWritten;
    private bool headWrittenValid;
    private Quaternion chestBase;
    private Quaternion chestWritten;
    private bool chestWrittenValid;

    /// <summary>見る先と決め事を渡して始める。決め事が無ければ既定の値を使う。</summary>
    public void Setup(Transform lookTarget, PreviewLifeSettings lifeSettings)
    {
        target = lookTarget;
        settings = lifeSettings ?? new PreviewLifeSettings();

        Animator animator = GetComponentInChildren<Animator>(true);
        if (animator != null && animator.isHuman)
        {
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            chest = animator.GetBoneTransform(HumanBodyBones.Chest);
        }
        vrm = GetComponentInChildren<Vrm10Instance>(true);

        headWrittenValid = false;
        chestWrittenValid = false;
        snapPending = true;
        ScheduleBlink();
    }

    /// <summary>見る先を変える(null で首をまっすぐに戻す)。snap で首をすぐ向ける。</summary>
    public void SetTarget(Transform lookTarget, bool snap = false)
    {
        target = lookTarget;
        if (snap)
        {
            snapPending = true;
        }
    }

    /// <summary>次の LateUpdate で、首を見る先へすぐ合わせる。</summary>
    public void SnapHeadNow()
    {
        snapPending = true;
    }

    /// <summary>居眠り(首を垂れて目を閉じる)。</summary>
    public void SetDozing(bool doze)
    {
        dozing = doze;
    }

    /// <summary>まばたきを止める(目は開けたまま)。</summary>
    public void SetBlinkFrozen(bool frozen)
    {
        blinkFrozen = frozen;
        if (frozen)
        {
            blinkElapsed = -1f;
        }
        else
        {
            ScheduleBlink();
        }
    }

    /// <summary>見る先を見つめる強さ(0〜1)。1 で首を見る先へまっすぐ向ける。</summary>
    public void SetStare(float amount)
    {
        stare = Mathf.Clamp01(amount);
    }

    /// <summary>選んだ時に、小さくうなずく。</summary>
    public void PlaySelectMotion()
    {
        if (settings != null && settings.selectNodAngle > 0f)
        {
            selectElapsed = 0f;
        }
    }

    private void LateUpdate()
    {
        if (settings == null)
        {
            return;
        }
        // Unscaled, so the figures keep breathing and blinking while the game is paused.
        float dt = Time.unscaledDeltaTime;
        dozeBlend = Mathf.MoveTowards(dozeBlend, dozing ? 1f : 0f, dt);

        StepHead(dt);
        StepBreath(dt);
        StepBlink(dt);
    }

    private void StepHead(float dt)
    {
        float wantYaw = 0f;
        float wantPitch = 0f;
        if (target != null && head != null)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (target.position - head.position);
            float flat = Mathf.Sqrt(local.x * local.x + local.z * local.z);
            // Positive pitch tilts the head down, so a target above the head gives a negative
            // angle.
            float toYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float toPitch = -Mathf.Atan2(local.y, Mathf.Max(0.0001f, flat)) * Mathf.Rad2Deg;
            // Staring raises the weight towards 1; dozing fades the look out.
            float weight = Mathf.Lerp(settings.headWeight, 1f, stare) * (1f - dozeBlend);
            wantYaw = Mathf.Clamp(toYaw, -settings.headMaxYaw, settings.headMaxYaw) * weight;
            wantPitch = Mathf.Clamp(toPitch, -settings.headMaxPitch, settings.headMaxPitch) * weight;
        }

        if (snapPending)
        {
            yaw = wantYaw;
            pitch = wantPitch;
            snapPending = false;
        }
        else
        {
            // Exponential follow: with a speed of 4, about 98% of the way is covered in one
            // second, whatever the frame rate.
            float follow = 1f - Mathf.Exp(-settings.headSpeed * dt);
            yaw = Mathf.Lerp(yaw, wantYaw, follow);
            pitch = Mathf.Lerp(pitch, wantPitch, follow);
        }

        float nod = 0f;
        if (selectElapsed >= 0f)
        {
            selectElapsed += dt;
            float t = selectElapsed / settings.selectNodTime;
            if (t >= 1f)
            {
                selectElapsed = -1f;
            }
            else
            {
                nod = settings.selectNodAngle * Mathf.Sin(t * Mathf.PI);
            }
        }

        if (head == null)
        {
            return;
        }
        float totalPitch = pitch + nod + settings.dozeAngle * dozeBlend;
        Quaternion body = transform.rotation;
        Quaternion offset = body * Quaternion.Euler(totalPitch, yaw, 0f) * Quaternion.Inverse(body);
        headBase = BaseOf(head, headWrittenValid, headWritten, headBase);
        // The turn is applied in world space about the body's axes, on top of the animated pose.
        head.rotation = offset * (head.parent != null ? head.parent.rotation * headBase : headBase);
        headWritten = head.localRotation;
        headWrittenValid = true;
    }

    private void StepBreath(float dt)
    {
        if (chest == null || settings.breathAngle <= 0f)
        {
            return;
        }
        breathTime += dt;
        float angle = settings.breathAngle * Mathf.Sin(breathTime * Mathf.PI * 2f / settings.breathPeriod);
        chestBase = BaseOf(chest, chestWrittenValid, chestWritten, chestBase);
        chest.localRotation = chestBase * Quaternion.Euler(angle, 0f, 0f);
        chestWritten = chest.localRotation;
        chestWrittenValid = true;
    }

    /// <summary>
    /// 足す前の姿勢。アニメーションが書き換えていなければ(前のフレームに書いたままなら)前の元の姿勢を使う。
    /// </summary>
    private static Quaternion BaseOf(Transform bone, bool writtenValid, Quaternion written, Quaternion previousBase)
    {
        return writtenValid && bone.localRotation == written ? previousBase : bone.localRotation;
    }

    private void StepBlink(float dt)
    {
        float weight = 0f;
        if (!blinkFrozen)
        {
            if (blinkElapsed >= 0f)
            {
                blinkElapsed += dt;
                // A triangle: closing over the first half of blinkTime, opening over the second.
                float t = blinkElapsed / settings.blinkTime;
                weight = t < 0.5f ? t * 2f : Mathf.Max(0f, 2f - t * 2f);
                if (t >= 1f)
                {
                    blinkElapsed = -1f;
                    ScheduleBlink();
                }
            }
            else if (Time.unscaledTime >= nextBlink)
            {
                blinkElapsed = 0f;
            }
        }
        // Dozing closes the eyes whatever the blink does.
        weight = Mathf.Max(weight, dozeBlend);

        // Only written while the eyes move, so an expression that closes the eyes on purpose is
        // not overwritten with 0 on every frame.
        if (vrm != null && vrm.Runtime != null && (weight > 0f || lastBlinkWeight > 0f))
        {
            vrm.Runtime.Expression.SetWeight(BlinkKey, weight);
        }
        lastBlinkWeight = weight;
    }

    private void ScheduleBlink()
    {
        if (settings == null)
        {
            return;
        }
        float max = Mathf.Max(settings.blinkIntervalMin, settings.blinkIntervalMax);
        nextBlink = Time.unscaledTime + Random.Range(settings.blinkIntervalMin, max);
    }
}
