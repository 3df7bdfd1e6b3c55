/*
 * Holds one outfit's save-stable id, its name key and its model, which is given either as a direct
 * prefab or as a key that is loaded on demand.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Outfit", menuName = "TowerDefense/Outfit Data")]
public class OutfitData : ScriptableObject
{
    [Tooltip("服を区別するID(半角英数字)。セーブに書くので、あとから変えない")]
    [SerializeField] private string id = "outfit";
    [Tooltip("服の名前のキー(Localization の UI 表)")]
    [SerializeField] private string nameKey = "outfit.name";
    [Tooltip("この服を着たユニットのプレハブ(標準の服のプレハブを複製して、VRM だけ取り替えたもの)")]
    [SerializeField] private Unit prefab;
    [Tooltip("【LD-4】プレハブの置き場(Resources/UnitModels/<名前>)の名前。上の Prefab を空にして、ここから読む。ツールが書くので、手で変えなくてよい")]
    [SerializeField] private string modelKey;

    public string Id => id;
    public string NameKey => nameKey;

    /// <summary>
    /// The direct reference wins. Otherwise the loader is called with modelKey on every read,
    /// because nothing is cached here.
    /// </summary>
    public Unit Prefab => prefab != null ? prefab : UnitModelLoader.Load(modelKey);

    public string ModelKey => modelKey;

    public bool HasModel => prefab != null || !string.IsNullOrEmpty(modelKey);
}
