/*
 * Holds only the core's hit radius, which DefenseBase exposes as AttackRadius; enemies aim at this
 * object's own position.
 */
using UnityEngine;

/// <summary>
/// 基地の中央に置く防衛コア(11-0g)。
///
/// 役割は「敵が狙う点」と「攻撃の当たりの半径」の2つだけ。
/// 敵は「コアの中心までの距離 − 当たりの半径」が射程以内なら攻撃できるので、基地が大きくても、
/// 射程の短い敵が基地の中へめり込まずに撃てる。
///
/// コアを置き忘れていたら、敵は従来どおり基地の位置そのものを狙う。
/// </summary>
public class DefenseCore : MonoBehaviour
{
    /// <summary>敵の射程の計算に使う、コアの当たりの半径</summary>
    public float HitRadius => hitRadius;

    [Tooltip("当たりの半径(m)・仮置き。敵は「コアの中心までの距離 − この半径」が射程以内なら攻撃できる。基地が大きいと、射程の短い敵がコアに届く前に基地の中へめり込んでしまうため、基地の外から撃てるようにする")]
    [SerializeField] [Min(0f)] private float hitRadius = 1.5f;
}
