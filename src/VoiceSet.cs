/*
 * Keeps one volume, one pitch and a list of voice lines, and answers lookups by VoiceCategory
 * through a dictionary built on the first TryGet call. Has goes through TryGet. SetLines and
 * OnValidate drop the dictionary, so the next lookup rebuilds it from the current list.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// キャラごとの声のセット。
///
/// これは ScriptableObject（作りつけのデータ）なので、同じセットを指しているキャラは、
/// 声を共有する。
/// </summary>
[CreateAssetMenu(fileName = "VoiceSet", menuName = "TowerDefense/Voice Set")]
public class VoiceSet : ScriptableObject
{
    [Tooltip("このキャラの声の大きさ(0〜1)。キャラごとの音量の差をそろえるために使う")]
    [SerializeField][Range(0f, 1f)] private float volume = 1f;

    [Tooltip(
        "【VR-6】声の高さ(1=そのまま)。ほかのキャラの声を借りた時に、高さを変えて別人に聞こえるようにする")]
    [SerializeField][Range(0.5f, 2f)] private float pitch = 1f;

    [SerializeField] private List<VoiceLine> lines = new List<VoiceLine>();

    /// <summary>
    /// Null means the cache must be rebuilt from lines. Otherwise it maps each category to its
    /// first non-null line.
    /// </summary>
    private Dictionary<VoiceCategory, VoiceLine> lookup;

    public float Volume => volume;

    public float Pitch => pitch;

    public bool TryGet(VoiceCategory category, out VoiceLine line)
    {
        // An empty or all-null list still builds an empty dictionary, so every category then
        // returns false.
        if (lookup == null)
        {
            lookup = new Dictionary<VoiceCategory, VoiceLine>();
            foreach (VoiceLine l in lines)
            {
                if (l == null)
                {
                    continue;
                }

                // 同じ分類の行が複数あったら、先に登録したほうを使う。
                if (!lookup.ContainsKey(l.Category))
                {
                    lookup.Add(l.Category, l);
                }
            }
        }

        return lookup.TryGetValue(category, out line);
    }

    public bool Has(VoiceCategory category)
    {
        return TryGet(category, out VoiceLine line);
    }

    /// <summary>
    /// 音量と声の一覧を、丸ごと入れ替える。
    /// </summary>
    public void SetLines(float newVolume, List<VoiceLine> newLines)
    {
        volume = newVolume;
        lines = newLines;
        // newLines is kept by reference, so later edits to that list are not seen once the cache
        // has been rebuilt.
        lookup = null;
    }

    public void SetPitch(float newPitch)
    {
        pitch = newPitch;
    }

    private void OnValidate()
    {
        // Inspector edits can change the list, so the cache is cleared and rebuilt on the next
        // lookup.
        lookup = null;
    }
}
