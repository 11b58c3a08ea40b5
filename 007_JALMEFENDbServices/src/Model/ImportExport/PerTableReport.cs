/*
 * Counts the insert, delete and update operations run against one table during an import. From a
 * report per table, it also picks out the names of tables that received inserts or updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Model.ImportExport
{
    public class PerTableReport
    {
        public int RowsInserted;

        public int RowsDeleted;

        public int RowsUpdated;

        public bool AnyChanges
        {
            get
            {
                return RowsInserted > 0 || RowsDeleted > 0 || RowsUpdated > 0;
            }
        }

        public override string ToString()
        {
            return string.Format("Ran {0} insert, {1} delete and {2} update operations", RowsInserted, RowsDeleted, RowsUpdated);
        }

        /// <summary>
        /// Deletes alone do not count, and tables whose name ends in KvExt (a case-sensitive suffix
        /// check) are left out. The result compares names ignoring case, so keys differing only in
        /// case collapse into one entry.
        /// </summary>
        public static HashSet<string> GetAffectedMainTables(Dictionary<string, PerTableReport> reportByTable)
        {
            if (reportByTable == null) throw new ArgumentNullException(nameof(reportByTable));

            var tablesChanged = from pair in reportByTable
                                where !pair.Key.EndsWith("KvExt") &&
                                      (pair.Value.RowsInserted > 0 || pair.Value.RowsUpdated > 0)
                                select pair.Key;

            return new HashSet<string>(tablesChanged, StringComparer.OrdinalIgnoreCase);
        }
    }

}
