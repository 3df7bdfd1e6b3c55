// Stand-in for UnityEngine.Localization.Tables.TableEntryReference (Localization package): an entry of a table named by its key.
using System;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableEntryReference : IEquatable<TableEntryReference>
    {
        public string Key { get; private set; }

        public static implicit operator TableEntryReference(string key) { return new TableEntryReference { Key = key ?? "" }; }

        public bool Equals(TableEntryReference other) { return string.Equals(Key, other.Key, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is TableEntryReference other && Equals(other); }
        public override int GetHashCode() { return (Key ?? "").GetHashCode(); }
        public override string ToString() { return "TableEntryReference(" + Key + ")"; }
    }
}
