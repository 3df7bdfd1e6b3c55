/*
 * One row of a facility's level table: the meta-point cost to reach that level, the bonus it adds,
 * and which upgrade part it needs and how many.
 */
using System;
using UnityEngine;

[Serializable]
public class FacilityLevelRow
{
	[Tooltip("このレベルへ上げる費用(物資=メタポイント)")]
	[SerializeField]
	[Min(0f)]
	private int cost;

	[Tooltip("このレベルへ上げると増える量(司令部なら、運用可能戦力が増える量)")]
	[SerializeField]
	private int bonus;

	[Tooltip("要る強化パーツの系統(攻撃・速射・射程)")]
	[SerializeField]
	private UpgradeType partLine;

	[Tooltip("要る強化パーツのレアリティ")]
	[SerializeField]
	private ItemRarity partRarity = ItemRarity.Uncommon;

	[Tooltip("要る強化パーツの数。0 ならパーツは要らない")]
	[SerializeField]
	[Min(0f)]
	private int partCount;

	/// <summary>
	/// Cost and PartCount read as 0 when the stored value is negative, while Bonus is returned
	/// unclamped.
	/// </summary>
	public int Cost => Mathf.Max(0, cost);

	public int Bonus => bonus;

	public UpgradeType PartLine => partLine;

	public ItemRarity PartRarity => partRarity;

	public int PartCount => Mathf.Max(0, partCount);

	public FacilityLevelRow(int cost, int bonus, UpgradeType partLine, ItemRarity partRarity, int partCount)
	{
		this.cost = cost;
		this.bonus = bonus;
		this.partLine = partLine;
		this.partRarity = partRarity;
		this.partCount = partCount;
	}
}
