/*
 * One selectable frame-rate cap, pairing the dropdown label's UI text key with a cap value.
 */
using System;
using UnityEngine;

/// <summary>
/// 1秒に描く絵の数の上限の選択肢1つ(FrameRateSettings の表の1行)
/// </summary>
[Serializable]
public class FrameRateOption
{
    [Tooltip("ドロップダウンに出す文字の、文字の表(UI)のキー")]
    public string labelKey = "";

    [Tooltip("1秒に描く絵の数の上限。0 なら上限なし")]
    [Min(0)]
    public int frameRate;
}
