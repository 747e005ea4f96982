// Stand-in for Unity's Localization package: string tables in the string database (one locale), LocalizedString
// naming a table entry, and LocalizeStringEvent, which sends the entry's text to OnUpdateString when refreshed or
// enabled (a label wires that event to its text).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.Localization.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(string value) => Value = value;

        public string Value { get; set; }
    }

    public class StringTable
    {
        private readonly Dictionary<string, StringTableEntry> m_Entries = new Dictionary<string, StringTableEntry>();

        /// <summary>Adds the entry, or sets the text of the one already under that key.</summary>
        public StringTableEntry AddEntry(string key, string localized)
        {
            if (m_Entries.TryGetValue(key, out StringTableEntry entry)) entry.Value = localized;
            else m_Entries[key] = entry = new StringTableEntry(localized);
            return entry;
        }

        public StringTableEntry GetEntry(string key) => key != null && m_Entries.TryGetValue(key, out StringTableEntry entry) ? entry : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        private readonly Dictionary<string, StringTable> m_Tables = new Dictionary<string, StringTable>();

        /// <summary>The table of that name, made empty the first time it is asked for.</summary>
        public StringTable GetTable(string tableReference)
        {
            if (!m_Tables.TryGetValue(tableReference ?? string.Empty, out StringTable table))
                m_Tables[tableReference ?? string.Empty] = table = new StringTable();
            return table;
        }

        public string GetLocalizedString(string tableReference, string tableEntryReference)
        {
            StringTableEntry entry = m_Tables.TryGetValue(tableReference ?? string.Empty, out StringTable table) ? table.GetEntry(tableEntryReference) : null;
            return entry != null ? entry.Value : $"No translation found for '{tableEntryReference}' in {tableReference}";
        }
    }

    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
    }
}

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedString
    {
        public string TableReference { get; set; }
        public string TableEntryReference { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(TableReference) || string.IsNullOrEmpty(TableEntryReference);

        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference);
    }
}

namespace UnityEngine.Localization.Events
{
    [Serializable]
    public class UnityEventString : UnityEvent<string> { }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] private LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] private UnityEventString m_UpdateString = new UnityEventString();

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                m_StringReference = value;
                if (isActiveAndEnabled) RefreshString();
            }
        }

        public UnityEventString OnUpdateString { get => m_UpdateString; set => m_UpdateString = value; }

        /// <summary>Sends the entry's current text to OnUpdateString; nothing while no entry is named.</summary>
        public void RefreshString()
        {
            if (m_StringReference == null || m_StringReference.IsEmpty) return;
            m_UpdateString.Invoke(m_StringReference.GetLocalizedString());
        }

        protected virtual void OnEnable() => RefreshString();
    }
}
