// Stand-in for UnityEngine.Localization.Settings.LocalizedStringDatabase (Localization package): string tables by collection and locale.
using System.Collections.Generic;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        // Table collection name -> locale code -> table. Filled by the host (Engine.AddStrings).
        private readonly Dictionary<string, Dictionary<string, StringTable>> tables = new Dictionary<string, Dictionary<string, StringTable>>();

        /// <summary>The table of that collection for locale (null: the selected locale), or null when there is none.</summary>
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            if (locale == null || tableReference.TableCollectionName == null) return null;
            return tables.TryGetValue(tableReference.TableCollectionName, out var byLocale)
                && byLocale.TryGetValue(locale.Identifier.Code, out StringTable table) ? table : null;
        }

        internal void AddStrings(string tableCollectionName, string localeCode, IDictionary<string, string> strings)
        {
            if (!tables.TryGetValue(tableCollectionName, out var byLocale))
            {
                byLocale = new Dictionary<string, StringTable>();
                tables[tableCollectionName] = byLocale;
            }
            if (!byLocale.TryGetValue(localeCode, out StringTable table) || table == null)
            {
                table = ScriptableObject.CreateInstance<StringTable>();
                table.name = tableCollectionName + "_" + localeCode;
                table.TableCollectionName = tableCollectionName;
                table.LocaleIdentifier = new LocaleIdentifier(localeCode);
                byLocale[localeCode] = table;
            }
            foreach (var pair in strings) table.AddEntry(pair.Key, pair.Value);
        }
    }
}
