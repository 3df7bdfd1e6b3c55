/*
 * Once per wave, RollForWave walks every line and base in the defense grid. For each occupied
 * base, it first turns that base's fallen allies into enemies, then rolls OccupiedSpawnCount
 * separate chances to create a standard-enemy SpawnRequest tied to that base. MaxConvertedPerWave
 * caps the total number of requests across all bases. The results are logged, and if any requests
 * were made, an event reports the first request's base and the count; the caller does the
 * spawning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ウェーブごとの占領スポーン抽選。
/// 占領された基地ごとに、残っている倒れた味方を敵にし、規定数ぶん確率で標準型の敵のスポーン要求を作る
/// (ウェーブ内の総数には上限がある)。スポーンそのものは呼び出し側が行う
/// </summary>
public class DefectionSystem : MonoBehaviour
{
    [Header("参照")]
    [Tooltip("【S-0】空なら、マップのシーンの MapContext から受け取る")]
    [SerializeField] private DefenseGrid grid;

    [Tooltip("占領スポーンで出す敵(標準型)")]
    [SerializeField] private UnitData standardEnemyData;

    // 占領スポーンで出すスポーン要求を返す(スポーンは呼び出し側が行う)
    public List<SpawnRequest> RollForWave()
    {
        var requests = new List<SpawnRequest>();

        // Grid は MapContext から受け取る
        if (grid == null && MapContext.Current != null)
        {
            // The grid is filled in lazily from MapContext and kept for later waves.
            grid = MapContext.Current.Grid;
        }

        var config = GameEvents.CurrentConfig;
        if (config == null || grid == null)
        {
            // This returns an empty list rather than null, so callers can always loop over the
            // result.
            Debug.LogError("[DefectionSystem] GameBalanceConfig か Grid がありません。抽選をしません。", this);
            return requests;
        }

        // Without enemy data, fallen allies are still converted, but every spawn roll is skipped.
        bool hasEnemyData = standardEnemyData != null;
        if (!hasEnemyData)
        {
            Debug.LogWarning("[DefectionSystem] Standard Enemy Data が未設定なので、占領スポーンをしません。", this);
        }

        // ウェーブ内の占領スポーン総数の上限(安全装置)
        int maxPerWave = config.MaxConvertedPerWave;
        bool capped = false;
        int occupiedBaseCount = 0;
        int defectedCount = 0;

        foreach (var line in grid.Lines)
        {
            if (line == null)
            {
                continue;
            }

            foreach (var targetBase in line.Bases)
            {
                // 占領済みの基地だけが対象
                if (targetBase == null || !targetBase.IsOccupied)
                {
                    continue;
                }

                occupiedBaseCount++;

                // まず倒れた味方を敵にする(敵にした数だけ数える)
                defectedCount += targetBase.DefectFallenUnits();

                // 占領された基地ごとに、規定数ぶん抽選する
                if (!hasEnemyData)
                {
                    continue;
                }

                for (int i = 0; i < config.OccupiedSpawnCount; i++)
                {
                    // The cap only breaks out of the inner loop. Later bases still convert their
                    // fallen units, and their roll loops stop at once. For example, with a cap of
                    // 5, three rolls per base and every roll succeeding, the first two bases give
                    // 3 and 2 requests.
                    if (requests.Count >= maxPerWave)
                    {
                        capped = true;
                        break;
                    }

                    // Each roll succeeds when Random.value is below the chance. At 0.5 with three
                    // rolls, a base gives 1.5 requests on average.
                    if (UnityEngine.Random.value < config.OccupiedSpawnChance)
                    {
                        requests.Add(new SpawnRequest(standardEnemyData, UnitForm.NormalEnemy, targetBase));
                    }
                }
            }
        }

        Debug.Log(
            $"[敵化] 占領された基地に残っていた倒れた味方 → 敵化 {defectedCount}体\n"
            + $"[占領スポーン抽選] 占領された基地 {occupiedBaseCount}か所 × 規定数 {config.OccupiedSpawnCount}体 / "
            + $"スポーン確率 {config.OccupiedSpawnChance:P0} → {requests.Count}体(上限 {maxPerWave}体)"
            + (capped ? " ※上限に達したため、残りは出していません" : string.Empty),
            this);

        if (requests.Count > 0)
        {
            // 最初の要求の基地と、要求の数を知らせる
            GameEvents.RaiseOccupiedSpawnRolled(requests[0].SourceBase, requests.Count);
        }

        return requests;
    }
}
