/*
 * Describes one wave: its enemy groups, spawn randomness, optional boss, clear reward and an
 * optional per-wave prepare time. The data comes either from an asset or from CreateRuntime.
 * Readers use read-only properties. TotalEnemyCount adds up the counts of groups that have an
 * enemy set. GetPrepareDuration returns either the wave's own prepare time or the default the
 * caller passes in.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 1ウェーブぶんのデータ。敵のグループは上から順に出す。
///
/// ボスは「ウェーブの最後」に出す。そのための欄 Boss を [Header("ボス")] にまとめてある。
/// </summary>
[CreateAssetMenu(fileName = "WaveData", menuName = "TowerDefense/Wave Data")]
public class WaveData : ScriptableObject
{
    [Header("ボス")]
    [Tooltip("【フェーズ7】ウェーブの最後に出るボス。空なら、このウェーブはボスなしで進む")]
    [SerializeField] private BossData boss;

    [Header("準備時間")]
    [Tooltip("オンにすると、このウェーブだけ、下の準備時間を使う(オフなら GameBalanceConfig の値を使う)")]
    [SerializeField] private bool overridePrepareDuration = false;

    [Header("敵")]
    [Tooltip("敵のグループ。上から順に出す(【11-0o】Spawn Randomness の Mix Strength で、種類を混ぜられる)")]
    [SerializeField] private EnemyGroup[] enemyGroups = new EnemyGroup[0];

    [Tooltip("【フェーズ11-0o】敵の出方のランダムさ(群れ・場所・タイミング・種類の混ぜ方)")]
    [SerializeField] private SpawnRandomness spawnRandomness = new SpawnRandomness();

    [Header("報酬")]
    [Tooltip("ウェーブクリア時にもらえる資金")]
    [SerializeField][Min(0)] private int clearReward = 100;

    [Tooltip("上書きする準備時間(秒)")]
    [SerializeField][Min(0f)] private float prepareDuration = 20f;

    /// <summary>
    /// 実行中に生成するウェーブ（アセットにしないもの）。
    ///
    /// HideFlags.DontSave にして、シーンやアセットには保存されず、
    /// 使っていないアセットの片づけでも消えないようにする。
    /// </summary>
    public static WaveData CreateRuntime(EnemyGroup[] groups, SpawnRandomness randomness,
        BossData boss, int clearReward, bool overridePrepare, float prepare)
    {
        // ScriptableObjects cannot be made with new, so CreateInstance is used. Every argument is
        // stored as given, and the groups array and randomness object are kept by reference.
        var wave = CreateInstance<WaveData>();
        wave.hideFlags = HideFlags.DontSave;
        wave.name = "GeneratedWave";
        wave.enemyGroups = groups;
        wave.spawnRandomness = randomness;
        wave.boss = boss;
        // A negative reward becomes 0, the same limit that [Min(0)] gives the serialized field.
        wave.clearReward = Mathf.Max(0, clearReward);
        wave.overridePrepareDuration = overridePrepare;
        wave.prepareDuration = prepare;
        return wave;
    }

    public IReadOnlyList<EnemyGroup> EnemyGroups => enemyGroups;

    public SpawnRandomness SpawnRandomness => spawnRandomness;

    public BossData Boss => boss;

    public int ClearReward => clearReward;

    /// <summary>
    /// 出す敵の合計の数（敵が決まっていないグループは数えない）。
    /// </summary>
    public int TotalEnemyCount
    {
        get
        {
            int total = 0;
            // Null groups and groups with no enemy are skipped. For example, counts 5 and 3, where
            // the second group has no enemy, give 5.
            foreach (EnemyGroup group in enemyGroups)
            {
                if (group != null && group.Enemy != null)
                {
                    total += group.Count;
                }
            }

            return total;
        }
    }

    public float GetPrepareDuration(float defaultDuration)
    {
        // With the override off, the caller's default is returned unchanged. With it on, the
        // stored value is used whatever the default, e.g. 20.
        if (!overridePrepareDuration)
        {
            return defaultDuration;
        }

        return prepareDuration;
    }
}
