// Stand-in for UnityEngine.Localization.Tables.TableReference (Localization package): a string table named by its collection name.
using System;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference : IEquatable<TableReference>
    {
        /// <summary>
        /// Only the collection name is kept; the package's struct can also name a table by its
        /// GUID.
        /// </summary>
        public string TableCollectionName { get; private set; }

        public static implicit operator TableReference(string tableCollectionName)
        {
            return new TableReference { TableCollectionName = tableCollectionName ?? "" };
        }

        public bool Equals(TableReference other) { return string.Equals(TableCollectionName, other.TableCollectionName, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is TableReference other && Equals(other); }
        public override int GetHashCode() { return (TableCollectionName ?? "").GetHashCode(); }
        public override string ToString() { return "TableReference(" + TableCollectionName + ")"; }
    }
}
