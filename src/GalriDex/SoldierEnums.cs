/*
 * Soldier movement, stance, held weapon and draw actions; SoldierWeapons.None is value 0 and so
 * the default, while UnsheatheWeapons has no empty member.
 */
namespace GalriDex {
    public enum SoldierMovement {
        NoMovement,
        Walk,
        Run,
        Sprint,
        StrafeL,
        StrafeR,
    }

    public enum SoldierPosition {
        StandUp,
        Crouch,
        Prone,
    }

    public enum SoldierWeapons {
        None,
        AssaultRifle,
        Bazooka,
        Rifle,
        Gun,
        DualGun,
    }

    public enum UnsheatheWeapons {
        GetAssaultRifle,
        GetRifle,
        GetBazooka,
        GetGun,
        GetGuns,
    }
}
