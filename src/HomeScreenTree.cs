/// <summary>
/// 画面の親子。HomeScreenIndex のために使う。
/// </summary>
public static class HomeScreenTree
{
    /// <summary>この画面の親。親が居ない画面は false。</summary>
    public static bool TryGetParent(HomeScreenId screen, out HomeScreenId parent)
    {
        // Hub's direct children are raid select, unit upgrade, squad and lab; raid prep and lab
        // facility sit one level deeper.
        switch (screen)
        {
            case HomeScreenId.RaidSelect:
            case HomeScreenId.UnitUpgrade:
            case HomeScreenId.Squad:
            case HomeScreenId.Lab:
                parent = HomeScreenId.Hub;
                return true;
            case HomeScreenId.RaidPrep:
                parent = HomeScreenId.RaidSelect;
                return true;
            case HomeScreenId.LabFacility:
                parent = HomeScreenId.Lab;
                return true;
            // Any other screen, Hub included, has no parent; parent is still set to Hub because an
            // out parameter must be assigned.
            default:
                parent = HomeScreenId.Hub;
                return false;
        }
    }

    /// <summary>戻ると、開いた側の画面へ戻る画面。</summary>
    public static bool ReturnsToOpener(HomeScreenId screen)
    {
        // Only the squad screen returns to its opener.
        return screen == HomeScreenId.Squad;
    }
}
