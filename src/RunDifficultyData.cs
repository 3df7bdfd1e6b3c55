/*
 * Holds one difficulty level's multipliers, serialized inside RunConfig's difficulties array. Its
 * four fields are exposed read-only and are not changed in this file.
 */
using System;
using UnityEngine;

/// <summary>
/// レイドの難易度(仮置き。出撃の画面から選んで、結果に残す)。
/// 敵の強さ(HP・攻撃力)と物資の報酬に倍率をかける。どれを出すかの表(Enemy Pool)や
/// ウェーブの数(Max Waves)は変えない。0番の難易度が通常(ふつうは 倍率 1.0 のもの)。
/// 難易度のアセットには、倍率だけを入れる(【仮置き】ハードは 敵 1.5 倍・物資 1.5 倍)。
/// </summary>
[Serializable]
public class RunDifficultyData
{
    [Tooltip("難易度の名前の文字の表のキー(例:run.difficulty.normal)")]
    [SerializeField] private string nameKey = "run.difficulty.normal";
    /// <summary>
    /// Min(0.1) keeps inspector values from zeroing out or flipping enemy stats.
    /// </summary>
    [Tooltip("敵のHP・攻撃力にかける倍率。【仮置き】ハードは 1.5")]
    [SerializeField, Min(0.1f)] private float enemyMultiplier = 1f;
    [Tooltip("物資にかける倍率。【仮置き】ハードは 1.5")]
    [SerializeField, Min(0.1f)] private float lootMultiplier = 1f;
    /// <summary>
    /// Counts as extra retreat points when parts rarity is picked. Zero means no change.
    /// </summary>
    [Tooltip("【I-1b】パーツのレアリティを、撤退ポイントをこの数だけ多く越えたのと同じだけ出やすくする。【仮置き】ハードは 3")]
    [SerializeField, Min(0)] private int rarityDepthBonus = 0;

    /// <summary>難易度の名前の文字の表のキー。</summary>
    public string NameKey => nameKey;

    /// <summary>パーツのレアリティを、撤退の深さ何段ぶん上げて選ぶか。</summary>
    public int RarityDepthBonus => rarityDepthBonus;

    /// <summary>敵の強さ(HP・攻撃力)の倍率。1.0 が通常。</summary>
    public float EnemyMultiplier => enemyMultiplier;

    /// <summary>物資の倍率。1.0 が通常。</summary>
    public float LootMultiplier => lootMultiplier;
}
