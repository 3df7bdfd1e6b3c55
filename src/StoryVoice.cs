/*
 * Defines a per-character voice asset that maps story faces to short clips and literal phrases to
 * clips. TryPick picks a random clip for a face while avoiding an immediate repeat, TryGetPhrase
 * finds a phrase by exact text, and TryMatchStart finds the longest phrase a sentence opens with.
 * Entries with null clips are ignored by these lookups.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 表情ごとに鳴らす短い声。
/// </summary>
[System.Serializable]
public class StoryVoiceFace
{
    public FinisherFace Face => face;
    public AudioClip[] Clips => clips;

    [Tooltip("この声を使う表情(シナリオの「表情」の欄)")]
    [SerializeField] FinisherFace face = FinisherFace.Neutral;

    [Tooltip("その表情の時に鳴らす短い声(「はい」「えへへ」など)。空ならその表情では鳴らさない")]
    [SerializeField] AudioClip[] clips = new AudioClip[0];
}

[System.Serializable]
public class StoryVoicePhrase
{
    [Tooltip("声の中身の言葉。Lines.tsv の「声」の欄に、この文字のとおりに書く")]
    [SerializeField] string text;

    [Tooltip("鳴らす声")]
    [SerializeField] AudioClip clip;

    public string Text => text;
    public AudioClip Clip => clip;
}

[CreateAssetMenu(menuName = "Defense/Story/Story Voice Set", fileName = "StoryVoice")]
public class StoryVoiceSet : ScriptableObject
{
    [Tooltip("この声で話すキャラ")]
    [SerializeField] UnitData unit;

    public const string NoVoice = "なし";

    [Tooltip("表情ごとの声。書いていない表情では鳴らさない")]
    [SerializeField] List<StoryVoiceFace> faces = new List<StoryVoiceFace>();

    [Tooltip("【SV-3】名前(声の中身の言葉)で選べる声。Lines.tsv の「声」の欄に、言葉を書いて使う")]
    [SerializeField] List<StoryVoicePhrase> phrases = new List<StoryVoicePhrase>();

    public UnitData Unit => unit;

    /// <summary>
    /// Exact ordinal match; the first matching entry in list order wins.
    /// </summary>
    public bool TryGetPhrase(string text, out AudioClip clip)
    {
        clip = null;
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var phrase in phrases)
        {
            if (phrase == null || phrase.Clip == null) continue;
            if (phrase.Text != text) continue;
            clip = phrase.Clip;
            return true;
        }
        return false;
    }

    // 文の先頭合わせで読み飛ばす字
    const string LeadingSkip = "…‥・「『[ \u3000";
    // その後ろに言葉が終わる境目
    const string Boundary = "、。…‥!?！？」』]―ー〜~ \u3000,.";

    /// <summary>文の初めが言葉の集まりのどれかと合えば、いちばん長い言葉を返す</summary>
    public bool TryMatchStart(string sentence, out string text)
    {
        text = null;
        if (string.IsNullOrEmpty(sentence)) return false;
        int start = 0;
        while (start < sentence.Length && LeadingSkip.IndexOf(sentence[start]) >= 0) start++;
        foreach (var phrase in phrases)
        {
            if (phrase == null || phrase.Clip == null || string.IsNullOrEmpty(phrase.Text)) continue;
            // Only a strictly longer phrase replaces an earlier match, so among equal lengths the
            // first listed wins.
            if (text != null && phrase.Text.Length <= text.Length) continue;
            if (string.CompareOrdinal(sentence, start, phrase.Text, 0, phrase.Text.Length) != 0) continue;
            int end = start + phrase.Text.Length;
            // The phrase must end the sentence or be followed by a boundary character: "「はい!」"
            // matches "はい", but "はいしゃ" does not.
            if (end != sentence.Length && Boundary.IndexOf(sentence[end]) < 0) continue;
            text = phrase.Text;
        }
        return text != null;
    }

    /// <summary>登録した言葉の一覧を「/」で区切って返す</summary>
    public string PhraseList()
    {
        var list = new List<string>();
        foreach (var phrase in phrases)
        {
            if (phrase != null && !string.IsNullOrEmpty(phrase.Text)) list.Add(phrase.Text);
        }
        // Returns an empty string when no phrase has text.
        return string.Join("/", list);
    }

    /// <summary>前と同じ音が連続しないように、候補からランダムに返す</summary>
    public bool TryPick(FinisherFace face, AudioClip avoid, out AudioClip clip)
    {
        clip = null;
        foreach (var entry in faces)
        {
            // Only the first entry for the face is used; if its clips are all null, false is
            // returned without checking later entries.
            if (entry == null || entry.Face != face || entry.Clips == null || entry.Clips.Length == 0) continue;
            var list = entry.Clips;
            // Starts at a random index and walks the list circularly, trying each clip once.
            int first = Random.Range(0, list.Length);
            for (int i = 0; i < list.Length; i++)
            {
                AudioClip candidate = list[(first + i) % list.Length];
                if (candidate == null) continue;
                clip = candidate;
                // If every non-null clip equals avoid, the last one seen is still returned, so a
                // single-clip list plays every time.
                if (candidate != avoid) return true;
            }
            return clip != null;
        }
        return false;
    }
}
