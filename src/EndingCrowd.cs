/*
 * Spawns a configurable number of look-alike figures as children, each cloned from a unit prefab's
 * model, and poses them one at a time on request. Spawn fills four parallel lists indexed by
 * member number: the member transform, the object clips are sampled on, the humanoid hips bone,
 * and that object's resting local position. Every other method reads these lists by the same
 * index. Pose samples a clip on a member and cancels the clip's own horizontal drift using a
 * stride that is measured once per clip and cached, so only the member transform carries the
 * travel. Random01 and DiscOffset give per-member values that depend only on index, salt and seed.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 遠くにいる人たち。ユニット本体を増やさず、見た目だけを複製する。
/// 動く先と時間は <see cref="EndingCrowdClip"/> が持つ。
///
/// ここは、役者を 並べ、出し入れする 所 だけ。
/// 増やしても、当たり判定も、ユニットの登録も、見る先の対象にもならない。
/// </summary>
public class EndingCrowd : MonoBehaviour
{
    [Tooltip("何体出すか。仮置き")]
    [SerializeField, Min(1)] private int count = 18;

    [Tooltip("背の高さ(m)と、1体ずつのばらつき(割合)。仮置き")]
    [SerializeField, Min(0.5f)] private float height = 1.8f;
    [SerializeField, Range(0f, 0.3f)] private float heightJitter = 0.06f;

    [Tooltip("ばらつきの種(変えると、並び方が変わる)")]
    [SerializeField] private int seed = 7;

    [Tooltip("群れのモデルにするユニットのプレハブ(ModelRoot だけ使う)")]
    [SerializeField] private Unit modelPrefab;

    /// <summary>
    /// Parallel lists: entry i of each list belongs to member i, so they are filled together in
    /// Spawn and cleared together in DespawnImmediateOrNot.
    /// </summary>
    private readonly List<Transform> members = new List<Transform>();
    private readonly List<GameObject> animated = new List<GameObject>();  // クリップを 流す 先
    /// <summary>
    /// Holds null for a member whose Animator is missing or not humanoid. MeasureStride then yields
    /// zero, so that member's clips are treated as not walking or running.
    /// </summary>
    private readonly List<Transform> hips = new List<Transform>();
    private readonly List<Vector3> restPositions = new List<Vector3>();  // 1 体ずつ の もとの位置
    // クリップごとの 歩幅
    private readonly Dictionary<AnimationClip, Vector3> strides = new Dictionary<AnimationClip, Vector3>();

    public int Count => count;
    /// <summary>
    /// Count is the configured number, and SpawnedCount is what exists now. SpawnedCount is zero
    /// after a failed Spawn or after any despawn.
    /// </summary>
    public int SpawnedCount => members.Count;

    public Unit ModelPrefab => modelPrefab;

    /// <summary>
    /// Only stores the values; nothing is respawned until Spawn is called again.
    /// </summary>
    public void Setup(Unit newModelPrefab, int newCount, float newHeight, int newSeed)
    {
        modelPrefab = newModelPrefab;
        count = newCount;
        height = newHeight;
        seed = newSeed;
    }

    /// <summary>子に 1 体ずつ 作る。false は 作れなかった時</summary>
    public bool Spawn()
    {
        // Clears any earlier members first, so calling Spawn twice replaces the crowd rather than
        // adding to it.
        DespawnImmediateOrNot(Application.isPlaying);
        if (modelPrefab == null)
        {
            Debug.LogWarning($"[エンドの映像] 群れ「{name}」のモデルのプレハブがありません。群れは出しません。", this);
            return false; // 「作った」と 返さない
        }

        for (int i = 0; i < count; i++)
        {
            Transform member = new GameObject($"Member_{i:00}").transform;
            member.SetParent(transform, false);

            // 見栄えを 整えた 入れ物 (向き・位置・大きさ)。役者が 動かすのは 外の member だけ
            Transform body = new GameObject("Body").transform;
            body.SetParent(member, false);

            // A null clone counts as failure for the whole crowd, and the members made so far are
            // removed below.
            GameObject clone = EndingModelFit.CloneModel(modelPrefab, body);
            if (clone == null)
            {
                Debug.LogWarning($"[エンドの映像] 群れ「{name}」:{modelPrefab.name} に ModelRoot がありません。群れは出しません。", this);
                DespawnImmediateOrNot(Application.isPlaying);
                return false; // 作りかけの物を 置いて 返さない
            }

            Renderer[] parts = clone.GetComponentsInChildren<Renderer>(false);
            // The target height is height scaled by up to ±heightJitter. With 1.8 m, 0.06 and a
            // Random01 of 0.75, the factor is 1 + 0.06 × 0.5, which gives 1.854 m.
            EndingModelFit.FitHeight(member, body, parts,
                height * (1 + (heightJitter * ((Random01(i, 1) * 2f) - 1f))));

            Animator animator = clone.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                animator.Rebind();
            }

            // Members start hidden; Pose shows them once a clip covers them.
            member.gameObject.SetActive(false);
            members.Add(member);
            // Clips are sampled on the Animator's object when there is one, and otherwise on the
            // clone itself.
            GameObject motionTarget = animator != null
                ? animator.gameObject
                : clone;
            animated.Add(motionTarget);
            // 腰の 骨。ここから 歩幅を 測る
            hips.Add(animator != null && animator.isHuman
                ? animator.GetBoneTransform(HumanBodyBones.Hips)
                : null);
            // Recorded before any sampling, so Pose can rebuild the offset from this rest position
            // every frame instead of accumulating drift.
            restPositions.Add(motionTarget.transform.localPosition);
        }

        return true;
    }

    /// <summary>子を消す。再生中は、次のフレームで消す</summary>
    public void Despawn() => DespawnImmediateOrNot(Application.isPlaying);

    /// <summary>子を すぐに 消す</summary>
    public void DespawnImmediate() => DespawnImmediateOrNot(false);

    /// <summary>
    /// 見た目を 1 体ぶん 変える。見えない役者は 隠す
    /// </summary>
    public void Pose(int index, bool visible, Vector3 position, Quaternion rotation, AnimationClip clip, float clipTime)
    {
        // Ignores indices outside the spawned range and members that have already been destroyed.
        if (index < 0 || index >= members.Count || members[index] == null)
        {
            return;
        }

        Transform member = members[index];
        if (member.gameObject.activeSelf != visible)
        {
            // 変わった時だけ
            member.gameObject.SetActive(visible);
        }

        if (!visible)
        {
            return;
        }

        member.SetPositionAndRotation(position, rotation);

        if (clip != null && animated[index] != null)
        {
            GameObject model = animated[index];
            clip.SampleAnimation(model, clipTime);

            // クリップが 進めたぶんを 歩幅ぶん 戻す。進むのは member の 位置だけ
            Vector3 stride = MeasureStride(index, clip);
            // phase is the share of one clip cycle reached. For example, clipTime 0.5 s of a 1 s
            // clip with a measured stride of 1.2 m forward pulls the model back 0.6 m. The stride
            // is converted into the parent's space through the model's local rotation and scale.
            float phase = clip.length > 0.01f
                ? clipTime / clip.length
                : 0f;
            Transform trans = model.transform;
            trans.localPosition = restPositions[index] - (trans.localRotation * Vector3.Scale(trans.localScale, stride * phase));
        }
    }

    /// <summary>
    /// 走る・歩く クリップの、ひとまわりでの 水平の 歩幅 (m。このクリップを、このキャラで 流した時)。
    /// 走る・歩く クリップではない時は 0 が返る。
    /// </summary>
    public float StrideLength(int index, AnimationClip clip)
    {
        // Returns zero for no clip, a bad index, or a member without a sampling target.
        if (clip == null || index < 0 || index >= members.Count || animated[index] == null)
        {
            return 0f;
        }

        Vector3 stride = MeasureStride(index, clip);
        // The threshold is checked on the stride in the model's own units, before TransformVector.
        // A stride of 0.2 m there reports 0 even if the model is scaled up in the world.
        if (stride.magnitude < LocomotionMinStride)
        {
            return 0f;
        }

        // 水平だけ 使う
        Vector3 world = animated[index].transform.TransformVector(stride);
        world.y = 0f;
        return world.magnitude;
    }

    /// <summary>これより 短い 歩幅は、走る・歩く クリップと しない</summary>
    private const float LocomotionMinStride = 0.3f;

    /// <summary>
    /// クリップが 進む向き (群れの中での 向き)。
    /// 走る・歩く クリップではない時は、前へ まっすぐ 行ったものと する
    /// </summary>
    public Vector3 StrideDirection(int index, AnimationClip clip)
    {
        // Falls back to straight ahead when StrideLength treats the clip as non-locomotion.
        if (StrideLength(index, clip) <= 0f)
        {
            return Vector3.forward;
        }

        Vector3 world = animated[index].transform.TransformVector(MeasureStride(index, clip));
        // 群れの中での 向き
        Vector3 direction = members[index].InverseTransformDirection(world);
        direction.y = 0f;
        return direction.sqrMagnitude > 1e-6f
            ? direction.normalized
            : Vector3.forward;
    }

    /// <summary>
    /// クリップを 始めと 終わりで サンプルし、腰の 水平の ずれを 測る。クリップごとに 覚える。
    /// </summary>
    private Vector3 MeasureStride(int index, AnimationClip clip)
    {
        // The cache is keyed by clip alone. The stride measured on whichever member asks first is
        // reused for every member with that clip until the crowd is despawned.
        if (strides.TryGetValue(clip, out Vector3 cached))
        {
            return cached;
        }

        Vector3 result = Vector3.zero;
        Transform trans = hips[index];
        GameObject model = animated[index];
        // Zero is cached when there is no hips bone, no target, or no clip longer than 0.01 s.
        if (trans != null && model != null && clip.length > 0.01f)
        {
            // 体が 隠れていても、測る間だけ 出す
            GameObject member = members[index].gameObject;
            bool wasActive = member.activeSelf;
            if (!wasActive)
            {
                member.SetActive(true);
            }

            // Both samples are taken relative to the model object, so only the hips' movement
            // inside it counts. Afterwards the model stays posed at the clip's last frame until
            // the next Pose samples it again.
            clip.SampleAnimation(model, 0f);
            Vector3 at = model.transform.InverseTransformPoint(trans.position);
            clip.SampleAnimation(model, clip.length);
            Vector3 end = model.transform.InverseTransformPoint(trans.position);
            // Restores the hidden state, so measuring does not reveal a member the mixer has
            // hidden.
            if (!wasActive)
            {
                member.SetActive(false);
            }

            result = end - at;
            // Y の ぶれは 捨てる
            result.y = 0f;
        }

        strides[clip] = result;
        return result;
    }

    /// <summary>決定論 0 から 1</summary>
    public float Random01(int index, int salt)
    {
        // Takes the fractional part of a scaled sine, so the result lies in [0, 1). The same
        // index, salt and seed always give the same value, and callers pass a different salt for
        // each property.
        float f = Mathf.Sin((((index + 1) * 12.9898f) + (salt * 78.233f)) + (seed * 37.719f)) * 43758.5453f;
        return f - Mathf.Floor(f);
    }

    /// <summary>半径 1 の円の 中の ひとつ</summary>
    public Vector2 DiscOffset(int index, int salt)
    {
        // Taking the square root of a uniform value for the radius spreads points evenly over the
        // disc's area instead of bunching them at the centre. The angle uses salt and the radius
        // uses salt + 1.
        float angle = Random01(index, salt) * Mathf.PI * 2f;
        float radius = Mathf.Sqrt(Random01(index, salt + 1));
        return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
    }

    private void DespawnImmediateOrNot(bool deferred)
    {
        foreach (Transform member in members)
        {
            if (member == null)
            {
                continue;
            }

            // Destroy is used in play mode and takes effect later in the frame; DestroyImmediate
            // is used otherwise. The lists are cleared either way, so a member waiting for
            // deferred destruction is already forgotten here.
            if (deferred)
            {
                Destroy(member.gameObject);
            }
            else
            {
                DestroyImmediate(member.gameObject);
            }
        }

        members.Clear();
        animated.Clear();
        hips.Clear();
        restPositions.Clear();
        // Clearing the stride cache makes a new spawn, possibly with another model, measure its
        // strides again.
        strides.Clear();
    }

    /// <summary>
    /// Runs Despawn when the crowd object itself is destroyed.
    /// </summary>
    private void OnDestroy() => Despawn();
}
