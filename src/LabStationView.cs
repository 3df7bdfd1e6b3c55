/*
 * Marks one station in the lab room. It gives other code the station's facility id, a camera spot
 * and a tag anchor, and it switches child objects on and off to match a level and a hover state.
 * Apply and SetHovered work apart from each other, so hovering never touches the level parts.
 */
using UnityEngine;

/// <summary>
/// ラボの部屋の中の、施設1つの置き場。
/// どの施設の物かと、寄った時のカメラの置き場、番号札を出す頭上の点を持つ。
/// 施設のレベルに合わせて、建っている部品を出し入れする(<see cref="Apply"/>)。
/// 指している間は、強調の物を出す(<see cref="SetHovered"/>)。
/// </summary>
public class LabStationView : MonoBehaviour
{
    [Tooltip("この置き場の施設の Id(FacilityData の Id と同じ)")]
    [SerializeField] private string facilityId;

    [Tooltip("この施設に寄った時のカメラの位置と向き。空なら寄らずに部屋を見渡す")]
    [SerializeField] private Transform cameraSpot;

    [Tooltip("番号札を出す、施設の頭上の点。空ならこの物の位置")]
    [SerializeField] private Transform tagAnchor;

    [Header("レベル")]
    [Tooltip("まだ建っていない(Lv0)時だけ出す物(足場・シートなど)")]
    [SerializeField] private GameObject[] unbuiltParts = new GameObject[0];

    [Tooltip("レベルごとに足していく物。1つ目は Lv1 から、2つ目は Lv2 から出す")]
    [SerializeField] private GameObject[] levelParts = new GameObject[0];

    [Header("指した時")]
    [Tooltip("指している間だけ出す強調の物(縁の光など。ふだんは非表示)")]
    [SerializeField] private GameObject hoverHighlight;

    private bool hovered;

    public string FacilityId => facilityId;
    public Transform CameraSpot => cameraSpot;

    /// <summary>番号札を出す点(未設定ならこの物)。</summary>
    public Transform TagAnchor => tagAnchor != null ? tagAnchor : transform;

    private void Awake()
    {
        // Starts with the highlight off, whatever the prefab was saved with.
        if (hoverHighlight != null)
        {
            hoverHighlight.SetActive(hovered);
        }
    }

    /// <summary>施設のレベルに合わせて、建っている部品を出し入れする。</summary>
    public void Apply(int newLevel)
    {
        // Negative levels count as Lv0, so -2 shows the unbuilt parts and hides every level part.
        int level = Mathf.Max(0, newLevel);
        foreach (GameObject part in unbuiltParts)
        {
            if (part != null)
            {
                part.SetActive(level <= 0);
            }
        }
        for (int i = 0; i < levelParts.Length; i++)
        {
            // Part i belongs to level i + 1, so level 3 shows parts 0, 1 and 2.
            if (levelParts[i] != null)
            {
                // A level above the array length shows every part. A null slot is skipped and does
                // not change which level the later parts belong to.
                levelParts[i].SetActive(level >= i + 1);
            }
        }
    }

    /// <summary>指している間だけ、強調の物を出す。</summary>
    public void SetHovered(bool value)
    {
        hovered = value;
        // The activeSelf check skips the SetActive call when the highlight is already in the
        // wanted state.
        if (hoverHighlight != null && hoverHighlight.activeSelf != value)
        {
            hoverHighlight.SetActive(value);
        }
    }
}
