/*
 * An asset listing the lab's facilities in display order, along with the item catalog used for
 * parts, the hideout room prefab, and version numbers that editor tools write. Find does a linear
 * search by Id.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hideoutの施設のすべて(LabSetup がこのアセットを読んで、ラボの画面とゲーム中の
/// キー・支援を作る)。
/// </summary>
[CreateAssetMenu(fileName = "FacilityCatalog", menuName = "Defense/Facility Catalog")]
public class FacilityCatalog : ScriptableObject
{
    [Tooltip("ラボに並べる施設(上から順)")]
    [SerializeField] private FacilityData[] facilities = new FacilityData[0];

    [Tooltip("強化パーツを探すカタログ(施設の高いレベルで、パーツを使うため)")]
    [SerializeField] private ItemCatalog itemCatalog;

    [Header("【HD-1】施設の部屋")]
    [Tooltip("ラボの画面に映す、艦内の整備区画のプレハブ(Tools → Defense → ラボ → 施設の部屋を作り直す で作る)")]
    [SerializeField] private GameObject hideoutPrefab;

    [Tooltip("部屋を作ったツールの版(ツールが書く。版が上がると作り直す)")]
    [SerializeField] private int hideoutBuildVersion;

    [Header("【LX-1】施設を足したツールの版")]
    [Tooltip("LabSetup が施設を足した時の版(ツールが書く。版が上がった時だけ、新しい施設を足す。"
           + "足した後に手で外した施設は、もう足さない)")]
    [SerializeField] private int setupVersion;

    public ItemCatalog ItemCatalog => itemCatalog;
    public IReadOnlyList<FacilityData> Facilities => facilities;
    public GameObject HideoutPrefab => hideoutPrefab;
    public int HideoutBuildVersion => hideoutBuildVersion;
    public int SetupVersion => setupVersion;

    public FacilityData Find(string id)
    {
        // Null or empty ids and a missing array return null without searching.
        if (string.IsNullOrEmpty(id) || facilities == null) return null;
        foreach (FacilityData facility in facilities)
        {
            // Null slots are skipped; if two facilities share an id, the earlier one in the array
            // wins.
            if (facility != null && facility.Id == id) return facility;
        }
        return null;
    }
}
