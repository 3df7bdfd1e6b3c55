/*
 * Publishes the assigned GameBalanceConfig through GameEvents when the scene starts, and logs a
 * summary each time a config is broadcast while the component is enabled. Unity calls Awake before
 * OnEnable on the same component, so the first broadcast from Awake happens before LogConfig
 * subscribes. That broadcast is therefore not logged here; later ones are, such as OnValidate
 * edits during play.
 */
using UnityEngine;

/// <summary>
/// ゲーム開始時に GameBalanceConfig を配信する
/// ・シーンに1つだけ置く
/// </summary>
public class GameBootstrap : MonoBehaviour
{
    [Tooltip("ゲーム全体で使うバランス設定。Data フォルダのアセットを割り当てる")]
    [SerializeField] private GameBalanceConfig config;

    private void OnEnable()
    {
        // OnDisable removes this handler, so a destroyed bootstrap does not stay subscribed to the
        // static event.
        GameEvents.OnBalanceConfigChanged += LogConfig;
    }

    private void OnDisable()
    {
        GameEvents.OnBalanceConfigChanged -= LogConfig;
    }

    private void Awake()
    {
        if (config == null)
        {
            // Without a config, nothing is published from here and readers such as
            // CurrentScoreDisplayMultiplier use their fallbacks.
            Debug.LogError("[GameBootstrap] GameBalanceConfig が未設定です。インスペクタで割り当ててください。", this);
            return;
        }

        GameEvents.RaiseBalanceConfigChanged(config);
    }

    private void LogConfig(GameBalanceConfig c)
    {
        // The P0 format shows fractions as whole percentages, for example 0.7 as 70%.
        Debug.Log(
            "[GameBalanceConfig] " +
            $"準備時間={c.PrepareDuration}秒 / 開始資金={c.StartingFunds} / 返還率={c.RefundRate:P0}\n" +
            $"敵化確率={c.DefectChance:P0} / 占領スポーン確率={c.OccupiedSpawnChance:P0} / " +
            $"弱体化倍率={c.DefectedStatMultiplier:P0} / 敵化追加報酬=+{c.DefectedBountyBonus:P0} / " +
            $"1ウェーブ上限={c.MaxConvertedPerWave}体\n" +
            $"基地回復={c.BaseRepairPerWave:P0} / 突破判定数={c.BreachThreshold}基地 / " +
            $"牽制割合(1基地あたり)={c.SuppressRatioPerBase:P0} / 牽制上限={c.MaxSuppressRatio:P0}\n" +
            $"追撃距離={c.AllyLeashRadius}m / ラインボーナス={c.LineBonusScore} / " +
            $"敗北時持ち帰り率={c.DefeatCarryRate:P0} / 遊び直しのポイント={c.ReplayMetaPointRate:P0} / 強化上限段階={c.MetaMaxLevel}",
            this);
    }
}
