/*
 * An asset listing the abilities offered for upgrade, the item catalog used to look up parts, the
 * level cap, and the point and part cost of each step. The point cost grows linearly with the
 * current level. The part requirement is chosen by the target level from a table of starting
 * levels.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// アビリティを強化するための表(費用と、いるパーツ)
/// </summary>
 [CreateAssetMenu(menuName = "Defense/Ability Upgrade Table", fileName = "AbilityUpgradeTable")]
  public class AbilityUpgradeTable : ScriptableObject
  {
      [Tooltip("ホームの小窓に、上から並べるアビリティ(戦闘のボタンと同じ順にしておく)")]
      [SerializeField] private AbilityData[] abilities = new AbilityData[0];
      [Tooltip("パーツを探すカタログ")]
      [SerializeField] private ItemCatalog catalog;

      [Header("強化の費用")]
      [Tooltip("最大レベル")]
      [SerializeField, Min(2)] private int maxLevel = 10;
      [Tooltip("1レベル上げる費用 = 今のレベル × この値(ポイント)。ユニットの強化と同じ形【仮置き】")]
      [SerializeField, Min(0)] private int costPerLevel = 100;

      [Header("強化に必要なパーツ")]
      [Tooltip("上げた先のレベルごとの必要なパーツ。上げた先のレベル以下で、一番大きい FromLevel の行を使う。数はすべて【仮置き】")]
      [SerializeField] private AbilityPartRequirement[] partRequirements =
      {
          new AbilityPartRequirement(3, ItemRarity.Uncommon, 1),
          new AbilityPartRequirement(5, ItemRarity.Rare, 1),
          new AbilityPartRequirement(7, ItemRarity.Epic, 1),
          new AbilityPartRequirement(9, ItemRarity.Legendary, 1)
      };

      public ItemCatalog Catalog => catalog;
      public IReadOnlyList<AbilityData> Abilities => abilities;
      /// <summary>
      /// Values below 2 stored in the asset are read back as 2.
      /// </summary>
      public int MaxLevel => Mathf.Max(2, maxLevel);
      public IReadOnlyList<AbilityPartRequirement> PartRequirements => partRequirements;

      /// <summary>
      /// いまのレベルから 1 上げるときの費用
      /// </summary>
      public int GetCost(int currentLevel)
      {
          // Levels below 1 are charged as level 1; with the default 100, going from level 3 to 4
          // costs 300 points.
          return Mathf.Max(1, currentLevel) * costPerLevel;
      }

      /// <summary>
      /// 上げた先のレベル(nextLevel)で必要なパーツの行(なければ null)
      /// </summary>
      public AbilityPartRequirement FindRequirement(int nextLevel)
      {
          // Picks the row with the largest FromLevel not above nextLevel, whatever the array
          // order, and skips null rows. With the defaults, nextLevel 6 yields the Rare row (from
          // 5), and nextLevel 2 yields null.
          AbilityPartRequirement match = null;
          if (partRequirements == null) return null;
          foreach (var entry in partRequirements)
          {
              if (entry == null || entry.FromLevel > nextLevel) continue;
              // The strict greater-than keeps the first of several rows that share a FromLevel.
              if (match == null || entry.FromLevel > match.FromLevel)
              {
                  match = entry;
              }
          }
          return match;
      }
  }
