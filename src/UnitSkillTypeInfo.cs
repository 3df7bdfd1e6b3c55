/// <summary>
/// UnitSkillType ごとに、前段の表示を置いてから発動するスキルかどうかを返す。
/// </summary>
public static class UnitSkillTypeInfo
{
    /// <summary>
    /// True only for StunGrenade and TurretDeploy; any other type returns false.
    /// </summary>
    public static bool IsStaged(UnitSkillType type)
    {
        switch (type)
        {
            case UnitSkillType.StunGrenade:
                return true;
            case UnitSkillType.TurretDeploy:
                return true;
            default:
                return false;
        }
    }
}
