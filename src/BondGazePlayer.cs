using UnityEngine;

/// <summary>
/// 絆モーションの目線。役の首と目を、相手役の顔へ向ける(相手役がいない時はカメラを見る)。
/// 動き(アニメーション)が骨を書いた後に重ねるので、骨を回すのは LateUpdate で行う。
/// 強さは演出の時刻で決まる(<see cref="Apply"/> で時刻を受け取る)。
/// </summary>
public class BondGazePlayer : MonoBehaviour
{
    /// <summary>目だけで向く一番大きな角度(度)。これより先は向かない。</summary>
    private const float MaxEyeAngle = 25f;

    /// <summary>回す骨 1 本分。</summary>
    private struct Bone
    {
        public Transform Transform;
        /// <summary>骨の回転からモデルの前向きへの回転(作った時の姿勢で測る)。</summary>
        public Quaternion ToFace;
        /// <summary>動きが書いた、回す前の姿勢(ローカル)。</summary>
        public Quaternion Base;
        /// <summary>前のフレームで、ここが書いた姿勢(ローカル)。</summary>
        public Quaternion Written;
        public bool HasWritten;
    }

    private Bone head;
    private Bone leftEye;
    private Bone rightEye;
    private Animator partner;
    private BondFaceSettings settings;
    private float weight;

    /// <summary>
    /// 目線を付ける。目線の設定が無い時や、頭の骨が無い時は null。
    /// </summary>
    /// <param name="model">役のモデル</param>
    /// <param name="animator">役の Animator(骨を取るのに使う)</param>
    /// <param name="partnerAnimator">相手役の Animator(いなければ null。その時はカメラを見る)</param>
    /// <param name="settings">絆モーション用の顔の設定</param>
    /// <param name="logLabel">ログに書く名前</param>
    public static BondGazePlayer Create(GameObject model, Animator animator, Animator partnerAnimator, BondFaceSettings settings, string logLabel)
    {
        if (model == null || animator == null || settings == null || !settings.HasGaze)
        {
            return null;
        }

        // Bones are only looked up on humanoid rigs, so a generic rig counts as having no head.
        Transform headBone = animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
        if (headBone == null)
        {
            Debug.Log($"[フィニッシャー] {logLabel}:モデルに頭の骨が無いので、目線は動かしません。", model);
            return null;
        }

        BondGazePlayer player = model.AddComponent<BondGazePlayer>();
        Quaternion modelRotation = animator.transform.rotation;
        player.head = CreateBone(headBone, modelRotation);
        player.leftEye = CreateBone(animator.GetBoneTransform(HumanBodyBones.LeftEye), modelRotation);
        player.rightEye = CreateBone(animator.GetBoneTransform(HumanBodyBones.RightEye), modelRotation);
        player.partner = partnerAnimator;
        player.settings = settings;
        return player;
    }

    private static Bone CreateBone(Transform transform, Quaternion modelRotation)
    {
        // Measured in the pose the model has when created, where every bone still faces the model's
        // forward. Later the offset follows the bone.
        return new Bone
        {
            Transform = transform,
            ToFace = transform != null ? Quaternion.Inverse(transform.rotation) * modelRotation : Quaternion.identity,
        };
    }

    /// <summary>演出の時刻(秒)から、目線の強さを決める(骨は LateUpdate で回す)。</summary>
    public void Apply(float time)
    {
        weight = settings != null ? settings.GetGazeWeight(time) : 0f;
    }

    private void LateUpdate()
    {
        TakeBase(ref head);
        TakeBase(ref leftEye);
        TakeBase(ref rightEye);

        Vector3 target;
        if (weight > 0f && TryGetTarget(out target))
        {
            // The head takes its share first, limited to the max angle. The eyes then turn the rest
            // of the way from where the head now points.
            float headAmount = weight * settings.GazeHeadShare;
            Turn(head, target, settings.GazeMaxHeadAngle, headAmount);
            Turn(leftEye, target, MaxEyeAngle, weight);
            Turn(rightEye, target, MaxEyeAngle, weight);
        }

        Remember(ref head);
        Remember(ref leftEye);
        Remember(ref rightEye);
    }

    /// <summary>
    /// 動きが骨を書き直さなかったフレーム(止めている間など)は、前に回した分が重ならないよう、
    /// 回す前の姿勢に戻してから回す。
    /// </summary>
    private static void TakeBase(ref Bone bone)
    {
        if (bone.Transform == null)
        {
            return;
        }
        Quaternion now = bone.Transform.localRotation;
        if (!bone.HasWritten || now != bone.Written)
        {
            bone.Base = now;
        }
        bone.Transform.localRotation = bone.Base;
    }

    private static void Remember(ref Bone bone)
    {
        if (bone.Transform == null)
        {
            return;
        }
        bone.Written = bone.Transform.localRotation;
        bone.HasWritten = true;
    }

    private static void Turn(Bone bone, Vector3 target, float maxAngle, float amount)
    {
        if (bone.Transform == null || amount <= 0f)
        {
            return;
        }
        Vector3 face = bone.Transform.rotation * bone.ToFace * Vector3.forward;
        Vector3 toTarget = target - bone.Transform.position;
        float angle = Vector3.Angle(face, toTarget);
        if (angle < 0.01f || toTarget.sqrMagnitude < 0.0001f)
        {
            return;
        }
        // Only part of the full turn is taken when the target lies past maxAngle. Example: a target
        // 70° aside with a 35° limit and amount 0.5 turns the bone 17.5°.
        float part = Mathf.Min(angle, maxAngle) / angle * amount;
        Quaternion turn = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(face, toTarget), part);
        bone.Transform.rotation = turn * bone.Transform.rotation;
    }

    /// <summary>見る点。相手役の頭(骨が無ければ相手役の位置の少し上)、相手役がいなければカメラ。</summary>
    private bool TryGetTarget(out Vector3 target)
    {
        if (partner != null)
        {
            Transform partnerHead = partner.isHuman ? partner.GetBoneTransform(HumanBodyBones.Head) : null;
            target = partnerHead != null ? partnerHead.position : partner.transform.position + Vector3.up * 1.5f;
            return true;
        }
        Camera camera = Camera.main;
        target = camera != null ? camera.transform.position : Vector3.zero;
        return camera != null;
    }
}
