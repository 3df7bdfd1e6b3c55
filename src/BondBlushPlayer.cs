using UnityEngine;

/// <summary>
/// 絆モーションの頬の赤み。頭の骨に、左右の頬の赤み(半透明の板)を付け、
/// 演出の時刻に合わせて濃くしたり消したりする。
/// 見た目(マテリアル・色・大きさ・位置)は絆モーション用の顔の設定(BondFaceSettings)で決める。
/// </summary>
public class BondBlushPlayer
{
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    /// <summary>左右の頬の板</summary>
    private readonly Renderer[] cheeks;
    private readonly BondFaceSettings settings;
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

    /// <summary>前に当てた強さ(同じなら書き直さない。-1 = まだ当てていない)</summary>
    private float appliedWeight = -1f;

    private BondBlushPlayer(Renderer[] cheeks, BondFaceSettings settings)
    {
        this.cheeks = cheeks;
        this.settings = settings;
    }

    /// <summary>
    /// 頭の骨に、頬の赤みを付ける
    /// </summary>
    /// <param name="model">キャラクターのモデル</param>
    /// <param name="animator">その Animator(頭の骨を取るのに使う)</param>
    /// <param name="settings">絆モーション用の顔の設定。赤みの設定が無ければ、付けない</param>
    /// <param name="logLabel">ログに書く名前</param>
    /// <returns>頬の赤み。付けられない時は null</returns>
    public static BondBlushPlayer Create(GameObject model, Animator animator, BondFaceSettings settings, string logLabel)
    {
        if (model == null || animator == null || settings == null || !settings.HasBlush) { return null; }

        Transform head = animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
        if (head == null)
        {
            Debug.Log($"[フィニッシャー] {logLabel}:モデルに頭の骨が無いので、頬の赤みは出しません。", model);
            return null;
        }

        Transform root = model.transform;
        return new BondBlushPlayer(new Renderer[]
        {
            CreateCheek(head, root, 1f, settings, "BlushLeft"),
            CreateCheek(head, root, -1f, settings, "BlushRight"),
        }, settings);
    }

    /// <summary>
    /// 頬の板を 1 つ作る
    /// </summary>
    /// <param name="side">左の頬:1 右の頬:-1</param>
    private static Renderer CreateCheek(Transform head, Transform root, float side, BondFaceSettings settings, string name)
    {
        Vector3 offset = settings.CheekFromHead;
        // Mirrors the left cheek for the right one, e.g. x 0.035 becomes -0.035.
        offset.x *= side;
        // TransformVector applies the root's rotation and scale, so the offset grows with a scaled
        // model.
        Vector3 position = head.position + root.TransformVector(offset);

        GameObject cheek = GameObject.CreatePrimitive(PrimitiveType.Quad);
        cheek.name = name;
        // 当たり判定は要らない(クリックや物理に関わらない)
        Collider collider = cheek.GetComponent<Collider>();
        if (collider != null) { Object.Destroy(collider); }
        // A quad is seen from its -Z side, so +Z points into the face and the cheek is seen from
        // the front.
        cheek.transform.SetPositionAndRotation(position, Quaternion.LookRotation(-root.forward, root.up));
        cheek.transform.localScale = Vector3.one * settings.BlushSize;
        // worldPositionStays true keeps the pose and size just set.
        cheek.transform.SetParent(head, true); // 顔の動きに付いていくように、頭の骨へ入れる

        Renderer renderer = cheek.GetComponent<Renderer>();
        renderer.sharedMaterial = settings.BlushMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // 影は落とさない
        renderer.receiveShadows = false;
        // 赤みが差すまでは描かない
        renderer.enabled = false;
        return renderer;
    }

    /// <summary>
    /// 指定の時刻の濃さにする(時刻が戻った時も、その時刻の濃さになる)
    /// </summary>
    /// <param name="time">時刻(秒。演出が始まってから)</param>
    public void Apply(float time)
    {
        float weight = settings.GetBlushWeight(time);
        if (Mathf.Approximately(weight, appliedWeight)) { return; }
        appliedWeight = weight;

        // The material's colour is not changed; only this block's alpha follows the weight.
        Color color = settings.BlushColor;
        color.a *= weight;
        block.SetColor(BaseColorId, color);
        for (int i = 0; i < cheeks.Length; i++)
        {
            // Unity's == null is also true for a cheek that has been destroyed.
            if (cheeks[i] == null) { continue; }
            cheeks[i].enabled = weight > 0f;
            cheeks[i].SetPropertyBlock(block);
        }
    }
}
