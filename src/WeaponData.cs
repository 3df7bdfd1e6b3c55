/*
 * A designer-made asset for one weapon kind: its saved id, the key for its name, the unit class it
 * fits, the stat its main value raises, and an optional icon.
 */
using UnityEngine;

/// <summary>武器の種類。</summary>
[CreateAssetMenu(menuName = "Defense/Weapon", fileName = "Weapon")]
public class WeaponData : ScriptableObject
{
    [Tooltip("見分けるための文字。セーブに入るので、あとから変えない(例:weapon_ar_assault)")]
    [SerializeField] private string id;
    [Tooltip("名前の、文字の表のキー(例:item.weapon.ar_assault)")]
    [SerializeField] private string nameKey;
    [Tooltip("装備できるユニットの種類")]
    [SerializeField] private WeaponClass weaponClass;
    [Tooltip("主な効果で伸ばすもの(攻撃力・攻撃速度・射程)")]
    [SerializeField] private UpgradeType mainStat;
    [Tooltip("一覧などに出す絵(空でもよい)")]
    [SerializeField] private Sprite icon;

    public string Id => id;
    public string NameKey => nameKey;
    public WeaponClass WeaponClass => weaponClass;
    /// <summary>
    /// MainStat picks both the bonus that an instance's MainValue feeds and the kind of part that
    /// dismantling yields.
    /// </summary>
    public UpgradeType MainStat => mainStat;
    public Sprite Icon => icon;
}
