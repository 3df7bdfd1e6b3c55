/*
 * Writes a slider's value as a whole percentage into a text field, once on enable and again on
 * each change while enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 音量の行の、右の数(0-100)を更新する(gui/cxpr-0-3a.html の「音量」の行)。
/// スライダーの値(0-1)を百分率にして <see cref="TMP_Text"/> に書くだけ。
/// 値そのものと、その保存は、ここでは扱わない。
/// </summary>
public class OptionSliderReadout : MonoBehaviour
{
    [SerializeField] private Slider slider;
    [SerializeField] private TMP_Text text;

    private void OnEnable()
    {
        if (slider != null)
        {
            slider.onValueChanged.AddListener(Show);
            Show(slider.value);
        }
    }

    private void OnDisable()
    {
        if (slider != null) { slider.onValueChanged.RemoveListener(Show); }
    }

    private void Show(float value)
    {
        // Example: 0.456 becomes 45.6 and rounds to 46; Mathf.RoundToInt sends halves to the even
        // number, so 0.125 gives 12.5 and then 12.
        if (text != null) { text.text = Mathf.RoundToInt(value * 100f).ToString(); }
    }
}
