/*
 * Shows the home-screen supply balance without owning it: on enable it reads the saved value, then
 * redraws whenever the points-changed event supplies a new value or the language changes.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// ホーム画面に「物資」の残高を表示するだけのスクリプト。自分では持たず、
/// 変更の通知(GameEvents.OnMetaPointsChanged)と言語の切り替えを待って表示を直す。
/// ポイントの呼び名を「物資」にそろえた。
/// </summary>
public class MetaPointsDisplay : MonoBehaviour
{
    [Tooltip("「物資 1000」を表示するテキスト(【DC-4】呼び名を「物資」にそろえた)")]
    [SerializeField]
    private TMP_Text pointsText;

    private int points;

    private void OnEnable()
    {
        // Handlers are added here and removed in OnDisable, so a disabled display gets no events
        // and re-enabling does not double them.
        GameEvents.OnMetaPointsChanged += HandleMetaPointsChanged;
        Loc.OnLanguageChanged += HandleLanguageChanged;
        // 有効になった時に現在値を読む
        points = SaveManager.Data.MetaPoints;
        Render();
    }

    private void OnDisable()
    {
        GameEvents.OnMetaPointsChanged -= HandleMetaPointsChanged;
        Loc.OnLanguageChanged -= HandleLanguageChanged;
    }

    private void HandleMetaPointsChanged(int newPoints)
    {
        points = newPoints;
        Render();
    }

    private void HandleLanguageChanged()
    {
        Render();
    }

    private void Render()
    {
        if (pointsText != null)
        {
            pointsText.text = Loc.Get("home.points", points);
        }
    }
}
