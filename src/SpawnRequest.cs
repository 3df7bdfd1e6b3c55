/*
 * Immutable record of one spawn request: the unit data, the form and the base that made the
 * request, all set once in the constructor and then read through get-only properties.
 */
using UnityEngine;

/// <summary>
/// ユニットを出す要求(ユニットのデータ・形態・要求を出した防衛拠点)。
/// </summary>
public class SpawnRequest
{
    public UnitData Data { get; }
    public UnitForm Form { get; }
    /// <summary>要求を出した防衛拠点。</summary>
    public DefenseBase SourceBase { get; }

    public SpawnRequest(UnitData data, UnitForm form, DefenseBase sourceBase)
    {
        Data = data;
        Form = form;
        SourceBase = sourceBase;
    }
}
