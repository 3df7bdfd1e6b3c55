/*
 * An asset holding three candidate tables for Defence waves. Enemies carry a cost, first wave,
 * weight and spawn interval. Bosses carry separate weights for before and after they join. Wave
 * modifiers carry a first wave and weight. The asset only stores and exposes these values.
 */
using System;
using UnityEngine;

/// <summary>
/// Defence モードの敵・ボス・修飾子の候補表。
/// ウェーブで「どの敵を、どのコストで、いつから、どれくらいの割合で」出すかはここに書く。
/// </summary>
[CreateAssetMenu(fileName = "EnemyPool", menuName = "Defense/Enemy Pool")]
public class EnemyPoolData : ScriptableObject
{
    /// <summary>
    /// The arrays themselves are returned, not copies.
    /// </summary>
    public EnemyEntry[] Enemies => enemies;
    public BossEntry[] Bosses => bosses;
    public ModifierEntry[] Modifiers => modifiers;

    /// <summary>
    /// Starting with empty arrays means a new asset has no null tables.
    /// </summary>
    [SerializeField] private EnemyEntry[] enemies = new EnemyEntry[0];
    [SerializeField] private BossEntry[] bosses = new BossEntry[0];
    [SerializeField] private ModifierEntry[] modifiers = new ModifierEntry[0];

    /// <summary>ウェーブで出せる敵の候補。</summary>
    [Serializable]
    public class EnemyEntry
    {
        [Tooltip("出す敵のデータ")]
        [SerializeField] private UnitData enemy;
        [Tooltip("1体ぶんのコスト。強い敵ほど高くする(ウェーブの予算を使って敵を選ぶため)")]
        [SerializeField, Min(1)] private int cost = 1;
        [Tooltip("この敵が出始めるウェーブ")]
        [SerializeField, Min(1)] private int firstWave = 1;
        [Tooltip("選ばれやすさ(大きいほど選ばれやすい)")]
        [SerializeField, Min(0f)] private float weight = 1f;
        [Tooltip("1体出すごとの待ち時間(秒)")]
        [SerializeField, Min(0f)] private float spawnInterval = 0.2f;

        public UnitData Enemy => enemy;
        public int Cost => cost;
        public int FirstWave => firstWave;
        public float Weight => weight;
        public float SpawnInterval => spawnInterval;
    }

    /// <summary>ウェーブ中に出せるボスの候補。</summary>
    [Serializable]
    public class BossEntry
    {
        [SerializeField] private BossData boss;
        [Tooltip("このボスが出始めるウェーブ")]
        [SerializeField, Min(1)] private int firstWave = 1;
        [Tooltip("選ばれやすさ(まだ仲間になっていない時)")]
        [SerializeField, Min(0f)] private float weight = 1f;
        [Tooltip("【BU-2】もう仲間になった後の選ばれやすさ。小さくすると、まだ仲間でないボスに会いやすくなる(新しい娘を手に入れる機会を増やすため)")]
        [SerializeField, Min(0f)] private float weightAfterUnlock = 1f;

        public BossData Boss => boss;
        public int FirstWave => firstWave;
        public float Weight => weight;
        public float WeightAfterUnlock => weightAfterUnlock;
    }

    /// <summary>ウェーブに着く修飾子の候補。</summary>
    [Serializable]
    public class ModifierEntry
    {
        [SerializeField] private WaveModifierData modifier;
        [Tooltip("この修飾子が出始めるウェーブ")]
        [SerializeField, Min(1)] private int firstWave = 1;
        [SerializeField, Min(0f)] private float weight = 1f;

        public WaveModifierData Modifier => modifier;
        public int FirstWave => firstWave;
        public float Weight => weight;
    }
}
