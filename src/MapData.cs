/*
 * Names one map for the battle scene: a fixed id, a UI text key for its name, and the name of the
 * scene to load additively. The fields are set in the inspector and are read-only from code.
 */
using UnityEngine;

/// <summary>
/// 1つのマップのデータ(見分ける文字・名前のキー・読み込むマップのシーン)。
/// ステージ(StageData)がこれを指し、戦闘シーンの MapSceneLoader がこのシーンを追加で読み込む。
/// </summary>
[CreateAssetMenu(fileName = "MapData", menuName = "Defense/Map Data")]
public class MapData : ScriptableObject
{
    [Tooltip("マップを見分けるための文字(偵察写真のファイル名などに使う。あとから変えない)")]
    [SerializeField] private string id = "map1";

    [Tooltip("マップの名前の、文字の表(UI)のキー")]
    [SerializeField] private string nameKey = "map.1";

    [Tooltip("このマップのシーンの名前(Build Profiles の Scene List に入れておく)。戦闘シーンに追加で読み込む")]
    [SerializeField] private string sceneName = "";

    public string Id => id;
    public string NameKey => nameKey;
    public string SceneName => sceneName;
}
