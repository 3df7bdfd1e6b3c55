/*
 * Shared base for objects placed by skills. RegisterSummon records the owner, the skill and a
 * rising spawn number, then hands the object to SkillSummonRegistry, which may despawn older
 * objects to stay within limits. OnDestroy takes the object back out.
 */
using UnityEngine;

/// <summary>
/// 戦場に出る味方のオブジェクト（砲台・隠れ身・吸い込み渦・コア・星マーク）の共通の土台。
/// 親が壊れたときにまとめて後始末できるようにする。残し過ぎると戦場が荒れて見づらくなるので、
/// スキルごとの上限と戦場全体の上限を設ける。
/// </summary>
public abstract class SkillSummon : MonoBehaviour
{
    public Unit Owner { get; private set; }
    public UnitSkillData Skill { get; private set; }

    /// <summary>出現した順番（古いもの取り除きに使う）</summary>
    public int SpawnOrder { get; private set; }

    // 出現順は戦場にいる間の順番。ドメインリロード無しの Play 再開でも順番が 0 に戻るようにする。
    private static int nextSpawnOrder;

    /// <summary>
    /// Runs before scene load, so the numbering restarts at 0 on each Play session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        nextSpawnOrder = 0;
    }

    /// <summary>登録して、このスキルの上限を守る</summary>
    protected void RegisterSummon(Unit owner, UnitSkillData skill)
    {
        Owner = owner;
        Skill = skill;
        // The first summon gets 0, the next 1, and so on; a lower number means older.
        SpawnOrder = nextSpawnOrder++;
        SkillSummonRegistry.Register(this);
    }

    protected bool IsOwnerGone => Owner == null || Owner.IsDead;

    /// <summary>片付けるときは必ず Despawn を通す</summary>
    public abstract void Despawn(bool immediate);

    /// <summary>
    /// Subclasses that override this must call the base method, or the object stays listed in the
    /// registry.
    /// </summary>
    protected virtual void OnDestroy()
    {
        SkillSummonRegistry.Unregister(this);
    }
}
