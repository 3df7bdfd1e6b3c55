// Stand-in for TMPro.TMP_TextInfo (TextMesh Pro): counts of the parsed text.
namespace TMPro
{
    public class TMP_TextInfo
    {
        /// <summary>Characters after rich-text tags are parsed out, spaces and line breaks included.</summary>
        public int characterCount;
    }
}
