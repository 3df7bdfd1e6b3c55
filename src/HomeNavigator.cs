using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// ホーム(HomeScene)の画面の切り替え役。一度に一つの画面だけを出す。
/// 画面ごとに出す物と上の帯の見出しは <see cref="HomeScreenEntry"/> の行で決める。
/// 画面を開く・戻るは GameEvents の頼み(OnHomeScreenRequested・OnHomeBackRequested)で受け、
/// 戻る先は <see cref="HomeScreenTree"/> の親(部隊の画面だけは開いた側の画面)。
/// 切り替えたら OnHomeScreenChanged で知らせる(知らせるのはここだけ)。
/// 最初の画面は <see cref="HomeEntry.Take"/> で決める(頼みが無ければハブ)。
/// </summary>
public class HomeNavigator : MonoBehaviour
{
    private const string LogPrefix = "[ホームの画面]";

    [Tooltip("画面ごとの行(どの画面で何を出すか・見出しのキー)")]
    [SerializeField] private HomeScreenEntry[] screens = new HomeScreenEntry[0];

    [Header("上の帯")]
    [Tooltip("上の帯の見出し")]
    [SerializeField] private TMP_Text titleLabel;

    [Tooltip("見出しの下の、小さい英語の文字")]
    [SerializeField] private TMP_Text subLabel;

    private HomeScreenId current = HomeScreenId.Hub;

    /// <summary>部隊の画面を開いた側の画面(部隊の画面から戻る先)。</summary>
    private HomeScreenId squadOpener = HomeScreenId.Hub;

    /// <summary>最初の画面を出したか(出す前は、同じ画面の頼みも出し直す)。</summary>
    private bool shown;

    private void OnEnable()
    {
        GameEvents.OnHomeScreenRequested += HandleScreenRequested;
        GameEvents.OnHomeBackRequested += HandleBackRequested;
        Loc.OnLanguageChanged += RenderHeader;
    }

    private void OnDisable()
    {
        GameEvents.OnHomeScreenRequested -= HandleScreenRequested;
        GameEvents.OnHomeBackRequested -= HandleBackRequested;
        Loc.OnLanguageChanged -= RenderHeader;
    }

    private void Start()
    {
        // Start runs after the scene's sceneLoaded hooks, so the directors they place are already
        // listening when the first screen is announced.
        Show(HomeEntry.Take());
    }

    /// <summary>強化の画面を開く。</summary>
    public void OpenUnitUpgrade()
    {
        Open(HomeScreenId.UnitUpgrade);
    }

    /// <summary>ハブに戻る。</summary>
    public void OpenHub()
    {
        Open(HomeScreenId.Hub);
    }

    private void HandleScreenRequested(HomeScreenId screen)
    {
        Open(screen);
    }

    private void HandleBackRequested()
    {
        HomeScreenId target;
        if (HomeScreenTree.ReturnsToOpener(current))
        {
            target = squadOpener;
        }
        else if (!HomeScreenTree.TryGetParent(current, out target))
        {
            // The hub has no parent, so back does nothing there.
            return;
        }
        Show(target);
    }

    private void Open(HomeScreenId screen)
    {
        // A request for the screen already shown changes nothing and announces nothing.
        if (shown && screen == current)
        {
            return;
        }
        // Squad remembers where it was opened from, so back returns there (for example the raid
        // preparation) instead of the hub.
        if (screen == HomeScreenId.Squad && current != HomeScreenId.Squad)
        {
            squadOpener = current;
        }
        Show(screen);
    }

    /// <summary>
    /// その画面の物を出し、ほかの画面にだけ入っている物を隠して、見出しを変え、切り替えを知らせる。
    /// </summary>
    private void Show(HomeScreenId screen)
    {
        HomeScreenEntry entry = FindEntry(screen);
        if (entry == null)
        {
            Debug.LogWarning($"{LogPrefix} 画面 {screen} の行がありません。ほかの画面の物を隠すだけにします。", this);
        }

        var keep = new HashSet<GameObject>();
        if (entry != null)
        {
            foreach (GameObject shownObject in entry.Objects)
            {
                if (shownObject != null)
                {
                    keep.Add(shownObject);
                }
            }
        }

        // The new screen's objects are shown before the old ones are hidden, so parts shared by
        // counting (the lab room's Open/Close) are never closed in between.
        foreach (GameObject shownObject in keep)
        {
            shownObject.SetActive(true);
        }
        foreach (HomeScreenEntry other in screens)
        {
            if (other == null || other == entry)
            {
                continue;
            }
            foreach (GameObject hiddenObject in other.Objects)
            {
                if (hiddenObject != null && !keep.Contains(hiddenObject))
                {
                    hiddenObject.SetActive(false);
                }
            }
        }

        current = screen;
        shown = true;
        RenderHeader();
        Debug.Log($"{LogPrefix} {screen} を出しました。", this);
        GameEvents.RaiseHomeScreenChanged(screen);
    }

    /// <summary>上の帯の見出し。行のキーが空なら、その文字は変えない。</summary>
    private void RenderHeader()
    {
        HomeScreenEntry entry = shown ? FindEntry(current) : null;
        if (entry == null)
        {
            return;
        }
        if (titleLabel != null && !string.IsNullOrEmpty(entry.TitleKey))
        {
            titleLabel.text = Loc.Get(entry.TitleKey);
        }
        if (subLabel != null && !string.IsNullOrEmpty(entry.SubKey))
        {
            subLabel.text = Loc.Get(entry.SubKey);
        }
    }

    private HomeScreenEntry FindEntry(HomeScreenId screen)
    {
        // The first row for a screen wins if rows repeat.
        foreach (HomeScreenEntry entry in screens)
        {
            if (entry != null && entry.Screen == screen)
            {
                return entry;
            }
        }
        return null;
    }
}
