/*
 * A serializable pair naming one unit and the signed amount its affection changes by when a choice
 * is picked.
 */
using System;
using UnityEngine;

/// <summary>
/// 選択肢を選んだ時に好感度が変わるキャラ1人のぶん
/// </summary>
[Serializable]
public class AffectionDelta
{
    [Tooltip("好感度が変わるキャラ")]
    [SerializeField] private UnitData unit;
    [Tooltip("増える量(減る時はマイナス)。【仮置き】好む選択 +2・冷たい選択 −2")]
    [SerializeField] private int amount;

    public UnitData Unit => unit;
    public int Amount => amount;
}
