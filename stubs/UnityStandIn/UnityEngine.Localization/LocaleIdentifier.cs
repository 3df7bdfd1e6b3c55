// Stand-in for UnityEngine.Localization.LocaleIdentifier (Localization package): a locale's code, e.g. "ja" or "zh-Hant".
using System;
using System.Globalization;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] private string m_Code;

        public LocaleIdentifier(string code) { m_Code = code ?? ""; }

        public LocaleIdentifier(CultureInfo culture) { m_Code = culture != null ? culture.Name : ""; }

        public LocaleIdentifier(SystemLanguage systemLanguage) { m_Code = CodeOf(systemLanguage); }

        public string Code { get { return m_Code ?? ""; } }

        /// <summary>The culture of the code, or null when .NET does not know it.</summary>
        public CultureInfo CultureInfo
        {
            get
            {
                if (string.IsNullOrEmpty(Code)) return null;
                try { return CultureInfo.GetCultureInfo(Code); }
                catch (CultureNotFoundException) { return null; }
            }
        }

        public static implicit operator LocaleIdentifier(string code) { return new LocaleIdentifier(code); }
        public static implicit operator LocaleIdentifier(CultureInfo culture) { return new LocaleIdentifier(culture); }
        public static implicit operator LocaleIdentifier(SystemLanguage systemLanguage) { return new LocaleIdentifier(systemLanguage); }

        public bool Equals(LocaleIdentifier other) { return string.Equals(Code, other.Code, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is LocaleIdentifier other && Equals(other); }
        public override int GetHashCode() { return Code.GetHashCode(); }
        public static bool operator ==(LocaleIdentifier l1, LocaleIdentifier l2) { return l1.Equals(l2); }
        public static bool operator !=(LocaleIdentifier l1, LocaleIdentifier l2) { return !l1.Equals(l2); }

        public override string ToString()
        {
            CultureInfo culture = CultureInfo;
            return (culture != null ? culture.EnglishName : "Custom") + "(" + Code + ")";
        }

        private static string CodeOf(SystemLanguage language)
        {
            switch (language)
            {
                case SystemLanguage.Afrikaans: return "af";
                case SystemLanguage.Arabic: return "ar";
                case SystemLanguage.Basque: return "eu";
                case SystemLanguage.Belarusian: return "be";
                case SystemLanguage.Bulgarian: return "bg";
                case SystemLanguage.Catalan: return "ca";
                case SystemLanguage.Chinese: return "zh";
                case SystemLanguage.ChineseSimplified: return "zh-Hans";
                case SystemLanguage.ChineseTraditional: return "zh-Hant";
                case SystemLanguage.Czech: return "cs";
                case SystemLanguage.Danish: return "da";
                case SystemLanguage.Dutch: return "nl";
                case SystemLanguage.English: return "en";
                case SystemLanguage.Estonian: return "et";
                case SystemLanguage.Faroese: return "fo";
                case SystemLanguage.Finnish: return "fi";
                case SystemLanguage.French: return "fr";
                case SystemLanguage.German: return "de";
                case SystemLanguage.Greek: return "el";
                case SystemLanguage.Hebrew: return "he";
                case SystemLanguage.Hindi: return "hi";
                case SystemLanguage.Hungarian: return "hu";
                case SystemLanguage.Icelandic: return "is";
                case SystemLanguage.Indonesian: return "id";
                case SystemLanguage.Italian: return "it";
                case SystemLanguage.Japanese: return "ja";
                case SystemLanguage.Korean: return "ko";
                case SystemLanguage.Latvian: return "lv";
                case SystemLanguage.Lithuanian: return "lt";
                case SystemLanguage.Norwegian: return "no";
                case SystemLanguage.Polish: return "pl";
                case SystemLanguage.Portuguese: return "pt";
                case SystemLanguage.Romanian: return "ro";
                case SystemLanguage.Russian: return "ru";
                case SystemLanguage.SerboCroatian: return "sh";
                case SystemLanguage.Slovak: return "sk";
                case SystemLanguage.Slovenian: return "sl";
                case SystemLanguage.Spanish: return "es";
                case SystemLanguage.Swedish: return "sv";
                case SystemLanguage.Thai: return "th";
                case SystemLanguage.Turkish: return "tr";
                case SystemLanguage.Ukrainian: return "uk";
                case SystemLanguage.Vietnamese: return "vi";
                default: return "";
            }
        }
    }
}
