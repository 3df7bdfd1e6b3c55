/*
 * Shows the current map's title. While a run is active it puts the run's localized name into the
 * raid title format; otherwise it shows the selected StageData's name, or empty text when nothing
 * is selected. It re-renders on enable, on each language change and whenever a map reports ready,
 * and unsubscribes both events in OnDisable.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// いま始まっているステージの名前を出す。
///
/// 進行中の周回があればその名前を、無ければ StageSelection に入っている選択から取る。
/// ステージが選ばれていない経路では何も出さない(誤った表示は出さない方針)。
/// </summary>
public class StageTitleDisplay : MonoBehaviour
{
    [Tooltip("ステージの名前を出す文字")]
    [SerializeField] private TMP_Text titleText;

    private void OnEnable()
    {
        Loc.OnLanguageChanged += Render;
        GameEvents.OnMapReady += HandleMapReady;
        Render();
    }

    private void OnDisable()
    {
        Loc.OnLanguageChanged -= Render;
        GameEvents.OnMapReady -= HandleMapReady;
    }

    private void HandleMapReady(MapContext context)
    {
        Render();
    }

    private void Render()
    {
        if (titleText == null)
        {
            return;
        }
        if (RunState.IsActive && RunState.Config != null)
        {
            titleText.text = Loc.Get("raid.title", RunState.Config.LocalizedName);
            return;
        }
        StageData current = StageSelection.Current;
        titleText.text = current != null ? Loc.Get(current.NameKey) : string.Empty;
    }
}
