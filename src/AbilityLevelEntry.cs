/*
 * Serializable save record pairing an ability id with its upgrade level; the level reads and
 * writes as at least 1, so a stored 0 or negative value comes back as 1.
 */
using System;
using UnityEngine;

// セーブに残す、アビリティ一つぶんの強化段階
[Serializable]
public class AbilityLevelEntry
{
    [SerializeField] private string abilityId;
    [SerializeField] private int level = 1;

    public AbilityLevelEntry(string abilityId)
    {
        this.abilityId = abilityId;
    }

    public string AbilityId => abilityId;

    // 1 より下にはしない
    public int Level
    {
        get => Mathf.Max(1, level);
        set => level = Mathf.Max(1, value);
    }
}
