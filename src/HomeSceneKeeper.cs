/*
 * Keeps Home loaded under an additively loaded scene by deactivating Home's active roots, then
 * restores it when that scene closes. OpenOver records the active scene, the time scale and the
 * full root set. Once loading finishes, it makes the new scene active and moves any roots that
 * appeared in Home during the load. CloseOver deactivates the upper scene's roots and calls
 * ShowHome to reactivate only the roots it hid and restore the time scale. Then it starts the
 * unload. All of this state is static and shared by these calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Homeから別のシーンを開くときに、Home を畳まないでおく管理。
/// Home のルートを隠してから、指定したシーンを追加で読み込む。
/// 上に載せたシーンを閉じたら、隠したルートと時間の速さを戻し、Home をアクティブなシーンに戻す。
/// </summary>
public static class HomeSceneKeeper
{
    private static readonly List<GameObject> hiddenRoots = new List<GameObject>();
    private static readonly HashSet<GameObject> homeRoots = new HashSet<GameObject>();
    private static Scene homeScene;
    private static float savedTimeScale = 1f;

    /// <summary>
    /// True from OpenOver until ShowHome clears the scene handle.
    /// </summary>
    public static bool IsHoldingHome => homeScene.IsValid() && homeScene.isLoaded;

    // プレーヤーを止めても静的な状態は残るので、次の実行の前に消しておく。
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetState()
    {
        hiddenRoots.Clear();
        homeRoots.Clear();
        homeScene = default;
        savedTimeScale = 1f;
    }

    /// <summary>Home を隠しておいて、指定したシーンを上に開く。</summary>
    public static void OpenOver(string sceneName)
    {
        homeScene = SceneManager.GetActiveScene();
        savedTimeScale = Time.timeScale;
        // Clears lists left from an earlier call so only this opening's roots are tracked.
        hiddenRoots.Clear();
        homeRoots.Clear();

        // 今ある Home のルートを覚えておき、表示中のものだけを隠す。
        foreach (GameObject root in homeScene.GetRootGameObjects())
        {
            homeRoots.Add(root);
            // Roots that were already inactive are not recorded as hidden, so ShowHome leaves them
            // inactive.
            if (root.activeSelf)
            {
                hiddenRoots.Add(root);
                root.SetActive(false);
            }
        }

        AsyncOperation load = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        // A null operation means the load could not start, so Home is shown again at once.
        if (load == null)
        {
            Debug.LogError("[ホームを隠す] シーン「" + sceneName + "」を読み込めませんでした。ホームを表示し直します。");
            ShowHome();
            return;
        }
        load.completed += _ =>
        {
            // Looks the scene up by name once loaded; if none is valid, the active scene and stray
            // roots are left as they are.
            var opened = SceneManager.GetSceneByName(sceneName);
            if (opened.IsValid())
            {
                SceneManager.SetActiveScene(opened);
                MoveStrayObjects(opened);
            }
        };
    }

    /// <summary>上に載せたシーンを閉じて、Home を戻す。</summary>
    public static bool CloseOver(Scene overScene)
    {
        if (!IsHoldingHome)
        {
            return false;
        }
        // 閉じる前に、上のシーンのルートを止めておく。
        foreach (var root in overScene.GetRootGameObjects())
        {
            root.SetActive(false);
        }
        ShowHome();
        // Home is restored and made active before the unload starts.
        SceneManager.UnloadSceneAsync(overScene);
        return true;
    }

    /// <summary>
    /// 読み込みの間に Home に現れた新しいルートを、開いたシーンへ移す。
    /// </summary>
    private static void MoveStrayObjects(Scene opened)
    {
        if (!homeScene.IsValid() || !homeScene.isLoaded)
        {
            return;
        }
        // Any root missing from the set recorded by OpenOver counts as created during the load.
        foreach (var root in homeScene.GetRootGameObjects())
        {
            if (!homeRoots.Contains(root))
            {
                SceneManager.MoveGameObjectToScene(root, opened);
            }
        }
    }

    private static void ShowHome()
    {
        SceneManager.SetActiveScene(homeScene);
        foreach (var root in hiddenRoots)
        {
            if (root != null)
            {
                root.SetActive(true);
            }
        }
        hiddenRoots.Clear();
        homeRoots.Clear();
        // Restores the time scale saved by OpenOver, undoing any change made while the upper scene
        // was open.
        Time.timeScale = savedTimeScale;
        // Clearing the handle makes IsHoldingHome false, so a second CloseOver returns false.
        homeScene = default;
    }
}
