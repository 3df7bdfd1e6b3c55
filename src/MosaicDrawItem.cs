/*
 * Bundles one mask draw call: the renderer to draw, the material to draw it with, and which
 * submesh to draw.
 */
using UnityEngine;

/// <summary>
/// モザイクのマスクを描く 1 回分の組み(部品・描く材質・サブメッシュの番号)
/// </summary>
public readonly struct MosaicDrawItem
{
    public readonly Renderer Renderer;
    public readonly Material Material;
    public readonly int SubmeshIndex;

    public MosaicDrawItem(Renderer renderer, Material material, int submeshIndex)
    {
        Renderer = renderer;
        Material = material;
        SubmeshIndex = submeshIndex;
    }
}
