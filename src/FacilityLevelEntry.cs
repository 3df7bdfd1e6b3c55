/*
 * Serialized save entry pairing a facility id with its level; the level reads and writes as never
 * below 0.
 */
using System;
using UnityEngine;

[Serializable]
public class FacilityLevelEntry
{
	[SerializeField]
	private string facilityId;

	[SerializeField]
	private int level;

	public string FacilityId => facilityId;

	public int Level
	{
		get
		{
			return Mathf.Max(0, level);
		}
		set
		{
			level = Mathf.Max(0, value);
		}
	}

	public FacilityLevelEntry(string facilityId)
	{
		this.facilityId = facilityId;
	}
}
