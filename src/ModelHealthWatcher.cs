/*
 * Watches a spawned model for broken render inputs: bone positions and rotations, blend-shape
 * weights, renderer bounds and material colors that hold NaN, infinity or sizes past the
 * configured limits. Attach adds it only when watching is enabled. Setup snapshots the renderers
 * and the deduplicated bone set once, and Update rechecks them on an unscaled interval. The first
 * problem found is logged once with the model's age, the quality level and the longest frame seen,
 * and the component then disables itself without changing the model.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// モデルの描画に入った値が壊れていないか、しばらくおきに見張るスクリプト。
///
/// キャラが白く光る不具合の手がかりを集めるため、モデルの骨・表情の重み・
/// 材質の色・描く範囲を見張って、壊れた値(NaN・無限大・ありえない大きさ)を探す。
/// 不具合を直しはしない(見張るだけ)。
///
/// 見つけたら、1回だけログに残して、このスクリプトを止める。
/// </summary>
public class ModelHealthWatcher : MonoBehaviour
{
    const string ログのなまえ = "[モデルの見張り]";

    /// <summary>
    /// These are the color properties checked on each material; any that a material lacks are
    /// skipped.
    /// </summary>
    static readonly int[] 色を置いているのID =
    {
        Shader.PropertyToID("_Color"),
        Shader.PropertyToID("_ShadeColor"),
        Shader.PropertyToID("_EmissionColor"),
        Shader.PropertyToID("_RimColor"),
        Shader.PropertyToID("_MatcapColor"),
    };

    string なまえ;
    ModelSafetySettings settings;
    Transform[] 骨の一覧;
    SkinnedMeshRenderer[] 表情つき;
    Renderer[] 描く部分の一覧;
    float 作ってからの時間;
    float 次の見張りの時間;
    float 作ってから会って一番長く止まったコマ;

    public static void Attach(GameObject model, string label)
    {
        if (model == null) return;
        ModelSafetySettings 設定 = ModelSafetySettings.Get();
        if (!設定.WatchEnabled) return;
        model.AddComponent<ModelHealthWatcher>().Setup(label, 設定);
    }

    private void Setup(string キャラのなまえ, ModelSafetySettings 設定)
    {
        なまえ = キャラのなまえ;
        settings = 設定;
        // Inactive children are included, because the lists are gathered only once here.
        描く部分の一覧 = GetComponentsInChildren<Renderer>(true);
        表情つき = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // A HashSet drops bones shared by several skinned meshes, so each bone is checked once.
        HashSet<Transform> 骨の例 = new HashSet<Transform>();
        foreach (SkinnedMeshRenderer 表情のメッシュ in 表情つき)
        {
            if (表情のメッシュ.rootBone != null) 骨の例.Add(表情のメッシュ.rootBone);
            foreach (Transform 骨 in 表情のメッシュ.bones)
                if (骨 != null) 骨の例.Add(骨);
        }
        骨の一覧 = new Transform[骨の例.Count];
        骨の例.CopyTo(骨の一覧);
        作ってからの時間 = Time.realtimeSinceStartup;
        次の見張りの時間 = Time.unscaledTime;
    }

    private void Update()
    {
        // The longest unscaled frame time is recorded every frame, before the interval check, so
        // stalls between checks still appear in the log.
        作ってから会って一番長く止まったコマ = Mathf.Max(作ってから会って一番長く止まったコマ, Time.unscaledDeltaTime);
        if (settings == null || Time.unscaledTime < 次の見張りの時間) return;
        // Unscaled time keeps the interval running when the time scale is 0.
        次の見張りの時間 = Time.unscaledTime + settings.WatchInterval;

        string 見つかった問題 = 問題を探す();
        if (見つかった問題 == null) return;
        // Guards against an empty list of quality names before indexing it.
        string 画質のなまえ = QualitySettings.names.Length == 0 ? "?" : QualitySettings.names[QualitySettings.GetQualityLevel()];
        Debug.LogError(
            $"{ログのなまえ} {なまえ}:{見つかった問題}。モデルを作ってから {Time.realtimeSinceStartup - 作ってからの時間:0.0}秒、" +
            $"画質「{画質のなまえ}」、作ってから一番長く止まったコマ {作ってから会って一番長く止まったコマ:0.00}秒。" +
            "(キャラが白く光る不具合の手がかりです。このログを送ってください)", this);
        // Disabling stops Update, so each watcher logs at most one problem.
        enabled = false;
    }

    private string 問題を探す()
    {
        float 位置の壁 = settings.PositionLimit;
        foreach (Transform 骨 in 骨の一覧)
        {
            if (骨 == null) continue;
            Vector3 位置 = 骨.position;
            // Comparing squared lengths avoids a square root; with the default limit of 100000 the
            // check is against 1e10.
            if (!値が有限か(位置) || 位置.sqrMagnitude > 位置の壁 * 位置の壁)
                return $"骨「{骨の場所(骨)}」の位置 {位置} が壊れています";
            Quaternion 回転 = 骨.rotation;
            if (!値が有限か(回転.x) || !値が有限か(回転.y) || !値が有限か(回転.z) || !値が有限か(回転.w))
                return $"骨「{骨の場所(骨)}」の回転 {回転} が壊れています";
        }
        foreach (SkinnedMeshRenderer 表情のメッシュ in 表情つき)
        {
            Mesh メッシュ = 表情のメッシュ.sharedMesh;
            int 表情の数 = メッシュ != null ? メッシュ.blendShapeCount : 0;
            for (int 表情番号 = 0; 表情番号 < 表情の数; 表情番号++)
            {
                if (!値が有限か(表情のメッシュ.GetBlendShapeWeight(表情番号)))
                    return $"「{表情のメッシュ.name}」の表情「{メッシュ.GetBlendShapeName(表情番号)}」の重みが壊れています";
            }
        }
        float 大きさの壁 = settings.BoundsLimit;
        foreach (Renderer 描く機械 in 描く部分の一覧)
        {
            // Disabled or inactive renderers are skipped, so only parts being drawn are checked.
            if (描く機械 == null || !描く機械.enabled || !描く機械.gameObject.activeInHierarchy) continue;
            Bounds 描く範囲 = 描く機械.bounds;
            if (!値が有限か(描く範囲.center) || !値が有限か(描く範囲.extents) || 描く範囲.extents.magnitude > 大きさの壁)
                return $"「{描く機械.name}」の描く範囲(中心 {描く範囲.center}・大きさ {描く範囲.extents})が壊れています";
            foreach (Material 材質 in 描く機械.sharedMaterials)
            {
                string 壊れた色 = 壊れている色を探す(材質);
                if (壊れた色 != null)
                    return $"「{描く機械.name}」の材質「{材質.name}」の色 {壊れた色} が壊れています";
            }
        }
        return null;
    }

    private static string 壊れている色を探す(Material 材質)
    {
        if (材質 == null) return null;
        foreach (int 色のID in 色を置いているのID)
        {
            if (!材質.HasProperty(色のID)) continue;
            Color 色 = 材質.GetColor(色のID);
            if (!値が有限か(色.r) || !値が有限か(色.g) || !値が有限か(色.b) || !値が有限か(色.a)) return 色.ToString();
        }
        return null;
    }

    private static bool 値が有限か(float 値) => !float.IsNaN(値) && !float.IsInfinity(値);
    private static bool 値が有限か(Vector3 値) => 値が有限か(値.x) && 値が有限か(値.y) && 値が有限か(値.z);

    private string 骨の場所(Transform 骨)
    {
        string 場所 = 骨.name;
        // Builds a slash-separated path up to, but not including, the watcher's own object; a bone
        // outside it gets its full path to the root.
        for (Transform 親 = 骨.parent; 親 != null && 親 != transform; 親 = 親.parent)
            場所 = 親.name + "/" + 場所;
        return 場所;
    }
}
