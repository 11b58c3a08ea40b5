/*
 * Describes a table or view as columns, indices, foreign keys, partitions and triggers, read
 * through case-insensitive column lookups. The Has* checks all reduce to a column position being
 * -1 or not, found by role or by name. GetL2Clone builds a same-shaped header, optionally under a
 * new name. MakeProjection builds a header limited to chosen columns, carrying over only the
 * indices those columns can still support. The nested comparer matches and orders headers by name
 * alone, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Model.Entities
{
    public class TableHeader : TableEntityBase
    {
        public const string CompanyID = "CompanyID", tstamp = "tstamp";

        public readonly List<TableColumn> Columns = new List<TableColumn>();
        /// <summary>
        /// The comparer makes this set ignore an Add of an index it deems equal to one already
        /// held, so duplicate indices collapse to one.
        /// </summary>
        public readonly ICollection<TableIndex> Indices = new HashSet<TableIndex>(new TableIndexComparer());
        public readonly List<TableForeignKey> ForeignKeys = new List<TableForeignKey>();
        public readonly List<TablePartition> Partitions = new List<TablePartition>();
        public List<Trigger> NativeTriggers = new List<Trigger>();

        internal List<Trigger> ReferencedFkTriggers = new List<Trigger>();

        /// <summary>
        /// A name ending in KvExt, in any case, sets Status to TableForAttributes; otherwise Status
        /// keeps its default.
        /// </summary>
        public TableHeader(string name, bool isView = false)
        {
            Name = name;
            if (name.EndsWith("KvExt", StringComparison.OrdinalIgnoreCase))
            {
                Status = TableEntityStatus.TableForAttributes;
            }
            IsView = isView;
        }

        public bool IsView { get; private set; }

        public bool IsProjection { get; private set; }

        /// <summary>
        /// Each column, index and foreign key goes through its ShallowCopy, while triggers and
        /// partitions are added as the same references; Status comes from the constructor for the
        /// new name and IsProjection stays false.
        /// </summary>
        public TableHeader GetL2Clone(string newName = null)
        {
            TableHeader t = new TableHeader(newName ?? Name, IsView);
            t.Columns.AddRange(Columns.Select(c => c.ShallowCopy()));
            // Only with a new name does the primary key get renamed, e.g. newName "Orders" gives
            // "Orders_PK"; otherwise ShallowCopy receives null.
            t.Indices.AddRange(Indices.Select(c => c.ShallowCopy((c.IsPrimaryKey && newName != null) ? newName + "_PK" : null)));
            t.ForeignKeys.AddRange(ForeignKeys.Select(c => c.ShallowCopy()));
            t.NativeTriggers.AddRange(NativeTriggers);
            t.ReferencedFkTriggers.AddRange(ReferencedFkTriggers);
            t.Partitions.AddRange(Partitions);
            return t;
        }

        public bool HasCompanyMask()
        {
            return IndexOfColumn(ValrirexDb.ColumnRole.CompanyMask) >= 0;
        }

        public bool HasCompanyId()
        {
            return IndexOfColumn(ValrirexDb.ColumnRole.CompanyID) >= 0;
        }

        /// <summary>
        /// Unlike the other checks, this is true when the column is absent, matched by name rather
        /// than by role.
        /// </summary>
        public bool HasNoCustomCompanyId()
        {
            return IndexOfColumn("UsrCompanyID") < 0;
        }

        public bool HasNoteId()
        {
            return IndexOfColumn(ValrirexDb.ColumnRole.NoteID) >= 0;
        }

        public bool HasDatabaseDeletedRecord()
        {
            const string deletedDatabaseRecordColumnName = "DeletedDatabaseRecord";
            return IndexOfColumn(deletedDatabaseRecordColumnName) >= 0;
        }

        public bool HasUsrDatabaseDeletedRecord()
        {
            const string usrDeletedDatabaseRecordColumnName = "UsrDeletedDatabaseRecord";
            return IndexOfColumn(usrDeletedDatabaseRecordColumnName) >= 0;
        }

        public bool HasAnyDatabaseDeletedRecord()
        {
            return HasDatabaseDeletedRecord() || HasUsrDatabaseDeletedRecord();
        }

        public bool HasDatabaseRecordStatus()
        {
            const string databaseRecordStatusColumnName = "DatabaseRecordStatus";
            return IndexOfColumn(databaseRecordStatusColumnName) >= 0;
        }

        public bool HasFullTextIndex()
        {
            return Indices.Any(x => x.IsFullText);
        }

        public TableIndex GetPrimaryKey()
        {
            return Indices.FirstOrDefault(i => i.IsPrimaryKey);
        }

        /// <summary>
        /// Returns the first column with this role, or -1; every Has* check treats -1 as absent.
        /// </summary>
        public int IndexOfColumn(ValrirexDb.ColumnRole role)
        {
            return Columns.FindIndex(c => c.Role == role);
        }

        public int IndexOfColumn(string columnName)
        {
            return Columns.FindIndex(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Static form for a column list that need not belong to a header.
        /// </summary>
        public static int IndexOfColumn(List<TableColumn> Columns, string columnName)
        {
            return Columns.FindIndex(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null when no column has this name.
        /// </summary>
        public TableColumn getColumnByName(string columnName)
        {
            return Columns.FirstOrDefault(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Kept columns follow this table's column order, not the order of columnNames; unknown
        /// names yield -1 and keep nothing, and the column objects themselves are shared. Foreign
        /// keys, partitions and triggers are not carried over.
        /// </summary>
        public TableHeader MakeProjection(IEnumerable<string> columnNames, bool skipCompanyId = true)
        {
            TableHeader projection = new TableHeader(Name, IsView);
            int[] indicesToKeep = (from name in columnNames select IndexOfColumn(name)).ToArray();

            // columns
            for (int i = 0; i < Columns.Count; i++)
            {
                // Repeated names in columnNames add a column only once, since the test is
                // membership.
                if (indicesToKeep.Any(c => c == i))
                {
                    projection.Columns.Add(Columns[i]);
                }
            }

            // index
            foreach (TableIndex index in Indices)
            {
                bool canApply = true;
                TableIndex indexCopy = index.ShallowCopy();
                // A fresh list is assigned so the trimmed columns are gathered apart from
                // index.Columns, which the loop still reads.
                indexCopy.Columns = new List<TableIndexOnColumn>();
                foreach (TableIndexOnColumn colUsed in index.Columns)
                {
                    if (projection.IndexOfColumn(colUsed.Name) >= 0)
                    {
                        indexCopy.Columns.Add(colUsed);
                    }
                    else if (!skipCompanyId || !colUsed.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))
                    {
                        // index cannot be applied
                        canApply = false;
                    }
                }
                if (canApply)
                {
                    // Indices that become equal after trimming merge into one through the set's
                    // comparer.
                    projection.Indices.Add(indexCopy);
                }
            }

            // Only this method sets IsProjection.
            projection.IsProjection = true;
            return projection;
        }

        /// <summary>
        /// Equality, hashing and ordering all use the name with ordinal ignore-case, so Equals and
        /// GetHashCode agree; two nulls are equal, and Compare sorts nulls after every header.
        /// </summary>
        public class NameCompararerCi : IEqualityComparer<TableHeader>, IComparer<TableHeader>
        {
            #region IEqualityComparer

            public bool Equals(TableHeader x, TableHeader y)
            {
                if (ReferenceEquals(x, null) && ReferenceEquals(y, null))
                    return true;
                if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                    return false;

                return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(TableHeader obj)
            {
                return obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name);
            }

            #endregion

            #region IComparer
            public int Compare(TableHeader x, TableHeader y)
            {
                if (x == null && y == null)
                    return 0;
                if (x == null)
                    return 1;
                if (y == null)
                    return -1;

                return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            }
            #endregion
        }

        public bool isEmpty()
        {
            return !Columns.Any();
        }

        public override string ToString()
        {
            // Placeholder 4 holds the kind, giving e.g. "Orders (Table) - 3 column(s), 1 fk, 2
            // idx".
            return string.Format("{0} ({4}) - {1} column(s), {2} fk, {3} idx", Name, Columns.Count, ForeignKeys.Count, Indices.Count,
                IsView ? "View" : "Table");
        }

        /// <summary>
        /// Found by the name CompanyMask, not by role as in HasCompanyMask; -1 when absent.
        /// </summary>
        public int CompanyMaskWidth
        {
            get
            {
                var column = getColumnByName("CompanyMask");
                return column != null ? column.Size : -1;
            }
        }
    }
}
