// Stand-in for UnityEngine.Localization.Tables.StringTable (Localization package): one locale's strings of a table collection.
using System.Collections.Generic;

namespace UnityEngine.Localization.Tables
{
    public class StringTable : ScriptableObject
    {
        /// <summary>
        /// Entries are keyed by their string alone; the package's table looks keys up through
        /// shared table data by key id, which this stub does not have.
        /// </summary>
        private readonly Dictionary<string, StringTableEntry> entries = new Dictionary<string, StringTableEntry>();

        public LocaleIdentifier LocaleIdentifier { get; internal set; }
        public string TableCollectionName { get; internal set; }

        /// <summary>The entry of that key, or null.</summary>
        public StringTableEntry GetEntry(string key)
        {
            return key != null && entries.TryGetValue(key, out StringTableEntry entry) ? entry : null;
        }

        public StringTableEntry AddEntry(string key, string localized)
        {
            if (!entries.TryGetValue(key, out StringTableEntry entry))
            {
                entry = new StringTableEntry(key);
                entries[key] = entry;
            }
            entry.Value = localized;
            return entry;
        }
    }
}
