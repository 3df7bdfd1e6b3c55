/*
 * Shows one story line on a 3D TextMeshPro board, driven by Apply calls from the ending timeline
 * mixer. The line index looks up text through the parent EndingCinematicRig and Loc.GetStory,
 * reveal sets how many characters show, and alpha sets opacity. The text is rebuilt only when the
 * line index changes.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// エンディングの文字。
///
/// 世界に置いた板に、物語の文を出す（Loc.GetStory で引く）。テキストの鍵は StoryLine、
/// 文字を出し入れするタイミングはエンディングのタイムライン（EndingTextTrack）が決める。
///
/// 表示は TextMesh Pro の「見える文字数」で経過を見せる。
/// </summary>
public class EndingWorldText : MonoBehaviour
{
    [Tooltip("文字を出す板(3D の TextMeshPro)")]
    [SerializeField] private TextMeshPro text;

    private EndingCinematicRig rig;
    /// <summary>
    /// Starts at -2 so it matches no valid index, and the first shown line always loads its text;
    /// hidden calls return before touching it.
    /// </summary>
    private int shownLine = -2;
    private int characterCount;

    /// <summary>文字を出す板を受け取る。</summary>
    public void Setup(TextMeshPro newText)
    {
        text = newText;
    }

    /// <summary>
    /// 文字を出す。lineIndex が 0 以上の時、その文を reveal（全体に対する見えている割合）まで
    /// 出し、alpha の濃さで表示する。alpha が 0 の時（フェードアウトの後）は、文を消して板を隠す。
    /// </summary>
    public void Apply(int lineIndex, float reveal, float alpha)
    {
        if (text == null)
        {
            return;
        }

        bool show = lineIndex >= 0 && alpha > 0f;
        if (text.enabled != show)
        {
            text.enabled = show;
        }
        if (!show)
        {
            return;
        }

        if (shownLine != lineIndex)
        {
            shownLine = lineIndex;
            text.text = LineText(lineIndex);
            // ForceMeshUpdate fills textInfo now, so the count of rendered characters is known
            // before reveal is applied.
            text.ForceMeshUpdate();
            characterCount = text.textInfo.characterCount;
        }

        // Example: 40 characters with reveal 0.31 gives ceil(12.4) = 13 visible characters.
        text.maxVisibleCharacters = Mathf.Clamp(Mathf.CeilToInt(characterCount * Mathf.Clamp01(reveal)), 0, characterCount);
        text.alpha = Mathf.Clamp01(alpha);
    }

    private string LineText(int lineIndex)
    {
        if (rig == null)
        {
            rig = GetComponentInParent<EndingCinematicRig>();
        }

        StoryLine line = rig != null ? rig.GetLine(lineIndex) : null;
        return line != null ? Loc.GetStory(line.TextKey) : string.Empty;
    }
}
