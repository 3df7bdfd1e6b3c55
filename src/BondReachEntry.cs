using UnityEngine;

/// <summary>
/// 【好感度】絆モーションの解放を保存する(L14-M)。
/// 保存データの配列要素「1キャラ分」。
/// </summary>
[System.Serializable]
public class BondReachEntry
{
    [SerializeField] private string unitId;
    /// <summary>
    /// This holds the numeric value of AffectionStage, so renumbering that enum changes what saved
    /// data means.
    /// </summary>
    [SerializeField] private int stage;

    /// <summary>キャラのId。</summary>
    public string UnitId => unitId;

    /// <summary>最高に届いた段階(AffectionStage の値)。</summary>
    public int Stage { get => stage; set => stage = value; }

    /// <summary>
    /// コンストラクタ。
    /// </summary>
    /// <param name="unitId">キャラId。</param>
    /// <param name="stage">段階。</param>
    public BondReachEntry(string unitId, int stage)
    {
        this.unitId = unitId;
        this.stage = stage;
    }
}
