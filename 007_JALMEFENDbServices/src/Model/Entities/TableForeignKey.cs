/*
 * Models a foreign key as ordered pairs of parent and referenced column names between two tables,
 * along with the name of a backing trigger. getImplementationOn reads traits of both table headers
 * and returns flags marking which of them apply, or NativeFk when none do. Equality and hashing
 * use the two table names and the column pairs, not the key's Name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JALMEFEN.DbServices.Model.Entities {
    public class TableForeignKey : TableEntityBase
    {
        public string ParentTable;
        public string ReferencedTable;
        /// <summary>
        /// Each pair holds the parent column in Item1 and the referenced column in Item2, as
        /// ToString prints them; order matters for Equals.
        /// </summary>
        public readonly List<Tuple<string,string>> Columns = new List<Tuple<string, string>>();
        public readonly String backingTriggerName;

        /// <summary>
        /// Bit flags; NativeFk and None are both 0, and BothHasRecordStatus is the two
        /// record-status bits combined.
        /// </summary>
        [Flags]
        public enum Implementation {
            NativeFk = 0,
            None = NativeFk,
            ReferredHasCompanyMask = 0b1,
            ReferredHasDeletedColumn = 0b10,
            ParentHasCompanyMask = 0b100,
            ParentHasDeletedColumn = 0b1000,
            ReferredHasRecordStatus = 0b1_0000,
            ParentHasRecordStatus   = 0b10_0000,
            BothHasRecordStatus = 0b11_0000
        }
        [NonSerialized]
        public Implementation? implementation;

        /// <summary>
        /// Sometimes (alter column) we rename FKs in temporary name. The backing trigger uses the real name
        /// so if we created FK using temporary name we need to force the trigger creation
        /// </summary>
        [NonSerialized]
        public bool CreateShouldBeForced;

        protected bool Equals(TableForeignKey other) {
            // Table names compare ordinal and case-sensitive, and the column pairs must match in
            // the same order.
            return string.Equals(ParentTable, other.ParentTable) && string.Equals(ReferencedTable, other.ReferencedTable) && (ReferenceEquals( Columns, other.Columns ) || (Columns != null && other.Columns != null && Columns.SequenceEqual( other.Columns )));
        }

        public override int GetHashCode()
        {
            unchecked {
                var hashCode = (ParentTable != null ? ParentTable.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ReferencedTable != null ? ReferencedTable.GetHashCode() : 0);
                // Folds each pair's hash in order, matching the order-sensitive SequenceEqual in
                // Equals.
                hashCode = (hashCode * 397) ^ (Columns != null ? Columns.Aggregate(0, (h, c) => (h * 397) ^ (c != null ? c.GetHashCode() : 0)) : 0);
                return hashCode;
            }
        }

        internal TableForeignKey ShallowCopy() {
            return (TableForeignKey) this.MemberwiseClone();
        }
        public TableForeignKey(string name, string triggerName = null) {
            this.Name = name;
            this.backingTriggerName = triggerName;
        }
        public override string ToString()
        {
            return $"{Name} : {ParentTable}.{{{string.Join(",", Columns.Select(u => u.Item1))}}} -> {ReferencedTable}.{{{string.Join(",", Columns.Select(u => u.Item2))}}}";
        }

        public override bool Equals(object obj) {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((TableForeignKey) obj);
        }

        /// <summary>
        /// A referenced table without a primary key gives NativeFk at once. Otherwise the
        /// referenced table's company mask, deleted column and record status are combined with the
        /// parent's record status. Only when none of those is set are the parent's company mask and
        /// deleted column consulted. Example: a referenced table with a company mask and a parent
        /// with a deleted column gives ReferredHasCompanyMask alone.
        /// </summary>
        public static Implementation getImplementationOn(TableHeader refTable, TableHeader parentTable ) {
        
            if( refTable.GetPrimaryKey() == null )
                return Implementation.NativeFk;
            var impl = (refTable.HasCompanyMask() ?   Implementation.ReferredHasCompanyMask : Implementation.NativeFk) |
                        (refTable.HasDatabaseDeletedRecord() ?  Implementation.ReferredHasDeletedColumn : Implementation.NativeFk) |
                        (refTable.HasDatabaseRecordStatus() ?   Implementation.ReferredHasRecordStatus : Implementation.NativeFk) |
                        (parentTable.HasDatabaseRecordStatus() ?   Implementation.ParentHasRecordStatus : Implementation.NativeFk);

            if( impl != Implementation.NativeFk )
                return impl;

            return (parentTable.HasCompanyMask() ?  Implementation.ParentHasCompanyMask : Implementation.NativeFk) |
                   (parentTable.HasDatabaseDeletedRecord() ?  Implementation.ParentHasDeletedColumn : Implementation.NativeFk);
        }
    }


}
