// Stand-in for TMPro.TMP_Text (TextMesh Pro): the text and its settings; parsed counts and preferred sizes are worked out from the text, nothing is drawn.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Keeps the text and its settings. textInfo.characterCount counts the characters left after
    /// rich-text tags are removed. Preferred sizes are an estimate from the font size: a CJK or
    /// full-width character is one em wide, any other 0.55 em, a line 1.2 em high (plus character
    /// and line spacing); wrapping breaks at spaces, or anywhere in CJK text.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private const float NarrowAdvance = 0.55f;
        private const float WideAdvance = 1f;
        private const float LineHeight = 1.2f;

        private static readonly Regex TagPattern = new Regex(@"<(/?[A-Za-z#][^<>]*|/)>", RegexOptions.Compiled);

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected float m_outlineWidth;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);

        private Material m_fontMaterialInstance;
        // The instance material belongs to the text that made it; a copy of the text makes its own.
        private int m_fontMaterialOwner;
        private TMP_TextInfo m_textInfo;

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value;
                SetVerticesDirty();
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                m_sharedMaterial = value != null ? value.material : null;
                m_fontMaterialInstance = null;
                SetAllDirty();
            }
        }

        /// <summary>The material shared with the font asset (or set here).</summary>
        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : (m_fontAsset != null ? m_fontAsset.material : null);
            set
            {
                m_sharedMaterial = value;
                m_fontMaterialInstance = null;
            }
        }

        /// <summary>This text's own copy of the shared material, made on first use (null without one).</summary>
        public virtual Material fontMaterial
        {
            get
            {
                if (m_fontMaterialInstance == null || m_fontMaterialOwner != GetInstanceID())
                {
                    Material shared = fontSharedMaterial;
                    if (shared == null) return null;
                    m_fontMaterialInstance = new Material(shared);
                    m_fontMaterialOwner = GetInstanceID();
                }
                return m_fontMaterialInstance;
            }
            set
            {
                m_fontMaterialInstance = value;
                m_fontMaterialOwner = GetInstanceID();
            }
        }

        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetVerticesDirty(); } }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; SetVerticesDirty(); } }
        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; SetVerticesDirty(); } }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { m_TextWrappingMode = value; SetVerticesDirty(); } }

        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; SetVerticesDirty(); } }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set { m_maxVisibleCharacters = value; SetVerticesDirty(); } }
        public bool richText { get => m_isRichText; set { m_isRichText = value; SetVerticesDirty(); } }
        public float characterSpacing { get => m_characterSpacing; set { m_characterSpacing = value; SetVerticesDirty(); } }
        public float lineSpacing { get => m_lineSpacing; set { m_lineSpacing = value; SetVerticesDirty(); } }
        public float outlineWidth { get => m_outlineWidth; set => m_outlineWidth = value; }
        public Color32 outlineColor { get => m_outlineColor; set => m_outlineColor = value; }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>Counts of the current text (kept up to date on every read).</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                ForceMeshUpdate();
                return m_textInfo;
            }
        }

        /// <summary>Re-parses the text into textInfo.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (m_textInfo == null) m_textInfo = new TMP_TextInfo();
            m_textInfo.characterCount = CountCharacters(ParsedText());
        }

        public void SetText(string sourceText, float arg0) => text = FormatArgs(sourceText, arg0);

        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        /// <summary>The text with rich-text tags removed (when rich text is on) and &lt;br&gt; as a line break.</summary>
        internal string ParsedText()
        {
            string source = m_text ?? string.Empty;
            return m_isRichText ? StripTags(source) : source;
        }

        /// <summary>What a player sees: the parsed text cut to maxVisibleCharacters.</summary>
        internal string VisibleText()
        {
            string parsed = ParsedText();
            if (m_maxVisibleCharacters < 0) return string.Empty;
            if (CountCharacters(parsed) <= m_maxVisibleCharacters) return parsed;
            var builder = new StringBuilder();
            int count = 0;
            for (int i = 0; i < parsed.Length && count < m_maxVisibleCharacters; i++)
            {
                builder.Append(parsed[i]);
                if (char.IsHighSurrogate(parsed[i]) && i + 1 < parsed.Length)
                {
                    builder.Append(parsed[++i]);
                }
                count++;
            }
            return builder.ToString();
        }

        internal static string StripTags(string source)
        {
            return TagPattern.Replace(source, match =>
            {
                string tag = match.Groups[1].Value.Trim().ToLowerInvariant();
                return tag == "br" || tag == "br/" ? "\n" : string.Empty;
            });
        }

        private static int CountCharacters(string parsed)
        {
            int count = 0;
            foreach (char c in parsed)
            {
                if (!char.IsLowSurrogate(c)) count++;
            }
            return count;
        }

        private Vector2 Measure(string source, float wrapWidth)
        {
            string parsed = source == null ? string.Empty : (m_isRichText ? StripTags(source) : source);
            float size = m_enableAutoSizing && m_fontSizeMax > 0f ? m_fontSizeMax : m_fontSize;
            float spacing = m_characterSpacing * size * 0.01f;
            float lineHeight = size * LineHeight + m_lineSpacing * size * 0.01f;
            bool wraps = m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            float limit = wrapWidth;
            if (!wraps || float.IsInfinity(wrapWidth) || float.IsNaN(wrapWidth) || limit <= 0f) limit = float.PositiveInfinity;

            float widest = 0f;
            int lines = 0;
            foreach (string paragraph in parsed.Split('\n'))
            {
                foreach (float lineWidth in WrapParagraph(paragraph, size, spacing, limit))
                {
                    widest = Mathf.Max(widest, lineWidth);
                    lines++;
                }
            }
            if (parsed.Length == 0) lines = 0;

            return new Vector2(widest, lines * lineHeight);
        }

        /// <summary>
        /// The widths of the lines one paragraph wraps into: a line breaks before a word (a run
        /// between spaces) or a CJK character that would pass the limit. A word longer than the
        /// limit stays whole on its own line.
        /// </summary>
        private static IEnumerable<float> WrapParagraph(string paragraph, float size, float spacing, float limit)
        {
            float line = 0f;
            float space = 0f;
            float word = 0f;
            var widths = new List<float>();

            void Place(float width)
            {
                if (line > 0f && line + space + width > limit)
                {
                    widths.Add(line);
                    line = width;
                }
                else
                {
                    line += (line > 0f ? space : 0f) + width;
                }
                space = 0f;
            }

            foreach (char c in paragraph)
            {
                if (char.IsLowSurrogate(c)) continue;
                float advance = (IsWide(c) ? WideAdvance : NarrowAdvance) * size + spacing;
                if (c == ' ' || c == '\t')
                {
                    if (word > 0f) Place(word);
                    word = 0f;
                    space += advance;
                }
                else if (IsWide(c))
                {
                    if (word > 0f) Place(word);
                    word = 0f;
                    Place(advance);
                }
                else
                {
                    word += advance;
                }
            }
            if (word > 0f) Place(word);
            widths.Add(line);
            return widths;
        }

        private static bool IsWide(char c)
        {
            return (c >= '\u1100' && c <= '\u115F')
                || (c >= '\u2E80' && c <= '\uA4CF')
                || (c >= '\uAC00' && c <= '\uD7A3')
                || (c >= '\uF900' && c <= '\uFAFF')
                || (c >= '\uFE30' && c <= '\uFE4F')
                || (c >= '\uFF00' && c <= '\uFF60')
                || (c >= '\uFFE0' && c <= '\uFFE6')
                || char.IsSurrogate(c);
        }

        /// <summary>
        /// TMP's SetText format: {n} is replaced by argument n as written ("10.75"), {n:pattern}
        /// by the argument in that numeric pattern ({1:00} gives "11", {2:000.0} gives "010.8").
        /// </summary>
        private static string FormatArgs(string format, params float[] args)
        {
            if (format == null) return null;
            return Regex.Replace(format, @"\{(\d+)(?::([^{}]*))?\}", match =>
            {
                int index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (index >= args.Length) return match.Value;
                float value = args[index];
                return match.Groups[2].Success
                    ? value.ToString(match.Groups[2].Value, CultureInfo.InvariantCulture)
                    : value.ToString(CultureInfo.InvariantCulture);
            });
        }
    }
}
