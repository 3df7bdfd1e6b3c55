/*
 * Sends the player from the current screen into the training range scene. It either takes the unit
 * shown in the stats panel or, for the hub button, takes no unit. Launch checks the unit and that
 * the scene is in the build, then records the selection in TrainingRangeSelection. Only after that
 * does it open the range scene over the current one through HomeSceneKeeper.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 射撃練習場への入り口。
///
/// ぼたんを押すと、今出しているユニット（<see cref="statsPanel"/> に聞く）を
/// <see cref="TrainingRangeSelection"/> に置き、射撃練習場のシーンをいま開いている
/// シーンの上に足して開く。ユニットを出していないときはボタンを押せないようにする。
///
/// ボタンは <c>OnEnable</c> で足して <c>OnDisable</c> で外す。ハブのボタンは
/// <see cref="fromHub"/> を有効として結ぶ（キャラを選ばずに、前の並びのまま入る）。
/// </summary>
public class TrainingRangeLauncher : MonoBehaviour
{
    [SerializeField] private Button button;

    [Tooltip("読み込む練習場のシーンの名前(Build Profiles の Scene List に入っている必要がある)")]
    [SerializeField] private string rangeSceneName = "TrainingRange";

    [Tooltip("今出しているユニットを教えてもらう先(強化画面の時だけ)")]
    [SerializeField] private UnitStatsPanelView statsPanel;

    [Tooltip("【RX-4】オンなら、ハブのボタン(キャラを選ばずに、前の並びのまま入る)")]
    [SerializeField] private bool fromHub;

    private void OnEnable()
    {
        if (button != null)
        {
            button.onClick.AddListener(Launch);
        }
    }

    private void OnDisable()
    {
        if (button != null)
        {
            button.onClick.RemoveListener(Launch);
        }
    }

    private void Update()
    {
        // The button state is polled every frame because the shown unit can change at any time;
        // the hub button is left as configured.
        if (button != null && !fromHub)
        {
            button.interactable = CanLaunch(out _);
        }
    }

    private bool CanLaunch(out UnitData unit)
    {
        unit = statsPanel != null ? statsPanel.CurrentUnit : null;
        // A unit qualifies only if it exists, has a model and is unlocked according to
        // MetaUpgradeService.
        return unit != null && unit.HasModel && MetaUpgradeService.IsUnlocked(unit);
    }

    private void Launch()
    {
        UnitData unit = null;
        // On the hub path, unit stays null and only BeginFromHub runs, so unit is never
        // dereferenced there.
        if (!fromHub && !CanLaunch(out unit))       // ハブのは CanLaunch を通さない
        {
            return;
        }

        // The scene is checked before the selection is recorded, so a missing scene leaves
        // TrainingRangeSelection untouched.
        if (!Application.CanStreamedLevelBeLoaded(rangeSceneName))
        {
            Debug.LogError("[練習場] シーン「" + rangeSceneName +
                "」を読み込めません。Build Profiles の Scene List に入っているか確認してください。", this);
            return;
        }

        if (fromHub)
        {
            TrainingRangeSelection.BeginFromHub();
            Debug.Log("[練習場] ハブから、前の並びのまま射撃練習場へ移ります。", this);
        }
        else
        {
            TrainingRangeSelection.Begin(unit);
            Debug.Log("[練習場] " + unit.Id + " を連れて、射撃練習場へ移ります。", this);
        }

        // いまの画面は開いたまま、上に射撃練習場を足す。
        HomeSceneKeeper.OpenOver(rangeSceneName);
    }
}
