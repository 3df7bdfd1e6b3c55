/*
 * Swaps each target renderer's shared material for its matching see-through material while the
 * main camera is on the outward side of a plane, and restores the materials recorded in Awake when
 * the camera comes back or the component is disabled. LateUpdate measures the camera's signed
 * distance from the plane and uses a band of plus or minus margin, so Apply runs only when the
 * state actually changes.
 */
using UnityEngine;

/// <summary>
/// 自分と敵側の広場を分ける壁を、外から見た時だけ薄くする。見え方だけを変え、消さない
/// (消すと、さっきまで敵がいた場所にプレイヤーも行けるようになるため)。
///
/// 売り物は 3DCityPack の City_Wall_Y_001..004(都市生成ツールがこの4つを使って壁を並べる)。
/// マテリアルはバリエーションで共有されているが、platform と wall が同じものだったため
/// shadingValues では直らず、Tools → Stage → 壁を外から見た時だけ薄くする で wall 専用を作って差し替えた
/// (Tools/WallMaterials/City_Wall_Color_See_Through)。
///
/// 薄くするのは、半透明のマテリアルを設定した所だけ。それ以外はふだんの色のまま触らず、
/// そのマテリアルで見えている自分たちの壁まで一緒に薄くなることがないようにしている。
///
/// 置き場は、異変の入口の壁だけを薄くできるよう、入口の色を足す箇所と同じ場所へ置く。
/// 箱庭には置かない(一番奥の壁を薄くしてしまう)。
/// </summary>
public class SeeThroughWall : MonoBehaviour
{
    [Tooltip("替える対象のレンダラー(壁をまとめたメッシュ。マテリアルごとに1つ)")]
    [SerializeField] private Renderer[] targets = new Renderer[0];

    [Tooltip("外から見た時に使う、半透明のマテリアル(Targets と同じ順番)")]
    [SerializeField] private Material[] seeThroughMaterials = new Material[0];

    [Tooltip("壁の面の上の1点(ワールド座標)")]
    [SerializeField] private Vector3 planePoint;

    [Tooltip("壁の外側の向き(ワールド座標)。カメラがこちら側にいる時に透かす")]
    [SerializeField] private Vector3 outwardNormal = Vector3.right;

    [Tooltip("面からこの距離(m)より外に出たら透かす。境目でちらつかないための余裕(仮置き)")]
    [SerializeField, Min(0f)] private float margin = 0.5f;

    private Material[] normalMaterials;
    private Camera viewCamera;
    private bool isSeeThrough;

    private void Awake()
    {
        // Recorded once in Awake, so Apply restores whatever each renderer held at that moment.
        // Null targets keep a null slot so indices stay aligned with targets.
        normalMaterials = new Material[targets.Length];
        for (var i = 0; i < targets.Length; i++)
        {
            normalMaterials[i] = targets[i] != null ? targets[i].sharedMaterial : null;
        }
    }

    private void LateUpdate()
    {
        if (viewCamera == null)
        {
            // Camera.main is looked up lazily and cached. With no main camera, the frame is
            // skipped and the current state is kept.
            viewCamera = Camera.main;
            if (viewCamera == null)
            {
                return;
            }
        }

        // Signed distance along the unit outward normal; positive means outside. Example:
        // planePoint (0,0,0), outwardNormal (2,0,0) and camera at (3,1,0) give side 3.
        var side = Vector3.Dot(viewCamera.transform.position - planePoint, outwardNormal.normalized);
        // Turning on needs side > margin, and turning off needs side <= -margin. With margin 0.5,
        // a side of 0.2 keeps whichever state is current, which stops flicker at the plane.
        var shouldSeeThrough = isSeeThrough ? side > -margin : side > margin;
        if (shouldSeeThrough != isSeeThrough)
        {
            Apply(shouldSeeThrough);
        }
    }

    private void OnDisable()
    {
        if (isSeeThrough)
        {
            Apply(false);
        }
    }

    private void Apply(bool seeThrough)
    {
        isSeeThrough = seeThrough;
        for (var i = 0; i < targets.Length; i++)
        {
            if (targets[i] == null)
            {
                continue;
            }

            // A target with no see-through entry (array too short, or null) keeps its normal
            // material even while see-through.
            var seeThroughMaterial = i < seeThroughMaterials.Length ? seeThroughMaterials[i] : null;
            targets[i].sharedMaterial = seeThrough && seeThroughMaterial != null
                ? seeThroughMaterial
                : normalMaterials[i];
        }
    }
}
