/*
 * Asset for a boss that can also become an ally. It adds enemy-side stats and skill, a choice of
 * ally prefab, and the shard numbers used by raid drops and recruiting.
 */
using UnityEngine;

/// <summary>
/// ボスのデータ定義。1ボス = 1つのBossDataアセット。
/// UnitDataを継承しているので、プレハブ等の参照はUnitDataの項目を使う。
///
/// 仲間になる条件は、欠片だけ。レイドで集めて、足りたら味方になる。
/// </summary>
[CreateAssetMenu(fileName = "BossData", menuName = "Defense/Boss Data")]
public class BossData : UnitData
{
    /// <summary>
    /// レイドでこのボスを倒した時に出す欠片の数。
    /// 最小値から最大値の間でランダムに決める。
    /// </summary>
    /// <returns>欠片の出す数。</returns>
    public int RollShardsPerKill()
    {
        // Min and max are swapped if they are set in reverse. max + 1 is used because the int
        // overload of Random.Range excludes its upper bound, so with 3 and 5 the roll is 3, 4 or
        // 5.
        int min = Mathf.Min(shardsPerKillMin, shardsPerKillMax);
        int max = Mathf.Max(shardsPerKillMin, shardsPerKillMax);
        return Random.Range(min, max + 1);
    }


    [Header("味方用の見た目")]
    [Tooltip("味方として出る時の標準の服のプレハブ(普通サイズ)。空なら、上の Prefab(ボス用・大きい)を味方でも使う。ボスとして敵に出る時は Prefab を使う")]
    [SerializeField] private Unit allyPrefab;

    [Tooltip("【LD-4】味方用のプレハブの置き場(Resources/UnitModels/<名前>)の名前。ツールが書くので、手で変えなくてよい")]
    [SerializeField] private string allyModelKey;

    [Header("ボス戦時のステータス")]
    [Tooltip("敵として出てくる時のステータス。味方になった時は、上の AllyStats が使われる")]
    [SerializeField] private UnitStats bossStats;

    [Header("固有スキル(SK-1)")]
    [Tooltip("ボスとして敵に出る時の固有スキル。空ならスキルなし。味方になった時は、UnitData の Ally Skill が使われる")]
    [SerializeField] private UnitSkillData bossSkill;

    /// <summary>味方として出る時のプレハブ。空なら、上のボス用をそのまま使う。</summary>
    public override Unit AllyPrefab
    {
        get
        {
            // Lookup order: the direct prefab reference first, then the boss's own Prefab when no
            // model key is set, and otherwise the prefab loaded by that key.
            if (allyPrefab != null) return allyPrefab;
            // 生成のツールが書いた置き場を見る
            if (string.IsNullOrEmpty(allyModelKey)) return Prefab;
            return UnitModelLoader.Load(allyModelKey);
        }
    }

    /// <summary>
    /// Without an ally key, the base model key is reported.
    /// </summary>
    public override string AllyModelKey =>
        string.IsNullOrEmpty(allyModelKey) ? ModelKey : allyModelKey;


    /// <summary>敵として出てくる時のステータス。</summary>
    public UnitStats BossStats => bossStats;

    /// <summary>
    /// ボスとして敵に出る時の固有スキル。
    /// </summary>
    public UnitSkillData BossSkill => bossSkill;


    [Header("欠片(R-4)。数値は仮置き")]
    [Tooltip("レイド中にこのボスを倒すと手に入る欠片の最小の数")]
    [SerializeField, Min(1)] private int shardsPerKillMin = 3;

    [Tooltip("レイド中にこのボスを倒すと手に入る欠片の最大の数")]
    [SerializeField, Min(1)] private int shardsPerKillMax = 5;

    /// <summary>味方に加入するのに必要な欠片の数。</summary>
    public int ShardsRequired => shardsRequired;

    /// <summary>
    /// BossShardService.Add compares the saved shard total against this value.
    /// </summary>
    [Tooltip("味方に加入するのに必要な欠片の数")]
    [SerializeField, Min(1)] private int shardsRequired = 10;
}
