/*
 * Holds two inspector-set values for one lab room and exposes them read-only; it has no behaviour
 * of its own.
 */
using UnityEngine;

/// <summary>
/// ラボの部屋のプレハブの中の、部屋1つの目印。
/// 部屋の種類と、その部屋を見渡す時のカメラの置き場を持つ。
/// この下に置いた LabStationView は、この部屋の施設として扱う(LabHideoutStage が読む)。
/// </summary>
public class LabRoomView : MonoBehaviour
{
    [Tooltip("この部屋の種類(ラボの画面のタブ)")]
    [SerializeField] private LabRoom room;

    [Tooltip("この部屋を見渡す時のカメラの位置と向き。空なら LabHideoutStage の見渡しの値を、この部屋の原点から使う")]
    [SerializeField] private Transform overviewSpot;

    /// <summary>
    /// Nothing in this class writes these fields, so both values come only from the prefab or the
    /// inspector.
    /// </summary>
    public LabRoom Room => room;

    /// <summary>見渡す時のカメラの置き場(無ければ null)。</summary>
    public Transform OverviewSpot => overviewSpot;
}
