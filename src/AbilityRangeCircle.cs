/*
 * Draws a circle on the ground with a looping LineRenderer in local space, laid flat by rotating
 * its object 90° about X. Create makes a child object, adds the component and calls Setup to set
 * up the renderer; callers then set center, radius and color. SetRadius rebuilds the points only
 * when the radius changes.
 */
using UnityEngine;

// アビリティの見た目で共通して使う、地面に置く点線の円
//
// 爆撃の範囲・地雷の爆発の半径などで使う。線と色はここに一つ持つ
//
// 自分の LineRenderer を使う。Awake で取り、まだ取れていなければ Setup で取る
[RequireComponent(typeof(LineRenderer))]
public class AbilityRangeCircle : MonoBehaviour
{
    [Tooltip("円を何本の線で作るか。多いほどなめらかだが重くなる")]
    [SerializeField, Min(8)] private int segments = 48;

    [Tooltip("地面から少し浮かせる高さ(m)。地面と同じ高さだと、地面に埋もれてちらつくため")]
    [SerializeField, Min(0f)] private float heightOffset = 0.12f;

    private LineRenderer line;
    /// <summary>
    /// Starts at −1 so the first SetRadius call always builds the points.
    /// </summary>
    private float currentRadius = -1f;

    // 親に取り付けて、幅と材質を決めて置く(置く側は色と場所と半径を変えていく)
    public static AbilityRangeCircle Create(string objectName, Transform parent, Material material, float width)
    {
        var go = new GameObject(objectName);
        go.transform.SetParent(parent, false);

        AbilityRangeCircle circle = go.AddComponent<AbilityRangeCircle>();
        // AddComponent runs Awake only on an active object, so Setup fetches the LineRenderer
        // itself if Awake has not run.
        circle.Setup(material, width);
        return circle;
    }

    private void Awake()
    {
        line = GetComponent<LineRenderer>();
    }

    private void Setup(Material material, float width)
    {
        if (line == null)
        {
            line = GetComponent<LineRenderer>();
        }

        line.useWorldSpace = false;
        line.loop = true;
        // TransformZ makes the line face along the object's Z axis, which the 90° rotation below
        // points straight down, so the line lies flat on the ground.
        line.alignment = LineAlignment.TransformZ;
        line.widthMultiplier = width;
        line.numCapVertices = 0;
        line.numCornerVertices = 0;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.sharedMaterial = material;

        // 点は XY 平面に打つため、地面の向き(XZ)に寝かせる
        transform.rotation = Quaternion.Euler(90f, 0f, 0f);

        if (material == null)
        {
            Debug.LogWarning("[アビリティ] 範囲の円のマテリアルが未設定です(円がピンク色や透明になります)。Tools → Defense → アビリティ → アビリティのデータを用意する を実行してください。", this);
        }
    }

    // 何かを囲む円にするとき(地雷の置いた場所)
    public void SetCenter(Vector3 groundPoint)
    {
        // heightOffset is added on top of the given ground point.
        transform.position = groundPoint + Vector3.up * heightOffset;
    }

    // 半径を変える(作る数だけ点を打つので、半径が変わらない限り作り直さない)
    public void SetRadius(float radius)
    {
        if (Mathf.Approximately(radius, currentRadius))
        {
            return;
        }
        currentRadius = radius;

        line.positionCount = segments;
        // With 48 segments each step is 7.5°, and loop closes the last point back to the first.
        float step = Mathf.PI * 2f / segments;
        for (int i = 0; i < segments; i++)
        {
            float angle = step * i;
            // Points go in the local XY plane, and the object's rotation maps them onto the world
            // XZ ground.
            line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f));
        }
    }

    // 色
    public void SetColor(Color color)
    {
        line.startColor = color;
        line.endColor = color;
    }

    // 幅(同じ配置のまま太さを変えたいとき)
    public void SetWidth(float width)
    {
        line.widthMultiplier = width;
    }

    public void SetVisible(bool visible)
    {
        // Calls SetActive only when the state actually changes.
        if (gameObject.activeSelf != visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
