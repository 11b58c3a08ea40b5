/*
 * Models a table index, primary key or unique key, built through the primaryKey, unique and key
 * factories because the constructor is internal. Equality compares uniqueness, primary-key status
 * and the ordered column names only. ToColumnNumbers maps those names to positions in a table's
 * column list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Model.Entities {
	public class TableIndex : TableEntityBase
    {
        public const string GenerateDefaultName = null;
        public bool IsUnique;
        public bool IsPrimaryKey;
        public bool IsFullText;
        public string mssqlRelatedIndexName;
        public bool mssqlIsDisabled;
        public bool IsClustered;
        public List<string> mssqlIncludedColumns;
        public List<TableIndexOnColumn> Columns = new List<TableIndexOnColumn>();

        public bool IsUniqueConstraint;

        /// <summary>
        /// Name, clustering, full text, included columns and disabled state are ignored.
        /// </summary>
        protected bool Equals(TableIndex other) {
            return IsUnique.Equals(other.IsUnique) && IsPrimaryKey.Equals(other.IsPrimaryKey) && hasMatchingColumnSetWith(other);
        }

        public override int GetHashCode()
        {
            if (Columns == null)
                return 0;
            unchecked {
                // Seeds with 0 to 3 from the two flags, then folds in the column names in order,
                // matching hasMatchingColumnSetWith.
                var hash = (IsUnique ? 2 : 0) + (IsPrimaryKey ? 1 : 0);
                foreach (var c in Columns)
                    hash = hash * 31 + (c.Name == null ? 0 : c.Name.GetHashCode());
                return hash;
            }
        }

        /// <summary>
        /// Both are false here; derived types may override them.
        /// </summary>
        public virtual bool CompareBySqlText { get { return false; } }
        public virtual bool CompareWithDataType { get { return false; } }

        internal TableIndex(string name, bool isPrimaryKey=false, bool isUnique=false)
        {
            Name = name;
            IsUnique = isUnique;
            IsPrimaryKey = isPrimaryKey;
        }


        public static TableIndex primaryKey(string name, params string[] columns) {
            return primaryKey(name, columns.Select(c=>new TableIndexOnColumn(c)));
        }
        /// <summary>
        /// Primary keys are always unique and clustered, and unlike unique and key this throws when
        /// given no columns.
        /// </summary>
        public static TableIndex primaryKey(string name, IEnumerable<TableIndexOnColumn> columns) {
            var ix = new TableIndex(name, isPrimaryKey: true, isUnique: true) { IsClustered = true };
            if (columns != null)
                ix.Columns.AddRange(columns);
            if (ix.Columns.Count == 0)
                throw new InvalidOperationException("Index cannot have zero columns");
            return ix;
        }
        public static TableIndex unique(string name, params string[] columns ) {
            return unique(name, columns.Select(c => new TableIndexOnColumn(c)));
        }
        public static TableIndex unique(string name, IEnumerable<TableIndexOnColumn> columns ) {
            var ix = new TableIndex(name, isPrimaryKey: false, isUnique: true);
            if (columns != null)
                ix.Columns.AddRange(columns);
            return ix;
        }

        public static TableIndex key(string name, params string[] columns)
        {
            return key(name, columns.Select(c => new TableIndexOnColumn(c)));
        }

        public override string ToString() {
            return $"{this.Name} {(this.IsPrimaryKey ? "PRIMARY KEY" : (this.IsUnique ? "UNIQUE KEY" : "INDEX"))} on ({string.Join(", ", this.Columns.Select(c=>c.Name))})";
        }

        public static TableIndex key(string name, IEnumerable<TableIndexOnColumn> columns)
        {
            var ix = new TableIndex(name, isPrimaryKey: false, isUnique: false);
            if (columns != null)
                ix.Columns.AddRange(columns);
            return ix;
        }

        public override bool Equals(object obj) {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == this.GetType() && Equals((TableIndex) obj);
        }
        public bool hasMatchingColumnSetWith(TableIndex ix2) {
            // Names compare by position and case-sensitively, so (A,B) and (B,A) differ.
            if (ix2.Columns.Count != Columns.Count)
                return false;
            for (var i = 0; i < Columns.Count; i++) {
                if (ix2.Columns[i].Name != Columns[i].Name)
                    return false;
            }
            return true;
        }

        public TableIndex ShallowCopy(string newName = null) {
            var copy = (TableIndex)this.MemberwiseClone();
            if (newName != null)
                copy.Name = newName;
            return copy;
        }

        /// <summary>
        /// Returns the position in columns of each index column, matched case-insensitively, and
        /// skips CompanyID unless excludeCompanyID is false; a name that is not found gives -1.
        /// Example: columns CompanyID, ID, Code and index (CompanyID, Code) give [2].
        /// </summary>
        public int[] ToColumnNumbers(List<TableColumn> columns, bool excludeCompanyID = true) {
            return Columns.Where( cn => !excludeCompanyID || !cn.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase) )
                .Select(c => columns.FindIndex( cl=> cl.Name.Equals( c.Name, StringComparison.OrdinalIgnoreCase) ) ).ToArray();
        }
    }
}
