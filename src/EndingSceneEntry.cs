/*
 * Serializable row pairing one UnitData with a FinisherDefinition. FillIfEmpty fills a blank
 * motion without ever replacing one that is already set.
 */
using UnityEngine;

/// <summary>
/// 演出の表の1行。<br/>
/// どの女の子かと、その子の時に流す演出の対応。
/// </summary>
[System.Serializable]
public class EndingSceneEntry
{
    [Tooltip("どの子の時か")]
    [SerializeField] private UnitData unit;
    [Tooltip("流す演出(フィニッシャーか絆モーションの中身)。空なら、表の「だれにも当てはまらない時の演出」を使う")]
    [SerializeField] private FinisherDefinition motion;
    public UnitData Unit => unit;
    public FinisherDefinition Motion => motion;

    public EndingSceneEntry(UnitData newUnit, FinisherDefinition newMotion)
    {
        unit = newUnit;
        motion = newMotion;
    }

    /// <summary>
    /// 演出が空欄の時だけ入れる(入っている演出は上書きしない)。入れたら true。
    /// </summary>
    public bool FillIfEmpty(FinisherDefinition newMotion)
    {
        // A row that already has a motion, or a null argument, leaves the row unchanged and
        // returns false.
        if (motion != null || newMotion == null)
        {
            return false;
        }

        motion = newMotion;
        return true;
    }
}
