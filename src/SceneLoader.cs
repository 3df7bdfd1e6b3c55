/*
 * Loads a scene by name, but first logs an error and stops when the name is empty or the scene
 * cannot be loaded.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneLoader : MonoBehaviour
{
    public void LoadSceneByName(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName) || !Application.CanStreamedLevelBeLoaded(sceneName))
        {
            Debug.LogError($"[SceneLoader] シーン「{sceneName}」を読み込めません。名前が合っているか、Build Settings に追加したかを確認してください。", this);
            return;
        }

        SceneManager.LoadScene(sceneName);
    }
}
