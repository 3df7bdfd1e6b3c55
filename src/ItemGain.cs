/// <summary>
/// 1回のドロップで手に入ったパーツとその数。結果の表示が読むだけの箱。
/// </summary>
public class ItemGain
{
    public UpgradePartData Part { get; }

    public int Count { get; }

    /// <summary>
    /// Count is stored as given; unlike ItemStackEntry, nothing clamps it.
    /// </summary>
    public ItemGain(UpgradePartData part, int count)
    {
        Part = part;
        Count = count;
    }
}
