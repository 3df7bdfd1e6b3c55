/// <summary>
/// 開発用:テストの襲撃を数えるかの切り替え(常にオフ)
/// </summary>
public static class DevAffection
{
    /// <summary>
    /// CountTestRaids below returns a constant false and does not read this key.
    /// </summary>
    public const string CountTestRaidsKey = "TowerGirls.DevAffectionCountTestRaids";

    /// <summary>テストの襲撃を数えるか(常にfalse)</summary>
    public static bool CountTestRaids => false;
}
