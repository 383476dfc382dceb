// Stand-in for Unity's Localization package: a string table is read from
// <dataPath>/Localization/<name>.json, a flat JSON object of key to text.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
    }

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<string, StringTable> tables = new Dictionary<string, StringTable>();

        public StringTable GetTable(string tableReference)
        {
            if (!tables.TryGetValue(tableReference, out StringTable table))
            {
                // The same file is read whatever locale is selected, whereas Unity's database
                // returns the table for the selected locale.
                string path = Path.Combine(Application.dataPath, "Localization", tableReference + ".json");
                tables[tableReference] = table = new StringTable(JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)));
            }
            return table;
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTable
    {
        private readonly Dictionary<string, string> entries;
        internal StringTable(Dictionary<string, string> entries) => this.entries = entries;

        public StringTableEntry GetEntry(string key) => entries.TryGetValue(key, out string value) ? new StringTableEntry(value) : null;
    }

    public class StringTableEntry
    {
        private readonly string value;
        internal StringTableEntry(string value) => this.value = value;
        public string GetLocalizedString() => value;
    }
}
