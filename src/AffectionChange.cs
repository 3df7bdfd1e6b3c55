/// <summary>
/// 好感度が変わった1人のぶんの結果(前後の値と段階、内訳)
/// </summary>
public class AffectionChange
{
    public UnitData Unit { get; }
    public int OldValue { get; }
    public int NewValue { get; }
    /// <summary>
    /// Derived from the two stored values: positive for a gain, negative for a loss.
    /// </summary>
    public int Delta => NewValue - OldValue;
    public AffectionStage OldStage { get; }
    public AffectionStage NewStage { get; }
    /// <summary>
    /// True when the value crossed a stage threshold in either direction.
    /// </summary>
    public bool StageChanged => OldStage != NewStage;
    public int NewBondMotions { get; }
    public string Breakdown { get; }

    public AffectionChange(UnitData unit, int oldValue, int newValue, AffectionStage oldStage, AffectionStage newStage, string breakdown, int newBondMotions = 0)
    {
        Unit = unit;
        OldValue = oldValue;
        NewValue = newValue;
        OldStage = oldStage;
        NewStage = newStage;
        // A null breakdown is stored as an empty string, so readers need no null check.
        Breakdown = breakdown ?? string.Empty;
        NewBondMotions = newBondMotions;
    }
}
