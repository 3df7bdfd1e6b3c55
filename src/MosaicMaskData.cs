/*
 * Stores mosaic mask weights per mesh, one byte per vertex, keyed by the renderer's child path
 * under MosaicTarget. MosaicMaskData finds a record by path, and GetOrCreate replaces a record
 * whose stored vertex count no longer matches the mesh. MosaicMeshMask converts between 0–1 floats
 * and bytes and reports whether any vertex in a range is painted.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// モザイクを付ける範囲(ScriptableObject):部品(メッシュ)ごとの、頂点ごとの濃さの記録。
/// 部品は MosaicTarget から見た子の場所で探す。
/// </summary>
[CreateAssetMenu(fileName = "MosaicMask", menuName = "Defense/モザイク/モザイク範囲")]
public class MosaicMaskData : ScriptableObject
{
    [Tooltip("部品(メッシュ)ごとの、頂点の濃さ")]
    [SerializeField]
    private List<MosaicMeshMask> meshes = new List<MosaicMeshMask>();

    public IReadOnlyList<MosaicMeshMask> Meshes => meshes;

    /// <summary>
    /// Linear search by exact path; the first match wins, and null means there is no record.
    /// </summary>
    public MosaicMeshMask Find(string rendererPath)
    {
        for (int i = 0; i < meshes.Count; i++)
        {
            if (meshes[i].RendererPath == rendererPath)
            {
                return meshes[i];
            }
        }
        return null;
    }

    /// <summary>
    /// 部品の記録を用意する。同じ場所の記録があっても、頂点の数が違っていたら(別のメッシュに
    /// 入れ替えた時など)捨てて作り直す
    /// </summary>
    public MosaicMeshMask GetOrCreate(string rendererPath, string meshName, int vertexCount)
    {
        MosaicMeshMask existing = Find(rendererPath);
        // A record is reused only when its byte array length, its stored count and the mesh's
        // current count all agree.
        if (existing != null && existing.IsValidFor(vertexCount))
        {
            return existing;
        }
        if (existing != null)
        {
            Debug.LogWarning(
                $"[モザイク] {name} の「{rendererPath}」は、メッシュの頂点の数が変わっていたので、範囲を空にして作り直します。",
                this);
            // The stale record is removed, and a new zero-filled one is added at the end of the
            // list.
            meshes.Remove(existing);
        }
        MosaicMeshMask created = new MosaicMeshMask(rendererPath, meshName, vertexCount);
        meshes.Add(created);
        return created;
    }
}

/// <summary>
/// 部品(メッシュ)ごとの、頂点の濃さ。濃さは 0(なし)〜255(最大)を1頂点にバイト1つで
/// 保存する(1頂点1バイト。これで範囲用のファイルは小さくなる)
/// </summary>
[System.Serializable]
public class MosaicMeshMask
{
    [Tooltip("モザイクを付ける部品(MosaicTarget から見た子の場所)。例:AR1_SKIN/Body")]
    [SerializeField]
    private string rendererPath;

    [Tooltip("塗った時のメッシュの名前。モデルを入れ替えた時に、違うメッシュだと気付くための目印")]
    [SerializeField]
    private string meshName;

    [Tooltip("塗った時のメッシュの頂点の数。今のメッシュと合わない時は、ずれた所に出ないよう使わない")]
    [SerializeField]
    private int vertexCount;

    [Tooltip("頂点ごとの濃さ(0=なし、255=最大)。1頂点1バイトにして、ファイルを小さくしている")]
    [SerializeField]
    private byte[] weights;

    public MosaicMeshMask(string rendererPath, string meshName, int vertexCount)
    {
        this.rendererPath = rendererPath;
        this.meshName = meshName;
        this.vertexCount = vertexCount;
        // A new record starts with every vertex at 0, meaning unpainted.
        weights = new byte[vertexCount];
    }

    public string RendererPath => rendererPath;
    public string MeshName => meshName;
    public int VertexCount => vertexCount;

    public bool IsValidFor(int meshVertexCount)
    {
        return weights != null && weights.Length == vertexCount && vertexCount == meshVertexCount;
    }

    /// <summary>0〜1の濃さ</summary>
    public float GetWeight(int vertexIndex)
    {
        // Example: a stored byte of 64 gives 64 / 255 ≈ 0.251.
        return weights[vertexIndex] / 255f;
    }

    public void SetWeight(int vertexIndex, float weight)
    {
        // The weight is clamped to 0–1, then rounded to the nearest byte. Example: 0.25 × 255 =
        // 63.75, stored as 64; 1.5 clamps to 1 and is stored as 255.
        weights[vertexIndex] = (byte)Mathf.RoundToInt(Mathf.Clamp01(weight) * 255f);
    }

    public void Fill(float weight)
    {
        byte value = (byte)Mathf.RoundToInt(Mathf.Clamp01(weight) * 255f);
        for (int i = 0; i < weights.Length; i++)
        {
            weights[i] = value;
        }
    }

    public bool HasAnyWeight()
    {
        return HasWeightInRange(0, weights != null ? weights.Length : 0);
    }

    /// <summary>指定した範囲(最初の頂点・数)に濃さが付いているか</summary>
    public bool HasWeightInRange(int firstVertex, int count)
    {
        if (weights == null)
        {
            return false;
        }
        // The range is clipped to the array: a negative start begins at 0 and an end past the last
        // vertex stops there, so an out-of-range request returns false instead of throwing.
        int last = Mathf.Min(firstVertex + count, weights.Length);
        for (int i = Mathf.Max(firstVertex, 0); i < last; i++)
        {
            if (weights[i] != 0)
            {
                return true;
            }
        }
        return false;
    }

    public int CountPainted()
    {
        int count = 0;
        if (weights == null)
        {
            return count;
        }
        for (int i = 0; i < weights.Length; i++)
        {
            // Any nonzero byte counts as painted, however faint.
            if (weights[i] != 0)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>0〜1に変換した配列</summary>
    public float[] ToFloatArray()
    {
        float[] result = new float[weights.Length];
        for (int i = 0; i < weights.Length; i++)
        {
            result[i] = weights[i] / 255f;
        }
        return result;
    }
}
