/*
 * One place in the headquarters where children stand. The number of spots decides whether it is a
 * solo or a pair place, and an empty or null array makes it neither.
 */
using System;
using UnityEngine;

/// <summary>
/// 司令部の中の、子が立つ場所1つ(<see cref="HomeLifeData.Places"/> の1行)。
/// 立ち位置(<see cref="HomeLifeSpot"/>)が1つなら1人で、2つあれば2人で話す場所。
/// </summary>
[Serializable]
public class HomeLifePlace
{
    [Tooltip("場所の名前(記録に出す)")]
    public string name = "Place";

    [Tooltip("立ち位置。1つなら1人、2つなら2人で立つ")]
    public HomeLifeSpot[] spots = new HomeLifeSpot[0];

    /// <summary>2人で立つ場所か(立ち位置が2つ以上)。</summary>
    public bool IsPair => spots != null && spots.Length >= 2;

    /// <summary>1人で立つ場所か(立ち位置が1つだけ)。</summary>
    public bool IsSolo => spots != null && spots.Length == 1;
}
