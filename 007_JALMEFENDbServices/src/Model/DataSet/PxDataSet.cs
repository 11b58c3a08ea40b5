/*
 * Holds tables keyed by name, ignoring case, and enumerates them. Tables come from a schema, from
 * Add, which ignores a name already present, or from Merge, which appends the incoming rows to the
 * table already held under that name. GetNavigationParams reads key values from the first row of
 * one table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;

#nullable enable
namespace JALMEFEN.DbServices.Model.DataSet
{
    public class PxDataSet : IEnumerable<PxDataTable>
    {
        private readonly Dictionary<string, PxDataTable> Tables = new Dictionary<string, PxDataTable>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<TableHeader> Schema => Tables.Values.Select(t => t.Header);

        public bool IsEmpty => Tables.Count == 0;

        public void Clear()
        {
            Tables.Clear();
        }

        public static PxDataSet FromSchema(IDataSchema schema)
        {
            var result = new PxDataSet();
            foreach (var table in schema)
                result.Tables.Add(table.Name, new PxDataTable(table));
            return result;
        }

        public void Add(PxDataTable pxTable)
        {
            if (!Tables.ContainsKey(pxTable.Name))
            {
                Tables.Add(pxTable.Name, pxTable);
            }
        }

        public void Merge(PxDataTable pxTable)
        {
            if (!Tables.ContainsKey(pxTable.Name))
            {
                Tables.Add(pxTable.Name, pxTable);
                return;
            }
            var existingTable = pxTable;
            // TryGetValue overwrites the initial value; the key is known to be present, so this
            // yields the stored table, not the argument.
            Tables.TryGetValue(pxTable.Name, out existingTable!);
            foreach (var row in pxTable.Rows)
            {
                // Rows go through AddRow, so a row with a key already held is still appended.
                existingTable!.AddRow(row);
            }
        }

        public PxDataTable? GetTable(string name)
        {
            if (Tables.TryGetValue(name, out PxDataTable? result))
            {
                return result;
            }

            return null;
        }

        public IEnumerator<PxDataTable> GetEnumerator()
        {
            return Tables.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static readonly object[][] EmptyArrayOfArrays = new object[0][];

        /// <summary>
        /// Returns either every key name with a non-null value from the first row, or an empty
        /// dictionary. A missing table, no rows, a null value or an unknown column all give the
        /// empty result; an unknown column gives index -1, which throws and is caught.
        /// </summary>
        public Dictionary<string, object?> GetNavigationParams(string primaryTable, string[] keyNames)
        {
            var dict = new Dictionary<string, object?>();
            try
            {
                var table = GetTable(primaryTable);
                if (table != null)
                {
                    var row = table.Rows.FirstOrDefault();
                    if (row != null)
                    {
                        foreach (string keyName in keyNames)
                        {
							if ((dict[keyName] = row[table.IndexOfColumn(keyName)]) == null)
							{
								dict.Clear();
								break;
							}
                        }
                    }
                }
            }
            catch
            {
                dict.Clear();
            }

            return dict;
        }
    }
}
