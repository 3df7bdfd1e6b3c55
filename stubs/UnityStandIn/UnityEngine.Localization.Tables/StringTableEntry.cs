// Stand-in for UnityEngine.Localization.Tables.StringTableEntry (Localization package): one translated string.
using System.Globalization;

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(string key) { Key = key; }

        public string Key { get; }
        public string Value { get; set; }

        public string GetLocalizedString() { return Value; }

        /// <summary>The value with its {0}, {1} ... items filled by String.Format (as for a string that is not Smart).</summary>
        public string GetLocalizedString(params object[] args)
        {
            if (args == null || args.Length == 0 || Value == null) return Value;
            return string.Format(CultureInfo.CurrentCulture, Value, args);
        }
    }
}
