/*
 * A designer-edited asset holding per-level growth rates for one ability, plus helpers that turn a
 * level into a multiplier or a count. Every formula treats level 1 as the base and grows linearly
 * by (level − 1) steps, with levels of 1 or below giving no growth. Cooldown and effect
 * multipliers shrink instead of grow and are held above fixed floors, while extra placements come
 * from a list of threshold levels. Callers read the rates through the properties and pass them,
 * with the current level, into these helpers.
 */
using UnityEngine;

/// <summary>
/// 小窓のアビリティを1つずつ強くしたとき、どれくらい強くなるか
/// </summary>
  [CreateAssetMenu(fileName = "AbilityUpgrade", menuName = "Defense/Ability Upgrade Data")]
  public class AbilityUpgradeData : ScriptableObject
  {
      [Header("強化に使うパーツ")]
      [Tooltip("Lv3 から使う強化パーツの系統(攻撃・速射・射程)")]
      [SerializeField] private UpgradeType partLine;

      [Header("1レベルごとの伸び(割合。0.1 = 10%)")]
      [Tooltip("ダメージが増える割合(砲撃・地雷)")]
      [SerializeField, Min(0f)] private float damagePerLevel = 0.1f;
      [Tooltip("半径が広がる割合(砲撃・足止め・地雷)。地雷の「反応する距離」は変えない")]
      [SerializeField, Min(0f)] private float radiusPerLevel = 0.03f;
      [Tooltip("クールタイムが短くなる割合(全部)")]
      [SerializeField, Range(0f, 0.1f)] private float cooldownReductionPerLevel = 0.03f;
      [Tooltip("続く時間が延びる割合(足止め・味方の強化)")]
      [SerializeField, Min(0f)] private float durationPerLevel;
      [Tooltip("倍率を下げる量(足止め=移動速度、味方の強化=攻撃間隔。小さいほど強い)。0.02 なら 1レベルごとに 0.02 下がる")]
      [SerializeField, Range(0f, 0.1f)] private float effectMultiplierStepPerLevel;

      [Header("地雷")]
      [Tooltip("このレベルになるたびに、置ける数が1つ増える(例:5 と 10)")]
      [SerializeField] private int[] extraPlacedAtLevels = new int[0];

      /// <summary>
      /// Floor for GetCooldownRate, so the cooldown never drops below 20% of the original.
      /// </summary>
      private const float MinCooldownRate = 0.2f;
      private const float MinMultiplier = 0.05f;

      public UpgradeType PartLine => partLine;
      public float DamagePerLevel => damagePerLevel;
      public float RadiusPerLevel => radiusPerLevel;
      public float CooldownReductionPerLevel => cooldownReductionPerLevel;
      public float DurationPerLevel => durationPerLevel;
      public float EffectMultiplierStepPerLevel => effectMultiplierStepPerLevel;

      /// <summary>
      /// レベルから、もとの値の何倍に伸びるかを計る
      /// </summary>
      public static float Grow(float perLevel, int level)
      {
          // Example: perLevel 0.1 at level 5 gives 1 + 0.1 × 4 = 1.4, and level 1 or lower gives
          // exactly 1.
          return 1f + perLevel * Mathf.Max(0, level - 1);
      }

      /// <summary>
      /// クールタイムを、もとの何割に短くするか(0.2 より短くはしない)
      /// </summary>
      public float GetCooldownRate(int level)
      {
          // With the default 0.03, level 10 gives 1 − 0.27 = 0.73; at the range maximum of 0.1,
          // the floor is reached from level 9 (1 − 0.8 = 0.2).
          return Mathf.Max(MinCooldownRate,
              1f - cooldownReductionPerLevel * Mathf.Max(0, level - 1));
      }

      /// <summary>
      /// 倍率(足止め・味方の強化)を、レベルに合わせて下げる(小さいほど強い)。
      /// 下げ幅が 0 なら、もとの値のまま
      /// </summary>
      public float GetEffectMultiplier(float baseMultiplier, int level)
      {
          // A zero step returns baseMultiplier untouched, so the MinMultiplier floor is not
          // applied in that case. Example: base 0.5 with step 0.02 at level 6 gives 0.5 − 0.1 =
          // 0.4.
          if (effectMultiplierStepPerLevel <= 0f) return baseMultiplier;
          return Mathf.Max(MinMultiplier,
              baseMultiplier - effectMultiplierStepPerLevel * Mathf.Max(0, level - 1));
      }

      /// <summary>
      /// いま、もとの数を超えて置ける個数
      /// </summary>
      public int GetExtraPlacedCount(int level)
      {
          int count = 0;
          if (extraPlacedAtLevels == null) return 0;
          foreach (var at in extraPlacedAtLevels)
          {
              // With {5, 10}, level 7 gives 1 and level 10 gives 2.
              if (at > 1 && level >= at) count++;
          }
          return count;
      }
  }
