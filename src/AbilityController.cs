/*
 * Holds the ability list, a cooldown timer per ability, and an availability flag. Wave-phase and
 * game-end events set the flag. TryUse checks CanUse, runs the effect for the ability's type,
 * takes the cost, starts the cooldown from the current level stats, and raises AbilityUsed.
 * Bombard launches missiles from a coroutine and deals damage as each one lands. Slow and AllyBuff
 * act at once on units from UnitRegistry, and Mine spawns clusters up to a per-level cap. Enemy
 * lookups share targetBuffer, which CollectEnemiesInRadius fills and each user clears.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// アビリティのまとめ役: 番号と場所を受け取ったら、使えるか・クールタイム・資金を調べてから効果を出す。
/// 使えるのは戦闘中とボス戦の間だけ。
/// 効果は、ミサイル攻撃(Bombard)・足止め(Slow)・味方の強化(AllyBuff)・地雷の群れ(Mine)。
/// </summary>
public class AbilityController : MonoBehaviour
{
    [Tooltip("使えるアビリティの一覧。上から順に、ボタンの1番目・2番目…になる")]
    [SerializeField] private List<AbilityData> abilities = new List<AbilityData>();
    [Tooltip("使ったり、クールタイムが終わったりした時に、Console にログを出すか")]
    [SerializeField] private bool logAbility = true;

    [Tooltip("【A-2】地雷の範囲の円を描くマテリアル(Particles/Unlit の半透明。AbilitySetup が入れる)")]
    [SerializeField] private Material lineMaterial;
    [Tooltip("【β版の直し】地雷・砲弾の本体のマテリアル(URP Lit)。空だと、配ったビルドでピンク色になる(コードで作った円柱などには、ビルドで使えるマテリアルが付かないため)")]
    [SerializeField] private Material bodyMaterial;

    [Header("【LX-3】ミサイル攻撃(仮置き)")]
    [Tooltip("ミサイルが飛んでくる向き(水平。空母=海の方。今は全マップ共通で南西から)")]
    [SerializeField] private Vector3 missileFromDirection = new Vector3(-1f, 0f, -1f);
    [Tooltip("ミサイルが現れる場所を、狙いから水平に何 m 離すか(遠いほど寝た角度で飛び込む)")]
    [SerializeField, Min(1f)] private float missileSideDistance = 40f;
    [Tooltip("ミサイルが現れる高さ(狙いから何 m 上か)")]
    [SerializeField, Min(1f)] private float missileHeight = 30f;
    [Tooltip("1発が着くまでの秒数")]
    [SerializeField, Min(0.05f)] private float missileFlightTime = 0.9f;
    [Tooltip("次のミサイルを撃つまでの間(秒)")]
    [SerializeField, Min(0f)] private float missileInterval = 0.12f;
    [Tooltip("2発目からの着弾点を、狙いから半径の何倍までばらけさせるか")]
    [SerializeField, Range(0f, 1f)] private float missileScatter = 0.35f;
    [Tooltip("着弾1発の画面のゆれの強さ(段階の倍率を掛ける。大型はさらに 1.5 倍)と、続く秒数")]
    [SerializeField, Min(0f)] private float missileShake = 0.18f;
    [SerializeField, Min(0f)] private float missileShakeSeconds = 0.25f;
    [Tooltip("大型ミサイルの見た目の大きさ(ふつうの何倍か)")]
    [SerializeField, Min(1f)] private float heavyMissileScale = 1.6f;

    [Header("【LX-4】地雷の群れ(仮置き)")]
    [Tooltip("群れの地雷を並べる円の半径(m)。真ん中に1個、残りをこの円に等間隔に置く")]
    [SerializeField, Min(0f)] private float mineSpread = 1.4f;
    [Tooltip("1個が爆発してから、次の1個が連鎖するまでの間(秒)")]
    [SerializeField, Min(0f)] private float mineChainInterval = 0.12f;
    [Tooltip("地雷1個の爆発の画面のゆれの強さ(段階の倍率を掛ける)と、続く秒数")]
    [SerializeField, Min(0f)] private float mineShake = 0.14f;
    [SerializeField, Min(0f)] private float mineShakeSeconds = 0.22f;

    /// <summary>
    /// Oldest cluster first, so the cap removes from the front.
    /// </summary>
    private readonly List<AbilityMineCluster> placedMines = new List<AbilityMineCluster>();
    /// <summary>
    /// Sized in Awake to the ability count. Before that it is empty, so IsValidIndex rejects every
    /// index.
    /// </summary>
    private float[] remainingCooldowns = new float[0];
    /// <summary>
    /// A scratch list shared by the effects; it is cleared after each use.
    /// </summary>
    private readonly List<Unit> targetBuffer = new List<Unit>();
    /// <summary>
    /// Stays false until a Combat or Boss phase event arrives.
    /// </summary>
    private bool isAvailable;

    public int AbilityCount
    {
        get { return abilities.Count; }
    }

    public bool IsAvailable
    {
        get { return isAvailable; }
    }

    public AbilityData GetAbility(int index)
    {
        if (!IsValidIndex(index))
        {
            return null;
        }

        return abilities[index];
    }

    public float GetRemainingCooldown(int index)
    {
        if (!IsValidIndex(index))
        {
            return 0f;
        }

        return remainingCooldowns[index];
    }

    public int GetCost(int index)
    {
        if (!IsValidIndex(index) || abilities[index] == null)
        {
            return 0;
        }

        return abilities[index].UseCost;
    }

    public bool CanAfford(int index)
    {
        int cost = GetCost(index);
        // A cost of zero or less can always be paid, even without an EconomyManager.
        if (cost <= 0)
        {
            return true;
        }

        // A positive cost with no EconomyManager counts as unaffordable.
        return EconomyManager.Instance != null && EconomyManager.Instance.CanAfford(cost);
    }

    public bool CanUse(int index)
    {
        return isAvailable
            && IsValidIndex(index)
            && abilities[index] != null
            && remainingCooldowns[index] <= 0f
            && CanAfford(index);
    }

    /// <summary>
    /// 使えるなら効果を出し、資金を払ってクールタイムに入る。
    /// </summary>
    public bool TryUse(int index, Vector3 point)
    {
        if (!CanUse(index))
        {
            return false;
        }

        AbilityData ability = abilities[index];
        // An unknown type returns false before any cost or cooldown is applied.
        if (!ApplyEffect(ability, point))
        {
            return false;
        }

        int cost = ability.UseCost;
        if (cost > 0)
        {
            if (EconomyManager.Instance == null || !EconomyManager.Instance.TrySpend(cost))
            {
                return false;
            }
        }

        // The cooldown comes from the current level's stats; Update counts it down.
        remainingCooldowns[index] = AbilityLevelService.GetStats(ability).Cooldown;
        // Abilities that need no target point report Vector3.zero.
        GameEvents.RaiseAbilityUsed(ability, ability.NeedsTargetPoint ? point : Vector3.zero);
        return true;
    }

    private void Awake()
    {
        remainingCooldowns = new float[abilities.Count];
    }

    private void OnEnable()
    {
        GameEvents.OnWavePhaseChanged += HandleWavePhaseChanged;
        GameEvents.OnGameEnded += HandleGameEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnWavePhaseChanged -= HandleWavePhaseChanged;
        GameEvents.OnGameEnded -= HandleGameEnded;
    }

    private void Update()
    {
        for (int i = 0; i < remainingCooldowns.Length; i++)
        {
            if (remainingCooldowns[i] <= 0f)
            {
                continue;
            }

            // Example: 0.01 s left with a 0.016 s frame goes below 0, is clamped to 0, and is
            // logged once.
            remainingCooldowns[i] -= Time.deltaTime;
            if (remainingCooldowns[i] <= 0f)
            {
                remainingCooldowns[i] = 0f;
                if (logAbility && abilities[i] != null)
                {
                    Debug.Log("[アビリティ] " + abilities[i].Id + " がまた使えるようになりました", this);
                }
            }
        }
    }

    private void HandleWavePhaseChanged(WavePhase phase, int waveNumber, int totalWaves)
    {
        // Any other phase turns abilities off.
        SetAvailable(phase == WavePhase.Combat || phase == WavePhase.Boss);
    }

    private void HandleGameEnded(bool isVictory)
    {
        SetAvailable(false);
    }

    private void SetAvailable(bool value)
    {
        // The event is raised only on a real change.
        if (isAvailable == value)
        {
            return;
        }

        isAvailable = value;
        GameEvents.RaiseAbilityAvailabilityChanged(value);
    }

    private bool IsValidIndex(int index)
    {
        // Checks both lengths, so an index beyond the array sized in Awake is rejected.
        return index >= 0 && index < abilities.Count && index < remainingCooldowns.Length;
    }

    private bool ApplyEffect(AbilityData ability, Vector3 point)
    {
        switch (ability.Type)
        {
            case AbilityType.Bombard:
                ApplyBombard(ability, point);
                return true;
            case AbilityType.Slow:
                ApplySlow(ability, point);
                return true;
            case AbilityType.AllyBuff:
                ApplyAllyBuff(ability);
                return true;
            case AbilityType.Mine:
                PlaceMine(ability, point);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// 地雷の群れを置く。置ける数を超えたら、古い群れから取り除く。
    /// </summary>
    private void PlaceMine(AbilityData ability, Vector3 point)
    {
        // Destroyed clusters are dropped first so they don't count toward the cap.
        placedMines.RemoveAll(cluster => cluster == null);

        AbilityStats stats = AbilityLevelService.GetStats(ability);
        int maxCount = stats.MaxPlacedCount;

        // With a cap of 2 and 2 placed, the oldest is removed and the new one makes 2 again. A cap
        // of 0 or less removes every cluster, and the new one is still added.
        while (placedMines.Count >= maxCount && placedMines.Count > 0)
        {
            AbilityMineCluster oldest = placedMines[0];
            placedMines.RemoveAt(0);
            if (oldest != null)
            {
                oldest.Remove();
            }
        }

        GameObject clusterObject = new GameObject("MineCluster_" + ability.Id);
        clusterObject.transform.SetParent(transform, false);
        // Set after parenting, so the cluster sits at the world target point.
        clusterObject.transform.position = point;

        AbilityMineCluster cluster = clusterObject.AddComponent<AbilityMineCluster>();
        cluster.Setup(ability, lineMaterial, bodyMaterial, stats.StageCount, mineSpread, mineChainInterval, mineShake * stats.ShakeScale, mineShakeSeconds);
        placedMines.Add(cluster);

        if (logAbility)
        {
            Debug.Log(
                string.Format("[アビリティ] 地雷の群れ({0} Lv{1}):{2} 個を置きました(1個 {3:0.#} ダメージ)。", ability.Id, stats.Level, cluster.Count, stats.ShotDamage)
                + string.Format("置いてある群れ {0}/{1}", placedMines.Count, maxCount),
                this);
        }
    }

    private void ApplyBombard(AbilityData ability, Vector3 point)
    {
        AbilityStats stats = AbilityLevelService.GetStats(ability);
        StartCoroutine(FireSalvo(ability, point, stats));

        if (logAbility)
        {
            Debug.Log(
                string.Format("[アビリティ] ミサイル攻撃({0} Lv{1}):{2} 発(大型 {3})を発射", ability.Id, stats.Level, stats.MissileCount, stats.HeavyCount)
                + string.Format("(1発 {0:0.#}・大型 {1:0.#} ダメージ、{2} 秒後から着弾)", stats.ShotDamage, stats.HeavyDamage, missileFlightTime),
                this);
        }
    }

    /// <summary>
    /// ふつうのミサイルを撃ち終えてから大型を撃つ。2発目からのふつうのミサイルは狙いからばらける。
    /// </summary>
    private IEnumerator FireSalvo(AbilityData ability, Vector3 point, AbilityStats stats)
    {
        // Example: 3 normal and 1 heavy gives shots 0 to 2 as normal and shot 3 as heavy.
        int total = stats.MissileCount + stats.HeavyCount;

        for (int i = 0; i < total; i++)
        {
            bool heavy = i >= stats.MissileCount;
            Vector3 target = point;

            // The first shot and the heavy shots hit the exact point. The rest land within radius
            // × scatter; with radius 4 and scatter 0.35, that is up to 1.4 m away.
            if (i > 0 && !heavy)
            {
                Vector2 offset = Random.insideUnitCircle * (stats.Radius * missileScatter);
                target += new Vector3(offset.x, 0f, offset.y);
            }

            LaunchMissile(ability, target, heavy);

            // Raises the sound only from the second shot on.
            if (i > 0)
            {
                GameEvents.RaiseSoundRequested(SoundId.AbilityUse);
            }

            // There is no wait after the last shot.
            if (i < total - 1)
            {
                yield return new WaitForSeconds(missileInterval);
            }
        }
    }

    private void LaunchMissile(AbilityData ability, Vector3 target, bool heavy)
    {
        Vector3 fromDirection = missileFromDirection;
        fromDirection.y = 0f;
        if (fromDirection.sqrMagnitude < 0.0001f)
        {
            fromDirection = new Vector3(-1f, 0f, -1f);
        }

        // With the default direction and distances, the start is about 28.3 m west and 28.3 m
        // south of the target and 30 m above it.
        Vector3 start = target + fromDirection.normalized * missileSideDistance + Vector3.up * missileHeight;

        GameObject missileObject = new GameObject(heavy ? "HeavyMissile_" + ability.Id : "Missile_" + ability.Id);
        missileObject.transform.SetParent(transform, false);
        missileObject.AddComponent<AbilityShell>().SetupMissile(
            ability,
            start,
            target,
            missileFlightTime,
            lineMaterial,
            (landedAbility, landedPoint) => HandleMissileLanded(landedAbility, landedPoint, heavy),
            bodyMaterial,
            heavy ? heavyMissileScale : 1f);
    }

    private void HandleMissileLanded(AbilityData ability, Vector3 point, bool heavy)
    {
        if (ability == null)
        {
            return;
        }

        AbilityStats stats = AbilityLevelService.GetStats(ability);
        float damage = heavy ? stats.HeavyDamage : stats.ShotDamage;
        // The heavy radius is the level radius times the ability's HeavyRadiusScale.
        float radius = heavy ? stats.Radius * ability.HeavyRadiusScale : stats.Radius;

        CollectEnemiesInRadius(point, radius);
        for (int i = 0; i < targetBuffer.Count; i++)
        {
            targetBuffer[i].TakeDamage(damage);
        }

        if (logAbility)
        {
            Debug.Log(
                string.Format("[アビリティ] {0}ミサイル({1} Lv{2})が着弾:半径 {3:0.##}m の敵 {4} 体に {5:0.#} ダメージ", heavy ? "大型" : "", ability.Id, stats.Level, radius, targetBuffer.Count, damage),
                this);
        }

        // Cleared so the buffer holds no units between uses.
        targetBuffer.Clear();

        GameEvents.RaiseAbilityBombardImpact(ability, point);
        GameEvents.RaiseAbilityMissileImpact(ability, point, radius, heavy);
        GameEvents.RaiseExplosion(point, radius);
        // Example: base shake 0.18 with ShakeScale 1 gives 0.27 for a heavy shot.
        GameEvents.RaiseCameraShakeRequested(missileShake * stats.ShakeScale * (heavy ? 1.5f : 1f), missileShakeSeconds);
    }

    /// <summary>
    /// 半径の中の敵を遅くする。ボスには効き目を弱めてかける。
    /// </summary>
    private void ApplySlow(AbilityData ability, Vector3 point)
    {
        AbilityStats stats = AbilityLevelService.GetStats(ability);
        CollectEnemiesInRadius(point, stats.Radius);

        // Scales down only the slowing part for bosses. With a multiplier of 0.5 and a boss rate
        // of 0.5, a boss gets 1 − 0.5 × 0.5 = 0.75. A rate of 0 leaves a boss at full speed, and 1
        // matches normal enemies.
        float bossMultiplier = 1f - (1f - stats.EffectMultiplier) * stats.BossEffectRate;

        for (int i = 0; i < targetBuffer.Count; i++)
        {
            Unit enemy = targetBuffer[i];
            float multiplier = enemy.Form == UnitForm.Boss ? bossMultiplier : stats.EffectMultiplier;
            enemy.ApplySlow(multiplier, stats.Duration);
        }

        if (logAbility)
        {
            Debug.Log(
                string.Format("[アビリティ] 足止め({0} Lv{1}):半径 {2:0.##}m の敵 {3} 体を ", ability.Id, stats.Level, stats.Radius, targetBuffer.Count)
                + string.Format("{0:0.##} 秒、速さ x{1:F2}(ボスは x{2:F2})", stats.Duration, stats.EffectMultiplier, bossMultiplier),
                this);
        }

        targetBuffer.Clear();
    }

    /// <summary>
    /// 生きている味方全員の攻撃間隔と攻撃力を、しばらく上げる。
    /// </summary>
    private void ApplyAllyBuff(AbilityData ability)
    {
        AbilityStats stats = AbilityLevelService.GetStats(ability);
        // Null or dead allies are skipped and not counted.
        IReadOnlyList<Unit> allies = UnitRegistry.Allies;
        int count = 0;

        for (int i = 0; i < allies.Count; i++)
        {
            Unit ally = allies[i];
            if (ally == null || ally.IsDead)
            {
                continue;
            }

            ally.ApplyAttackIntervalBoost(stats.EffectMultiplier, stats.Duration);
            // The attack multiplier comes from the ability data, not from the level stats.
            ally.ApplyAttackBoost(ability.AllyAttackMultiplier, stats.Duration);
            count++;
        }

        if (logAbility)
        {
            Debug.Log(
                string.Format("[アビリティ] 味方の強化({0} Lv{1}):味方 {2} 体の攻撃間隔を {3:0.##} 秒、x{4:F2}、攻撃力 x{5:F2}", ability.Id, stats.Level, count, stats.Duration, stats.EffectMultiplier, ability.AllyAttackMultiplier),
                this);
        }
    }

    /// <summary>
    /// 水平の距離で半径の中にいる、生きている敵を targetBuffer に集める。
    /// </summary>
    private void CollectEnemiesInRadius(Vector3 point, float radius)
    {
        targetBuffer.Clear();

        IReadOnlyList<Unit> enemies = UnitRegistry.Enemies;
        // Compares squared horizontal distance and ignores height. Example: dx 3 and dz 4 give 25,
        // which equals radius 5 squared, so the boundary counts as inside.
        float radiusSqr = radius * radius;

        for (int i = 0; i < enemies.Count; i++)
        {
            Unit enemy = enemies[i];
            if (enemy == null || enemy.IsDead)
            {
                continue;
            }

            Vector3 position = enemy.transform.position;
            float dx = position.x - point.x;
            float dz = position.z - point.z;
            if (dx * dx + dz * dz <= radiusSqr)
            {
                targetBuffer.Add(enemy);
            }
        }
    }
}
