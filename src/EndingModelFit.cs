/*
 * Prepares a display copy of a unit's model. CloneModel copies the ModelRoot child under a holder
 * and strips the animator of its controller and root motion. FindWeaponSockets lists the GunSocket
 * objects inside that copy. FitHeight scales and shifts the holder so the renderers' combined
 * bounds reach the given height, with their bottom at the owner's position.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// アバターの ModelRoot を演出用の入れ物の子へ複製し、
/// 複製の中の GunSocket を見つけ、見た目の高さを合わせる
/// </summary>
public static class EndingModelFit
{
    public const string ModelRootName = "ModelRoot";
    public const string GunSocketName = "GunSocket";

    /// <summary>
    /// 子へ複製した ModelRoot の GameObject を返す(見た目が無い見本は null)。
    /// 歩行用の AnimatorController とルートモーションは外す
    /// </summary>
    public static GameObject CloneModel(Unit prefab, Transform holder)
    {
        // Find with a plain name looks only at direct children of the prefab root.
        var model = prefab != null ? prefab.transform.Find(ModelRootName) : null;
        if (model == null) return null;

        var clone = Object.Instantiate(model.gameObject, holder, false);
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        // The prefab root itself is not copied, so its scale is folded into the clone's scale.
        clone.transform.localScale = Vector3.Scale(model.localScale, prefab.transform.localScale);
        CharacterLook.FixShadeColor(clone);

        foreach (var smr in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            smr.updateWhenOffscreen = true;

        var animator = clone.GetComponentInChildren<Animator>(true);
        if (animator != null)
        {
            animator.runtimeAnimatorController = null;
            animator.applyRootMotion = false;
            // This keeps the animator evaluating even when its renderers are off-screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        return clone;
    }

    /// <summary>複製した ModelRoot の中にある GunSocket(武器をつける場所)を見つける</summary>
    public static List<GameObject> FindWeaponSockets(GameObject model)
    {
        var list = new List<GameObject>();
        // The search covers the whole copy, including inactive objects, and returns an empty list
        // when nothing matches.
        foreach (var t in model.GetComponentsInChildren<Transform>(true))
            if (t.name == GunSocketName) list.Add(t.gameObject);
        return list;
    }

    /// <summary>見た目の高さを height(m)に合わせ、見た目の足もとを owner の位置へ置く</summary>
    public static void FitHeight(Transform owner, Transform holder, Renderer[] renderers, float height)
    {
        if (renderers.Length == 0) return;

        var bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        if (bounds.size.y <= 0.01f) return;

        float scale = Mathf.Max(0.0001f, owner.lossyScale.y);
        // Bounds are in world units, and dividing by the owner's y scale converts them to
        // owner-local units. For example, bounds 2 tall under scale 1 with height 1.6 give fit
        // 0.8.
        float fit = height / (bounds.size.y / scale);
        holder.localScale = Vector3.one * fit;

        float bottom = (bounds.min.y - owner.position.y) / scale;
        // If the bottom is 0.1 above the owner and fit is 0.8, the holder moves down 0.08.
        holder.localPosition = new Vector3(0f, -bottom * fit, 0f);
    }
}
