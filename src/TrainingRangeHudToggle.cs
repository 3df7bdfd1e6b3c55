/*
 * Hides and shows a HUD CanvasGroup from either of two buttons or a key, all sharing one bool.
 * Apply pushes that bool to the group and to the show button. It also runs on every enable so the
 * scene matches the current state.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// 射撃練習場のみ。UI を見えなくする。
///
/// ふだんは隠すボタン（<see cref="hideButton"/>）を出しておき、押すか
/// <see cref="toggleKey"/> でまとめ（<see cref="hud"/>）を見えなくして、
/// 「H:UI を表示」（<see cref="showButton"/>）を出す。もう一度で戻る。
/// キャラの一覧の窓（<see cref="picker"/>）が開いている間はキーを受け付けない。
/// </summary>
public class TrainingRangeHudToggle : MonoBehaviour
{
    [Tooltip("隠す UI のまとめ")]
    [SerializeField] private CanvasGroup hud;
    [Tooltip("ふだん右下に出す「UI を隠す」ボタン(Hud の中に置く)")]
    [SerializeField] private Button hideButton;
    [Tooltip("隠している間だけ出す「H:UI を表示」(押しても戻る)")]
    [SerializeField] private Button showButton;
    [Tooltip("切り替えのキー")]
    [SerializeField] private Key toggleKey = Key.H;
    [Tooltip("開いている間は H を受け付けない、キャラの一覧の窓")]
    [SerializeField] private TrainingRangeRosterPicker picker;

    private bool hidden;

    private void OnEnable()
    {
        if (hideButton != null) hideButton.onClick.AddListener(Toggle);
        if (showButton != null) showButton.onClick.AddListener(Toggle);
        Apply();
    }

    private void OnDisable()
    {
        if (hideButton != null) hideButton.onClick.RemoveListener(Toggle);
        if (showButton != null) showButton.onClick.RemoveListener(Toggle);
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;
        // The key does not toggle the HUD while the character picker window is open.
        if (picker != null && picker.IsOpen) return;   // 一覧の窓が開いている間は切り替えない

        if (keyboard[toggleKey].wasPressedThisFrame) Toggle();
    }

    private void Toggle()
    {
        hidden = !hidden;
        Apply();
    }

    private void Apply()
    {
        if (hud != null)
        {
            // Hiding uses alpha and raycast flags rather than SetActive, so the HUD objects stay
            // active while invisible.
            hud.alpha = hidden ? 0f : 1f;
            hud.interactable = !hidden;            // 見えない物が押されないように
            hud.blocksRaycasts = !hidden;
        }

        // The show button is active only while the HUD is hidden, giving a way back besides the
        // key.
        if (showButton != null) showButton.gameObject.SetActive(hidden);
    }
}
