// Stand-in for TMPro.TMP_TextInfo (TextMesh Pro): counts of the parsed text (characters without rich-text tags, lines).
namespace TMPro
{
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;

        /// <summary>Characters after rich-text tags are parsed out, spaces and line breaks included.</summary>
        public int characterCount;

        /// <summary>Lines, counting line breaks only (wrapping is not modelled).</summary>
        public int lineCount;

        public TMP_TextInfo() { }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }
    }
}
