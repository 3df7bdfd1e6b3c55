using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// 戦闘シーン(BattleCore)に置き、選ばれたステージのマップのシーンを追加で読み込む。
/// レイドでも、出撃の時に RunState が基にするステージを StageSelection に入れているので、ここを見るだけでよい。
/// 読み込まれたマップの MapContext が、用意ができたことを知らせる(WaveManager などはそれを待つ)。
/// </summary>
public class MapSceneLoader : MonoBehaviour
{
    private void Start()
    {
        // Start runs after every object of the open scenes is awake, so a map scene opened
        // together with BattleCore (in the editor) has already set MapContext.Current.
        if (MapContext.Current != null)
        {
            Debug.Log($"[マップ] マップ({MapContext.Current.name})はもう開いているので、読み込みません。", this);
            return;
        }

        StageData stage = StageSelection.Current;
        MapData map = stage != null ? stage.Map : null;
        if (map == null || string.IsNullOrEmpty(map.SceneName))
        {
            Debug.LogError("[マップ] ステージが選ばれていないか、ステージの Map・マップの Scene Name が空です。マップを読み込めません。", this);
            return;
        }

        string sceneName = map.SceneName;
        if (!Application.CanStreamedLevelBeLoaded(sceneName))
        {
            Debug.LogError($"[マップ] シーン「{sceneName}」を読み込めません。Build Profiles の Scene List に入っているか確認してください。", this);
            return;
        }

        Debug.Log($"[マップ] {stage.Id} のマップ {map.Id}(シーン「{sceneName}」)を読み込みます。", this);
        AsyncOperation load = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        if (load == null)
        {
            Debug.LogError($"[マップ] シーン「{sceneName}」を読み込めませんでした。", this);
            return;
        }

        load.completed += _ =>
        {
            // The map's lighting and sky belong to the active scene, so the map becomes active.
            Scene opened = SceneManager.GetSceneByName(sceneName);
            if (opened.IsValid())
            {
                SceneManager.SetActiveScene(opened);
            }
        };
    }
}
