/*
 * Each time the options row is enabled, this asks DisplayModeApplier.CanUse about every table row
 * and marks the matching segment usable or not. As a result, sizes too big for the current monitor
 * cannot be picked.
 */
using UnityEngine;

/// <summary>
/// 画面表示の区切りボタンのうち、モニターに入らない大きさの物を押せなくする
/// </summary>
public class DisplayModeSegmentAvailability : MonoBehaviour
{
    [Tooltip("押せる・押せないを決める区切りボタンの組(画面表示の行の物)")]
    [SerializeField]
    private OptionSegmentGroup segments;

    private void OnEnable()
    {
        DisplayModeSettings settings = DisplayModeSettings.Load();
        if (segments == null || settings == null)
        {
            return;
        }

        for (int i = 0; i < settings.OptionCount; i++)
        {
            // Segment i stands for table row i.
            segments.SetAvailable(i, DisplayModeApplier.CanUse(i));
        }
    }
}
