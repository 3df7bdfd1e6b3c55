/*
 * Describes one kind of upgrade part as an asset: its saved id, the upgrade line it feeds, its
 * rarity and an optional icon. LineNameKey turns the line into a localization key.
 */
using UnityEngine;

// 強化パーツの種類データ。
[CreateAssetMenu(menuName = "Defense/Upgrade Part", fileName = "Part")]
public class UpgradePartData : ScriptableObject
{
    [Tooltip("見分けるための文字。セーブに入るので、あとから変えない(例:part_attack_rare)")]
    [SerializeField]
    private string id;

    [Tooltip("どの強化の系統に使うパーツか")]
    [SerializeField]
    private UpgradeType line;

    [SerializeField]
    private ItemRarity rarity;

    [Tooltip("一覧などに出す絵(空でもよい。空の時は色の四角などで代わりに出す)")]
    [SerializeField]
    private Sprite icon;

    public string Id => id;

    public UpgradeType Line => line;

    public ItemRarity Rarity => rarity;

    public Sprite Icon => icon;

    /// <summary>
    /// Any line value without its own case falls back to the attack key.
    /// </summary>
    public string LineNameKey => line switch
    {
        UpgradeType.Attack => "item.line.attack",
        UpgradeType.AttackSpeed => "item.line.attack_speed",
        UpgradeType.Range => "item.line.range",
        _ => "item.line.attack",
    };
}
