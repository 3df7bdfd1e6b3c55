// Stand-in for UnityEngine.Localization.LocaleIdentifier (Localization package): a locale's code, e.g. "ja" or "zh-Hant".
using System;
using System.Globalization;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] private string m_Code;

        /// <summary>
        /// Only this code constructor exists here; the package's struct can also be made from a
        /// CultureInfo or a SystemLanguage.
        /// </summary>
        public LocaleIdentifier(string code) { m_Code = code ?? ""; }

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
    }
}
