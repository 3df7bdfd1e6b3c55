/*
 * Configures and performs loot rolls for wave clears and boss kills. RollIsWeapon decides weapon
 * versus part. RollWeapon and RollPart then each pick a rarity through the shared weighted
 * RollRarity and choose uniformly among the catalog entries of that kind. Rarity weights grow with
 * depth in proportion to tier, so higher tiers gain relatively more, and a minimum rarity zeroes
 * out the lower tiers for boss drops. RollWaveDropCount turns a fractional expected count into an
 * integer, and GetChance exposes the same weights as normalized probabilities for display.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// アイテム(強化パーツ)が出現する設定(ScriptableObject。
/// Assets/Data/Items/DropTable.asset)。
///
/// 出る数は「1ウェーブをクリアするごとに何個か」。
/// レアリティは、到達した撤退ポイント(ウェーブ)が深いほど、
/// 上のレアリティほど出やすくなる(<see cref="depthBonusPerTier"/>)。
///
/// 運は2段。まず武器かパーツかを引き(<see cref="WeaponChance"/>)、
/// 武器なら1本選んでレアリティを引き、<see cref="WeaponRollTable"/> で強さを引く。
/// パーツならレアリティを引いて、その中から種類を1つ引く。
///
/// 物資の倍率は、個数に掛かる。
/// </summary>
[CreateAssetMenu(menuName = "Defense/Item Drop Table", fileName = "DropTable")]
public class ItemDropTable : ScriptableObject
{
    [Tooltip("出てくるパーツの一覧(名前と色もここから取る)")]
    [SerializeField] private ItemCatalog catalog;

    [Tooltip("ウェーブを1つクリアした時に出るパーツの平均の数。物資の倍率(修飾子・リスクカード・難易度)もかかる。【仮置き】0.35")]
    [SerializeField, Min(0f)] private float dropsPerWave = 0.35f;

    [Tooltip("ボスを倒した時に必ず出るパーツの数。【仮置き】2")]
    [SerializeField, Min(0)] private int bossDrops = 2;

    [Tooltip("ボスのパーツは、このレアリティより下が出ない。【仮置き】アンコモン(コモンは出ない)")]
    [SerializeField] private ItemRarity bossMinRarity = ItemRarity.Uncommon;

    [Tooltip("レアリティごとの出やすさ(コモン・アンコモン・レア・エピック・レジェンドの順)。割合ではなく重み。【仮置き】60/28/9/2.5/0.5")]
    [SerializeField] private float[] rarityWeights = { 60f, 28f, 9f, 2.5f, 0.5f };

    [Tooltip("撤退ポイントを1つ越えるごとに、上のレアリティほど出やすくする割合。重み ×(1 + この値 × 段 × 深さ)。段はコモン=0〜レジェンド=4。【仮置き】0.15")]
    [SerializeField, Min(0f)] private float depthBonusPerTier = 0.15f;

    [Header("【I-3a】武器")]
    [Tooltip("1回のドロップが、パーツではなく武器になる確率(0〜1)。" +
             "レアリティの決め方はパーツと同じ。【仮置き】0.2")]
    [SerializeField, Range(0f, 1f)] private float weaponChance = 0.2f;

    [Tooltip("武器の強さの表(Assets/Data/Items/WeaponRolls.asset)。空なら武器は出ない")]
    [SerializeField] private WeaponRollTable weaponRolls;

    public ItemCatalog Catalog => catalog;
    public float WeaponChance => weaponChance;
    public WeaponRollTable WeaponRolls => weaponRolls;
    public float DropsPerWave => dropsPerWave;
    public int BossDrops => bossDrops;
    public ItemRarity BossMinRarity => bossMinRarity;

    /// <summary>
    /// そのレアリティの、今の深さでの重み。<paramref name="depth"/> は、
    /// それまでに越えた撤退ポイントの数。0以下なら重みそのまま。
    /// <paramref name="minRarity"/> より下は出さない(ボスの最低保証)。
    /// </summary>
    public float GetWeight(
        ItemRarity rarity, int depth, ItemRarity minRarity = ItemRarity.Common)
    {
        int tier = (int)rarity;
        // Tiers below minRarity, or beyond the end of the weights array, weigh 0 and can never be
        // picked.
        if (tier < (int)minRarity || rarityWeights == null || tier >= rarityWeights.Length)
            return 0f;
        // A negative configured weight counts as 0.
        float baseWeight = Mathf.Max(0f, rarityWeights[tier]);
        // Example with the defaults at depth 2: Rare (tier 2) becomes 9 × (1 + 0.15 × 2 × 2) =
        // 14.4, while Common (tier 0) stays at 60, so only tiers above Common are boosted.
        return baseWeight * (1f + depthBonusPerTier * tier * Mathf.Max(0, depth));
    }

    /// <summary>
    /// 表示用。そのレアリティが出る割合(0〜1)。
    /// <paramref name="minRarity"/> は、その下を出さない時の下限。
    /// </summary>
    public float GetChance(
        ItemRarity rarity, int depth, ItemRarity minRarity = ItemRarity.Common)
    {
        float total = GetTotalWeight(depth, minRarity);
        // When every weight is 0 the chance is 0, which avoids dividing by zero.
        if (total <= 0f)
            return 0f;
        return GetWeight(rarity, depth, minRarity) / total;
    }

    /// <summary>
    /// 1ウェーブぶんのドロップの数。期待値は <see cref="DropsPerWave"/> × 物資倍率。
    /// </summary>
    public int RollWaveDropCount(float lootMultiplier)
    {
        // A negative multiplier is clamped to 0, giving no drops.
        float expected = dropsPerWave * Mathf.Max(0f, lootMultiplier);
        int count = Mathf.FloorToInt(expected);
        // The fractional part becomes the chance of one extra drop. Example: 0.35 × 2 = 0.7 floors
        // to 0 and gains a drop with probability 0.7; 1.4 gives 1 plus a 40% chance of 2, so the
        // mean matches the expected value.
        if (UnityEngine.Random.value < expected - count)
            count++;
        return count;
    }

    /// <summary>
    /// ドロップ1つの元になるパーツを1つ引く。対応するパーツがない時は null。
    /// <paramref name="minRarity"/> はそのレアリティより下が出ない下限(ボス用)。
    /// </summary>
    public UpgradePartData RollPart(int depth, ItemRarity minRarity = ItemRarity.Common)
    {
        if (catalog == null)
            return null;
        // Rarity is rolled before checking which parts exist, so a rarity with no parts in the
        // catalog returns null instead of rerolling.
        ItemRarity rarity = RollRarity(depth, minRarity);

        // そのレアリティの中から、種類を一様に引く。
        List<UpgradePartData> candidates = new List<UpgradePartData>();
        foreach (UpgradePartData part in catalog.Parts)
        {
            if (part != null && part.Rarity == rarity)
                candidates.Add(part);
        }
        if (candidates.Count <= 0)
            return null;
        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    /// <summary>
    /// 1回のドロップがパーツではなく武器かどうかを引く。
    /// 表がない時・武器が0本の時は必ず false。
    /// </summary>
    public bool RollIsWeapon()
    {
        // Short-circuits, so no random value is drawn when weapons cannot drop.
        return weaponRolls != null
            && catalog != null
            && catalog.Weapons.Count > 0
            && UnityEngine.Random.value < weaponChance;
    }

    /// <summary>
    /// ドロップ1つの元になる武器を1本引く。出現する武器から一様に1本を選び、
    /// その強さは <see cref="WeaponRollTable"/> から引く。
    /// 武器が0本か表がない時は null。
    /// <paramref name="minRarity"/> はパーツと同じ最低保証。
    /// </summary>
    public WeaponInstance RollWeapon(int depth, ItemRarity minRarity = ItemRarity.Common)
    {
        if (weaponRolls == null || catalog == null)
            return null;

        // 空欄を除いた候補
        List<WeaponData> candidates = new List<WeaponData>();
        foreach (WeaponData weapon in catalog.Weapons)
        {
            if (weapon != null)
                candidates.Add(weapon);
        }
        if (candidates.Count == 0)
            return null;

        // The weapon is chosen before the rarity, so every weapon is equally likely at any rarity;
        // weaponRolls.Roll builds the instance from both.
        WeaponData picked = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        ItemRarity rarity = RollRarity(depth, minRarity);
        return weaponRolls.Roll(picked, rarity);
    }

    private ItemRarity RollRarity(int depth, ItemRarity minRarity)
    {
        float total = GetTotalWeight(depth, minRarity);
        // With no positive weight, for example when minRarity sits above every configured tier,
        // the minimum itself is returned.
        if (total <= 0f)
            return minRarity;

        // Walks a point in [0, total] down through the tiers' weights until it goes negative.
        // Example at depth 0: total 100, pick 70 passes Common (70 − 60 = 10) and lands in
        // Uncommon (10 − 28 < 0).
        float pick = UnityEngine.Random.value * total;
        for (int i = 0; i <= 4; i++)
        {
            pick -= GetWeight((ItemRarity)i, depth, minRarity);
            if (pick < 0f)
                return (ItemRarity)i;
        }
        // 浮動小数点の端数で最後まで差し引けなかった時は、出る中で最も高いもの
        for (int i = 4; i >= 0; i--)
        {
            if (GetWeight((ItemRarity)i, depth, minRarity) > 0f)
                return (ItemRarity)i;
        }
        return minRarity;
    }

    private float GetTotalWeight(int depth, ItemRarity minRarity)
    {
        float total = 0f;
        // Sums the same five tiers that RollRarity walks, so the total and the walk stay
        // consistent.
        for (int i = 0; i <= 4; i++)
            total += GetWeight((ItemRarity)i, depth, minRarity);
        return total;
    }

}
