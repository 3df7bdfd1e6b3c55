/*
 * A ScriptableObject describing one stage: its save id, name key, map, ordered waves, optional
 * starting-funds override, and the enemy HP and attack multipliers. The boss unlocked by clearing
 * it is read from the last wave only.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 1ステージのデータ(マップ・ウェーブ・開始資金・難しさ)。
/// </summary>
[CreateAssetMenu(fileName = "StageData", menuName = "Defense/Stage Data")]
public class StageData : ScriptableObject
{
    [Tooltip("ステージを見分けるための文字(セーブのクリア状況で使う。あとから変えない)")]
    [SerializeField] private string id = "stage1";

    [Tooltip("ステージの名前の、文字の表(UI)のキー")]
    [SerializeField] private string nameKey = "stage.1";

    [Tooltip("このステージを遊ぶマップ")]
    [SerializeField] private MapData map;

    [Tooltip("ウェーブのデータ。上から順に進む。最終ウェーブの Boss 欄のボスが、クリアすると仲間になる")]
    [SerializeField] private WaveData[] waves = System.Array.Empty<WaveData>();

    [Tooltip("オンにすると、このステージだけ、下の開始資金を使う(オフなら GameBalanceConfig の値を使う)")]
    [SerializeField] private bool overrideStartingFunds;

    [Header("【S-7】難しさ")]
    [Tooltip("このステージの敵の HP の倍率(通常の敵・ボス・敵化した味方・占領スポーンの敵すべて)。強化を重ねても、後のステージが簡単になりすぎないようにするため")]
    [SerializeField, Min(0.1f)] private float enemyHpMultiplier = 1f;

    [Tooltip("このステージの敵の攻撃力の倍率(HP の倍率と同じ相手にかける)")]
    [SerializeField, Min(0.1f)] private float enemyAttackMultiplier = 1f;

    [Tooltip("上書きする開始資金")]
    [SerializeField, Min(0)] private int startingFunds = 500;

    public string Id => id;
    public string NameKey => nameKey;
    public MapData Map => map;
    public IReadOnlyList<WaveData> Waves => waves;
    public float EnemyHpMultiplier => enemyHpMultiplier;
    public float EnemyAttackMultiplier => enemyAttackMultiplier;

    public int GetStartingFunds(int defaultFunds)
    {
        // Example: with the override off, GetStartingFunds(300) returns 300. With it on, it
        // returns startingFunds whatever the argument.
        return overrideStartingFunds ? startingFunds : defaultFunds;
    }

    /// <summary>
    /// クリアすると仲間になるボス(最終ウェーブの Boss 欄のボス)。
    /// ウェーブが無い、または最終ウェーブが空なら null。
    /// </summary>
    public BossData UnlockBoss =>
        waves == null || waves.Length == 0 || waves[waves.Length - 1] == null
            ? null
            : waves[waves.Length - 1].Boss;
}
