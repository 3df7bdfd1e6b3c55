// Stand-in for UnityEngine.Localization.Tables.StringTableEntry (Localization package): one translated string.
namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(string key) { Key = key; }

        public string Key { get; }
        public string Value { get; set; }
    }
}
