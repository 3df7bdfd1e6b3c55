/*
 * Turns the painted per-vertex mosaic weights of a character's meshes into GPU buffers, and makes
 * one material for each submesh that has weight. It then hands renderer, material and submesh
 * triples to whoever draws the mosaic. Building is lazy: OnEnable, OnValidate, SetMaskData and
 * MarkDirty only set isDirty, and the next CollectDrawItems call rebuilds everything through
 * Build, which calls Release first. RefreshWeights is the cheaper path: it only re-uploads weights
 * when the built layout still matches the mask data, and otherwise leaves the rebuild to the next
 * draw. The lists parts, buffers and builtMeshes are filled together by Build and emptied together
 * by Release, which OnDisable also calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// キャラクターにかけるモザイクの対象コンポーネント。
///
/// <para>モザイクを付ける範囲(<see cref="MosaicMaskData"/>)の、部品ごと・頂点ごとの重みを
/// <see cref="GraphicsBuffer"/> に入れ、重みのあるサブメッシュごとに <see cref="Material"/> を作る。
/// 描画そのものは、ここから <see cref="CollectDrawItems"/> で受け取る側がする。</para>
/// <para>有効な間だけ <see cref="MosaicRegistry"/> に登録する。</para>
///
/// <para><b>EditMode からも使えるように</b>、作ったマテリアルとバッファは、ここで片づける
/// (無効にした時に <see cref="Release"/>)。</para>
/// </summary>
[DisallowMultipleComponent]
[ExecuteAlways]
public class MosaicTarget : MonoBehaviour
{
    /// <summary>
    /// One draw entry: a renderer, a submesh index on its mesh, and the material made for that
    /// submesh, which this component owns and destroys in Release.
    /// </summary>
    private class DrawPart
    {
        public Renderer Renderer;
        public int SubmeshIndex;
        public Material Material;
    }

    /// <summary>
    /// Records what Build made for one mask so RefreshWeights can check the layout is unchanged:
    /// the mask and mesh used, the weight buffer, and for each submesh whether it got a material.
    /// </summary>
    private class BuiltMesh
    {
        public MosaicMeshMask Mask;
        public Mesh Mesh;
        public GraphicsBuffer Buffer;
        public bool[] SubmeshDrawn;
    }

    /// <summary>
    /// Property IDs that Build uses to bind the weight buffer and the opacity on every material it
    /// creates.
    /// </summary>
    private static readonly int WeightsId = Shader.PropertyToID("_MosaicWeights");
    private static readonly int OpacityId = Shader.PropertyToID("_MosaicOpacity");

    /// <summary>このキャラの、モザイクを付ける範囲(Tools → Defense → モザイク で作る)。</summary>
    [Tooltip("このキャラの、モザイクを付ける範囲(Tools → Defense → モザイク で作る)")]
    [SerializeField]
    private MosaicMaskData maskData;

    /// <summary>このキャラだけのモザイクの濃さ(0=出さない、1=いっぱい)。全体の濃さ(MosaicSettings)と掛け合わせる。</summary>
    [Tooltip("このキャラだけのモザイクの濃さ(0=出さない、1=いっぱい)。全体の濃さ(MosaicSettings)と掛け合わせる")]
    [SerializeField, Range(0f, 1f)]
    private float opacity = 1f;

    private readonly List<DrawPart> parts = new List<DrawPart>();
    /// <summary>
    /// One buffer per mask, shared by all materials made for that mask's submeshes, so buffers are
    /// released from this list rather than per part.
    /// </summary>
    private readonly List<GraphicsBuffer> buffers = new List<GraphicsBuffer>();
    private readonly List<BuiltMesh> builtMeshes = new List<BuiltMesh>();
    private Shader builtShader;
    /// <summary>
    /// Starts true so the first CollectDrawItems builds; only Build clears it.
    /// </summary>
    private bool isDirty = true;

    /// <summary>このキャラの、モザイクを付ける範囲。</summary>
    public MosaicMaskData MaskData => maskData;

    /// <summary>モザイクを付ける範囲を入れ替える(次に描く時に作り直す)。</summary>
    public void SetMaskData(MosaicMaskData data)
    {
        maskData = data;
        MarkDirty();
    }

    /// <summary>次に描く時に、本来の形を取り直す(編集した直後に使う)。</summary>
    public void MarkDirty()
    {
        isDirty = true;
    }

    /// <summary>
    /// 塗った重みだけを、作ってあるバッファに入れ直す。
    /// 部品の組み立てが、作った時と違っていれば、入れ直さずに、次に描く時に作り直す印を付ける。
    /// </summary>
    public void RefreshWeights()
    {
        // With nothing built for the current state there is no layout to compare, so the flag
        // stays set and the next draw does a full build.
        if (isDirty || maskData == null || builtShader == null)
        {
            isDirty = true;
            return;
        }
        IReadOnlyList<MosaicMeshMask> meshes = maskData.Meshes;
        // Build skips masks without weight, so only weighted masks are counted; a different count
        // means a mask was added, emptied or newly painted. Masks that Build skipped for a missing
        // part or mesh are counted here too, so they also lead to a rebuild.
        var resolvableCount = 0;
        for (var i = 0; i < meshes.Count; i++)
        {
            if (meshes[i].HasAnyWeight()) { resolvableCount++; }
        }
        if (resolvableCount != builtMeshes.Count)
        {
            isDirty = true;
            return;
        }
        for (var b = 0; b < builtMeshes.Count; b++)
        {
            var built = builtMeshes[b];
            // The mask found at the same path must be the very object that was built, and it must
            // still have weight.
            if (maskData.Find(built.Mask.RendererPath) != built.Mask || !built.Mask.HasAnyWeight())
            {
                isDirty = true;
                return;
            }
            // A submesh that gained or lost weight in its vertex range would need a material added
            // or removed, which only Build can do.
            for (var s = 0; s < built.SubmeshDrawn.Length; s++)
            {
                SubMeshDescriptor sub = built.Mesh.GetSubMesh(s);
                if (built.Mask.HasWeightInRange(sub.firstVertex, sub.vertexCount) != built.SubmeshDrawn[s])
                {
                    isDirty = true;
                    return;
                }
            }
        }
        // Buffers are rewritten only after every check has passed, so a failed check leaves them
        // as they were.
        foreach (var built in builtMeshes)
        {
            built.Buffer.SetData(built.Mask.ToFloatArray());
        }
    }

    private void OnEnable()
    {
        // Forces a rebuild after re-enabling, because OnDisable released the materials and
        // buffers.
        isDirty = true;
        MosaicRegistry.Register(this);
    }

    private void OnDisable()
    {
        MosaicRegistry.Unregister(this);
        Release();
    }

    private void OnValidate()
    {
        // インスペクタで濃さや範囲を直した時は、モザイクを作り直す。
        isDirty = true;
    }

    /// <summary>
    /// 今描く物を積む。<paramref name="cameraCullingMask"/> は、出す画面を写すカメラの見えるレイヤーの束
    /// (そのカメラに見えていない部品には、モザイクも出さない)。
    /// </summary>
    public void CollectDrawItems(Shader maskShader, int cameraCullingMask, List<MosaicDrawItem> output)
    {
        // A missing mask or shader, or zero opacity, adds nothing and does not build.
        if (maskData == null || maskShader == null || opacity <= 0f) { return; }

        // Release sets builtShader to null, so after a release any non-null shader also triggers a
        // build, as does a shader different from the one the materials were made from.
        if (isDirty || builtShader != maskShader)
        {
            Build(maskShader);
        }

        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            Renderer renderer = part.Renderer;
            // Destroyed, disabled or inactive renderers are skipped on each call without a
            // rebuild, so their parts come back as soon as the renderer is visible again.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }
            // Layer test: a renderer on layer 8 needs bit 1 << 8 = 256 in the mask, so mask 0x100
            // passes and 0xFF does not.
            if ((cameraCullingMask & (1 << renderer.gameObject.layer)) == 0)
            {
                continue;
            }
            output.Add(new MosaicDrawItem(renderer, part.Material, part.SubmeshIndex));
        }
    }

    private void Build(Shader maskShader)
    {
        // Destroys the previous materials and buffers before new ones take their place.
        Release();
        builtShader = maskShader;
        // Cleared before the early exit, so a build that finds nothing usable is not repeated on
        // every draw.
        isDirty = false;
        if (maskData == null) { return; }

        IReadOnlyList<MosaicMeshMask> meshes = maskData.Meshes;
        for (var m = 0; m < meshes.Count; m++)
        {
            MosaicMeshMask mask = meshes[m];
            if (!mask.HasAnyWeight()) { continue; }

            // An empty path means the renderer on this object itself; any other path is looked up
            // under this transform.
            Transform part = string.IsNullOrEmpty(mask.RendererPath) ? transform : transform.Find(mask.RendererPath);
            if (part == null)
            {
                Debug.LogWarning($"[モザイク] {name}:部品「{mask.RendererPath}」が見つからないので、そこには出しません。", this);
                continue;
            }
            if (!TryGetRendererAndMesh(part, out Renderer renderer, out Mesh mesh))
            {
                Debug.LogWarning($"[モザイク] {name}:「{mask.RendererPath}」にメッシュの描画部品が無いので、そこには出しません。", this);
                continue;
            }
            // Weights are indexed by vertex, so they only line up with a mesh that has the vertex
            // count they were painted on.
            if (!mask.IsValidFor(mesh.vertexCount))
            {
                Debug.LogWarning($"[モザイク] {name}:「{mask.RendererPath}」の頂点の数が、塗った時({mask.VertexCount})と今({mesh.vertexCount})で違うので、そこには出しません。塗り直してください。", this);
                continue;
            }

            // One float per vertex; every material made for this mask below binds this same
            // buffer.
            var buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, mask.VertexCount, sizeof(float));
            buffer.SetData(mask.ToFloatArray());
            buffers.Add(buffer);
            var built = new BuiltMesh { Mask = mask, Mesh = mesh, Buffer = buffer, SubmeshDrawn = new bool[mesh.subMeshCount] };
            builtMeshes.Add(built);

            for (var s = 0; s < mesh.subMeshCount; s++)
            {
                SubMeshDescriptor sub = mesh.GetSubMesh(s);
                // Submeshes with no weight in their vertex range get no material and are never
                // drawn.
                if (!mask.HasWeightInRange(sub.firstVertex, sub.vertexCount)) { continue; }
                built.SubmeshDrawn[s] = true;
                // A non-zero baseVertex offsets the vertices this submesh uses, so the weights may
                // not line up; the submesh is still drawn and only a warning is logged.
                if (sub.baseVertex != 0)
                {
                    Debug.LogWarning($"[モザイク] {name}:「{mask.RendererPath}」の{s}番目は頂点の番号がずれている(baseVertex={sub.baseVertex})ので、モザイクの場所がずれるかもしれません。", this);
                }

                // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes,
                // so Release has to destroy it explicitly.
                var material = new Material(maskShader)
                {
                    name = $"MosaicMask_{part.name}_{s}",
                    hideFlags = HideFlags.HideAndDontSave
                };
                material.SetBuffer(WeightsId, buffer);
                // Opacity is copied in at build time; inspector edits reach the material through
                // the rebuild that OnValidate triggers.
                material.SetFloat(OpacityId, opacity);
                parts.Add(new DrawPart { Renderer = renderer, SubmeshIndex = s, Material = material });
            }
        }
    }

    /// <summary>
    /// Prefers a SkinnedMeshRenderer and otherwise needs both a MeshRenderer and a MeshFilter. If
    /// the found component has no shared mesh it returns false, though renderer may still be set.
    /// </summary>
    private static bool TryGetRendererAndMesh(Transform part, out Renderer renderer, out Mesh mesh)
    {
        if (part.TryGetComponent<SkinnedMeshRenderer>(out SkinnedMeshRenderer skinned))
        {
            renderer = skinned;
            mesh = skinned.sharedMesh;
            return mesh != null;
        }
        if (part.TryGetComponent<MeshRenderer>(out MeshRenderer meshRenderer)
            && part.TryGetComponent<MeshFilter>(out MeshFilter filter))
        {
            renderer = meshRenderer;
            mesh = filter.sharedMesh;
            return mesh != null;
        }
        renderer = null;
        mesh = null;
        return false;
    }

    private void Release()
    {
        for (var i = 0; i < parts.Count; i++)
        {
            if (parts[i].Material == null) { continue; }
            // Destroy defers destruction and is for play mode; in edit mode DestroyImmediate is
            // used instead.
            if (Application.isPlaying) { Destroy(parts[i].Material); }
            else { DestroyImmediate(parts[i].Material); }
        }
        parts.Clear();
        for (var i = 0; i < buffers.Count; i++)
        {
            buffers[i].Release();
        }
        buffers.Clear();
        builtMeshes.Clear();
        // With builtShader null, RefreshWeights returns early and CollectDrawItems rebuilds until
        // Build runs again.
        builtShader = null;
    }
}
