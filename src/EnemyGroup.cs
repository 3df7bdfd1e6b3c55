/*
 * A serializable bundle of one enemy type, how many to spawn and the delay between spawns,
 * editable in the Inspector or built in code.
 */
using System;
using UnityEngine;

/// <summary>
/// ウェーブ用の敵グループ(Prefab・数・出現間隔)。EnemyPoolData と WaveModifierData から共有する。
/// </summary>
[Serializable]
public class EnemyGroup
{
    [Tooltip("出す敵のデータ")]
    [SerializeField] private UnitData enemy;

    [Tooltip("出す数")]
    [SerializeField, Min(1)] private int count = 1;

    [Tooltip("1体出すごとの待ち時間(秒)")]
    [SerializeField, Min(0f)] private float spawnInterval = 1f;

    public EnemyGroup() { }

    public EnemyGroup(UnitData enemy, int count, float spawnInterval)
    {
        this.enemy = enemy;
        // The constructor clamps count to at least 1 and the interval to at least 0, the same
        // limits the Min attributes apply in the Inspector.
        this.count = Mathf.Max(1, count);
        this.spawnInterval = Mathf.Max(0f, spawnInterval);
    }

    public UnitData Enemy => enemy;
    public int Count => count;
    public float SpawnInterval => spawnInterval;
}
