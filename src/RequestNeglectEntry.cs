/*
 * A serializable save record holding one unit's neglected-request count, which cannot go negative,
 * and a flag showing whether the close-up line has already been shown.
 */
using System;
using UnityEngine;

/// <summary>
/// ユニットごとの「おねだりを後回しにした回数」。
/// 解釈は RequestNeglectService で行う(ここは保存の値だけの器)。
/// </summary>
[Serializable]
public class RequestNeglectEntry
{
    [SerializeField] private string unitId;
    [SerializeField] private int count;
    [SerializeField] private bool closeUpShown;

    public string UnitId => unitId;

    /// <summary>後回しにした回数</summary>
    public int Count
    {
        get => count;
        // Negative assignments are stored as 0.
        set => count = Mathf.Max(0, value);
    }

    /// <summary>迫る一言を済ませたか(2 回流さない)</summary>
    public bool CloseUpShown
    {
        get => closeUpShown;
        set => closeUpShown = value;
    }

    public RequestNeglectEntry(string unitId)
    {
        this.unitId = unitId;
    }
}
