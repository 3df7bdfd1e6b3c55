/*
 * One standing spot in room-origin coordinates: position, facing yaw, a look-at point for solo
 * use, and a fill-light multiplier.
 */
using System;
using UnityEngine;

/// <summary>
/// 子の立ち位置1つ。位置と向きと注視点は、司令部の部屋の原点から。
/// </summary>
[Serializable]
public class HomeLifeSpot
{
    [Tooltip("立つ位置(部屋の原点から・m)")]
    public Vector3 position;

    [Tooltip("体の向き(度。0 で部屋の奥 +Z)")]
    public float yaw;

    [Tooltip("1人で立つ時に見る点(部屋の原点から・m)。2人の時は相手の頭を見る")]
    public Vector3 lookAt = new Vector3(0f, 1.4f, 2f);

    [Tooltip("顔を照らす補助の光の明るさの倍率(0 で置かない)")]
    [Min(0f)]
    public float fillLight = 1f;
}
