/*
 * Plays a chosen sound on every click of the button on the same object by forwarding the
 * serialized SoundId to GameEvents.RaiseSoundRequested.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ボタンを押した時に決まった音を鳴らす。
///
/// このスクリプトを付ければ、配線なしでボタンに音がつく。
/// </summary>
[RequireComponent(typeof(Button))]
public class UiClickSound : MonoBehaviour
{
    [Tooltip("押した時に鳴らす音の種類")]
    [SerializeField] private SoundId sound;

    private Button button;

    private void Awake()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(HandleClick);
    }

    private void OnDestroy()
    {
        // Removes the listener added in Awake.
        if (button != null) button.onClick.RemoveListener(HandleClick);
    }

    private void HandleClick()
    {
        GameEvents.RaiseSoundRequested(sound);
    }
}
