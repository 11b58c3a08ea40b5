/*
 * Imports rows read from an XML export into a database point. It first derives a table load order
 * from the XML layout, then finds the database rows that match the file's keys, then has a
 * decision maker plan per-row actions, and finally deletes, updates and inserts rows. The
 * constructor fixes the load order and three per-table column sets: the primary key, the other
 * unique keys, and a wider projection that also holds link columns. Collection, duplicate checks
 * and scenario composition all read these sets. Data flows from CollectExistingRecords into
 * ComposeImportScrenario, and the plans it returns go into ImportDataSet. Duplicate rows found
 * while collecting are reported through an optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.Model.ImportExport.Serialization;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Utils;



namespace JALMEFEN.DbServices.Model.ImportExport
{
    /// <summary>
    /// Holds the file data set, its layout and the key sets derived from them. Collection and
    /// duplicate results are kept in instance fields, so one instance serves one import.
    /// </summary>
    public class DataUploader : DataLoaderBase
    {
        /// <summary>
        /// Written into the first created and last-modified audit columns; when null,
        /// ValrirexDb.AdminGuid is used instead.
        /// </summary>
        public Guid? CurrentUserId;
        /// <summary>
        /// Written into the third pair of audit columns; when null, a fixed screen id is used.
        /// </summary>
        public string ScreenId;
        /// <summary>
        /// ImportDataSet and RefreshGeneratedColumns write into these rows in place, through
        /// fileRows.Update and the generated-column fill.
        /// </summary>
        private readonly PxDataSet dataFromFile;
        /// <summary>
        /// Plans are built only for tables in this list and in its order, so a file table missing
        /// here is never imported.
        /// </summary>
        private readonly List<string> tableImportOrder;
        private readonly SchemaXmlLayout xmlLayout;

        /// <summary>
        /// When null, checkDuplicates returns at once and no duplicate detection runs.
        /// </summary>
        private Action<Dictionary<string, HashSet<string>>> onDuplicateRows;

        /// <summary>
        /// collectExistingRows recurses only while depth &lt; MAX_DEPTH and root tables start at 0,
        /// so the deepest call runs at depth 20 and tables more than 21 links from a root are not
        /// reached by that recursion.
        /// </summary>
        private const int MAX_DEPTH = 20;

        /// <summary>
        /// Enables the one-pass Note lookup before traversal and the filtering of link keys already
        /// collected in collectExistingRows.
        /// </summary>
        public static bool OptimizeCollectTraversal { get; set; }
        /// <summary>
        /// When true, collectRowsExistingInDb also joins on each non-primary unique index, not only
        /// on the primary key.
        /// </summary>
        public static bool UseUniqueKeysInCollect { get; set; } = true;
        /// <summary>
        /// When true, each lookup query in collectRowsExistingInDb orders its result by the primary
        /// key columns, ascending.
        /// </summary>
        public static bool OrderCollectLookupResults { get; set; } = true;
		/// <summary>
		/// When true, a Guid NoteID column joins the key projection, and an unassigned note
		/// reference that carries an old value keeps it on insert instead of getting a new Guid.
		/// </summary>
		public static bool PreserveMissingNoteIds { get; set; }
        /// <summary>
        /// The reader's third argument is true exactly when no duplicate callback is given; the
        /// reader's relations and layout become the uploader's.
        /// </summary>
        public static DataUploader fromXmlAndPoint(string xmlFileName, PointDbmsBase point, Action<Dictionary<string, HashSet<string>>> OnDuplicateRows = null)
        {
            var reader = new DataSetXmReader(xmlFileName, point.Schema, OnDuplicateRows==null);
            return new DataUploader(point, reader.DataSet, reader.Relations, reader.Layout, OnDuplicateRows);
        }

        /// <summary>
        /// Same as fromXmlAndPoint, but the XML comes from an in-memory buffer.
        /// </summary>
        public static DataUploader fromBufferAndPoint(byte[] xmlContents, PointDbmsBase point, Action<Dictionary<string, HashSet<string>>> OnDuplicateRows = null)
        {
            var reader = new DataSetXmReader(xmlContents, point.Schema, OnDuplicateRows==null);
            return new DataUploader(point, reader.DataSet, reader.Relations, reader.Layout, OnDuplicateRows);
        }

        /// <summary>
        /// Always passes true to the reader and gives no callback, so uploaders built this way
        /// never report duplicates.
        /// </summary>
        public static DataUploader fromXmlElementAndPoint(XmlElement element, PointDbmsBase point)
        {
            var reader = new DataSetXmReader(element, point.Schema, true);
            return new DataUploader(point, reader.DataSet, reader.Relations, reader.Layout);
        }
        /// <summary>
        /// Per table, the primary key columns with CompanyID left out; keys are case-insensitive
        /// table names.
        /// </summary>
        protected readonly Dictionary<string, HashSet<string>> primaryKeyProjections = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per table, each non-primary unique index as a column set (CompanyID left out), plus the
        /// unique key from the XML layout when no identical set is already present.
        /// </summary>
        protected readonly Dictionary<string, List<HashSet<string>>> uniqueIndicesBesidesPk = new Dictionary<string, List<HashSet<string>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled from the XML layout by CheckAndGetUniqueKeys; read for overwrite matching and the
        /// row-existing dialog.
        /// </summary>
        protected readonly Dictionary<string, HashSet<string>> uniqueKeysFromXml = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per table, every column needed to match and follow rows: all key columns, the link
        /// columns on both sides and, optionally, NoteID. Existing-row projections use exactly
        /// these columns.
        /// </summary>
        protected readonly Dictionary<string, HashSet<string>> foreignKeyProjections = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// Maps a table name to the text of its duplicate rows. It is filled by checkDuplicates
        /// with Dictionary.Add, so each table may be added once.
        /// </summary>
        private Dictionary<string, HashSet<string>> _duplicateRows = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Prefixes tell database rows from file rows in the duplicate text shown to the callback.
        /// </summary>
        private readonly string _dbRowPrefix = "[DB] ";
        private readonly string _xmlRowPrefix = "[XML] ";

        /// <summary>
        /// When no layout is given, one is built from the export template. The load order is
        /// computed before the key projections, and neither depends on the other.
        /// </summary>
        public DataUploader(PointDbmsBase point, PxDataSet dataFromFile, ExportTemplate relations, SchemaXmlLayout layout = null, Action<Dictionary<string, HashSet<string>>> OnDuplicateRows = null)
            : base(point, relations)
        {
            xmlLayout = layout ?? SchemaXmlLayout.fromExportTemplate(relations);

            this.onDuplicateRows = OnDuplicateRows;
            this.dataFromFile = dataFromFile;
            // Only tables that appear in some dependency are listed, so a layout whose top-level
            // tables have no followed links can yield an empty list.
            tableImportOrder = calculateLoadingOrder(xmlLayout);
            if (tableImportOrder.Count == 0 && xmlLayout.Root.Children.Count > 0)
            {
                // When there is only empty root node without any locally harvested keys,
                // the exactly first table should be considered as importable.
                tableImportOrder.Add(xmlLayout.Root.Children[0].Name);
            }
			
            // Passes the protected fields as targets; the method also fills uniqueKeysFromXml
            // itself.
            calculatePkAndFkProjections(primaryKeyProjections, foreignKeyProjections, uniqueIndicesBesidesPk);
        }

        
        /// <summary>
        /// Reads the named key columns from the first file row of the table. It returns an empty
        /// map when the table is absent or empty, when any value is null, or when anything throws.
        /// </summary>
        public Dictionary<string, object> GetNavigationParams(string primaryTable, string[] keyNames)
        {
            var result = new Dictionary<string, object>();
            try
            {
                PxDataTable table = dataFromFile.GetTable(primaryTable);
                if (table != null)
                {
                    object[] firstRow = table.Rows.FirstOrDefault();
                    if (firstRow != null)
                    {

                        foreach (string keyName in keyNames)
                        {
                            // The value is stored before the null test, so a null leaves a partial
                            // map that Clear then empties. An unknown key name gives index -1,
                            // GetValue throws, and the catch also returns empty.
                            if ((result[keyName] = firstRow.GetValue(table.IndexOfColumn(keyName))) == null)
                            {
                                result.Clear();
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                result.Clear();
            }
            return result;
        }

        /// <summary>
        /// Gathers dependency pairs from every top-level subtree and orders them with orderGraph.
        /// </summary>
        private List<string> calculateLoadingOrder(SchemaXmlLayout layout)
        {
            List<Tuple<string, string>> dependencies = new List<Tuple<string, string>>();
            for (int count = layout.Root.Children.Count, root = 0; root < count; root++)
            {
                // Each top-level table contributes the link dependencies of its subtree.
                traverseLayout(dependencies, layout.Root.Children[root], count - root);
                // Each top-level table after the first depends on its predecessor, which
                // orderGraph turns into Children[i] before Children[i-1]; with two roots R0 and R1
                // alone, the pair (R1,R0) yields [R1,R0].
                if (root > 0)
                    dependencies.Add(Tuple.Create(layout.Root.Children[root].Name, layout.Root.Children[root - 1].Name));
            }
            return orderGraph(dependencies);
        }

        /// <summary>
        /// For each generated link, the side facing a non-real table gets its generated columns
        /// filled; when neither side is real, both sides are filled.
        /// </summary>
        public void RefreshGeneratedColumns(ExportTemplate relations)
        {
            foreach (TableLinkBase link in relations.Links)
            {
                TableLinkGenerated g = link as TableLinkGenerated;
                if (g != null)
                {
                    if (!g.IsRealTable(LinkSide.Target))
                        fillGeneratedColumnsOnSide(g, LinkSide.Source);
                    if (!g.IsRealTable(LinkSide.Source))
                        fillGeneratedColumnsOnSide(g, LinkSide.Target);
                }
            }
        }

        /// <summary>
        /// Overwrites every listed column in every file row of that side's table, calling
        /// GenerateValueFor once per row and column.
        /// </summary>
        private void fillGeneratedColumnsOnSide(TableLinkGenerated g, LinkSide side)
        {
            PxDataTable realTable = dataFromFile.GetTable(g.GetTableNameFor(side));
            int[] idxsOfColumnsToFill = g.GetColumnNamesFor(side).Select(realTable.Header.IndexOfColumn).ToArray();
            foreach (object[] row in realTable.Rows)
            {
                for (int i = 0; i < idxsOfColumnsToFill.Length; ++i)
                    row[idxsOfColumnsToFill[i]] = g.GenerateValueFor(realTable.Header.Columns[idxsOfColumnsToFill[i]].Name);
            }
        }

        /// <summary>
        /// Orders tables so that each pair's Item1 comes before its Item2. Sinks are peeled off
        /// repeatedly, the collected list is then reversed, and an exception is thrown when no
        /// progress is possible.
        /// </summary>
        private List<string> orderGraph(List<Tuple<string, string>> dependencies)
        {
            List<string> ordered = new List<string>();
            HashSet<string> toBeOrdered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Seeds the set with every Item1; tables placed as sinks are removed from it, and what
            // remains (tables that are never an Item2) is appended at the end.
            foreach (var dependency in dependencies)
                toBeOrdered.Add(dependency.Item1);
            while (dependencies.Any())
            {
                Dictionary<string, int> rootCandidatesDependencyCounts = new Dictionary<string, int>();
                foreach (var dependency in dependencies)
                {
                    int depCount;
                    // Counts the remaining pairs per Item1; a table found in this map still has
                    // something that must follow it.
                    depCount = rootCandidatesDependencyCounts.TryGetValue(dependency.Item1, out depCount)
                        ? depCount
                        : 0;
                    rootCandidatesDependencyCounts[dependency.Item1] = depCount + 1;
                }
                {
                    int nodesAdded = 0;
                    for (int i = dependencies.Count - 1; i >= 0; i--)
                    {
                        var dependency = dependencies[i];
                        // An Item2 that is no longer any pair's Item1 is a sink, so it can be
                        // placed. For (A,B),(B,C) the first pass places C, the second places B,
                        // and then A is appended from the leftover set; reversing [C,B,A] gives
                        // [A,B,C].
                        if (!rootCandidatesDependencyCounts.ContainsKey(dependency.Item2))
                        {
                            // add by id, keep only unique instances
                            if (!ordered.Contains(dependency.Item2))
                            {
                                ordered.Add(dependency.Item2);
                                toBeOrdered.Remove(dependency.Item2);
                            }
                            nodesAdded++;
                            dependencies.RemoveAt(i);
                        }
                    }
                    // A full pass that places nothing means every remaining pair lies on a cycle,
                    // for example (A,B),(B,A).
                    if (nodesAdded == 0)
                        throw new InvalidOperationException("The tables graph is circular");
                }
            }
            // Reversing turns the sinks-first list into the import order, so origin tables come
            // first.
            ordered.AddRange(toBeOrdered);
            ordered.Reverse();
            return ordered;
        }

        /// <summary>
        /// Adds one (origin, destination) pair per child link and recurses below it. Tables reached
        /// only through a generated link add no pair and are not descended into.
        /// </summary>
        private void traverseLayout(List<Tuple<string, string>> dependencies, SchemaXmlLayout.Node node, int iSeq)
        {
            foreach (SchemaXmlLayout.Node child in node.Children)
            {
                // Uses the link's direction to the parent when CanFollowLink allows it for
                // topological ordering, and the inverse direction otherwise.
                LinkDirection direction = child.RelationToParent.Link.CanFollowLink(child.RelationToParent.Direction, TraversingTask.OrderTopological)
                    ? child.RelationToParent.Direction
                    : child.RelationToParent.Direction.Inverse();
                TableLinkBase link = child.RelationToParent.Link;
                var dependency = Tuple.Create(
                    link.GetTableNameFor(direction.Origin()),
                    link.GetTableNameFor(direction.Destination()));

                if (!(child.RelationToParent.Link is TableLinkGenerated))
                {
                    dependencies.Add(dependency);
                    traverseLayout(dependencies, child, 0);
                }
            }
        }

        /// <summary>
        /// Builds, for every table in the file schema, the primary-key set, the list of other
        /// unique keys and the wider key projection used by every lookup.
        /// </summary>
        protected void calculatePkAndFkProjections(
            Dictionary<string, HashSet<string>> pkProjections,
            Dictionary<string, HashSet<string>> fkProjections,
            Dictionary<string, List<HashSet<string>>> uniquesBesidesPk)
        {
            pkProjections.Clear();
            fkProjections.Clear();
            // Unique keys declared in the XML layout are gathered first, because they are merged
            // per table below.
            xmlLayout.Root.CheckAndGetUniqueKeys(uniqueKeysFromXml);
            foreach (TableHeader header in dataFromFile.Schema)
            {
                HashSet<string> uniqueKeys;
                HashSet<string> pkColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> fkColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                pkProjections.Add(header.Name, pkColumns);
                fkProjections.Add(header.Name, fkColumns);
                // Adds NoteID to the projection only when the column exists and holds Guids, so
                // note ids from the file can be carried and looked up.
                if (PreserveMissingNoteIds)
                {
                    int noteIdIndex = header.IndexOfColumn(ValrirexDb.ColumnRole.NoteID);
                    if (noteIdIndex >= 0 && header.Columns[noteIdIndex].SystemType == typeof(Guid))
                        fkColumns.Add(header.Columns[noteIdIndex].Name);
                }
                foreach (TableIndex uniqueIndex in header.Indices)
                {
                    HashSet<string> uiAsSet = null;
                    if (uniqueIndex.IsUnique || uniqueIndex.IsPrimaryKey)
                    {
                        // CompanyID is dropped from every key, since lookups apply their own
                        // company restriction.
                        foreach (TableIndexOnColumn uiCol in uniqueIndex.Columns.Where(c =>
                            !c.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)))
                        {
                            if (uniqueIndex.IsPrimaryKey)
                            {
                                pkColumns.Add(uiCol.Name);
                            }
                            else
                            {
                                if(uiAsSet==null)
                                    uiAsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                uiAsSet.Add(uiCol.Name);
                            }
                            // Every column of the primary key or of any unique index also enters
                            // the key projection.
                            fkColumns.Add(uiCol.Name);
                        }
                    }
                    // Only non-primary unique indexes produce a separate set; the primary key is
                    // kept in pkColumns instead.
                    if (uiAsSet != null && uiAsSet.Any())
                    {
                        List<HashSet<string>> indices;
                        if (!uniquesBesidesPk.TryGetValue(header.Name, out indices))
                            uniquesBesidesPk[header.Name] = indices = new List<HashSet<string>>();
                        indices.Add(uiAsSet);
                    }
                }
                // Incoming links contribute their Item2 columns and outgoing links their Item1
                // columns, so the projection holds the columns the link joins later need.
                foreach (string inColName in Relations.GetIncomingLinksFor(header.Name).SelectMany(lnk => lnk.Columns).Select(x=>x.Item2))
                {
                    fkColumns.Add(inColName);
                }
                foreach (string outColName in Relations.GetOutcomingLinksFor(header.Name).SelectMany(lnk => lnk.Columns).Select(x=>x.Item1))
                {
                    fkColumns.Add(outColName);
                }
                // The XML unique key becomes another unique index unless an equal set (SetEquals,
                // ignoring order) is already listed; when added, its columns join the key
                // projection too.
                if (uniqueKeysFromXml.TryGetValue(header.Name, out uniqueKeys) && uniqueKeys.Any())
                {
                    List<HashSet<string>> indices;
                    if (!uniquesBesidesPk.TryGetValue(header.Name, out indices) || 
                        !indices.Any(x => x.SetEquals(uniqueKeys)) )
                    {
                        if (indices == null)
                            uniquesBesidesPk[header.Name] = indices = new List<HashSet<string>>();
                        indices.Add(uniqueKeys);
                        uniqueKeys.ToList().ForEach(x => fkColumns.Add(x));
                    }

                }
            }
        }
		
        /// <summary>
        /// Reports whether two data sets differ outside audit and company bookkeeping columns.
        /// Tables and rows are paired by position, and the method returns true at the first
        /// row-count or value mismatch.
        /// </summary>
        public bool HaveDiff(PxDataSet left, PxDataSet right)
        {
            HashSet<string> isAuditedOrSpecial = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "CompanyID",
                "tstamp",
                "CompanyMask",
                "NoteID"
            };
            // CreatedColumns and LastModifiedColumns are indexed together, so the second list is
            // read up to the length of the first.
            for (int i = 0; i < ValrirexDb.CreatedColumns.Length; i++)
            {
                isAuditedOrSpecial.Add(ValrirexDb.CreatedColumns[i]);
                isAuditedOrSpecial.Add(ValrirexDb.LastModifiedColumns[i]);
            }
            // Zip pairs tables by position and stops at the shorter set, so an extra table on
            // either side is not compared.
            foreach (Tuple<PxDataTable, PxDataTable> tablePair in left.Zip(right, Tuple.Create))
            {
                PxDataTable lTable = tablePair.Item1;
                PxDataTable rTable = tablePair.Item2;

                
                // A row-count mismatch in any paired table counts as a difference.
                if (lTable.Rows.Count()!= rTable.Rows.Count())
                    return true;

                foreach (var rowPair in lTable.Rows.Zip(rTable.Rows, Tuple.Create))
                {
                    object[] lData = rowPair.Item1;
                    object[] rData = rowPair.Item2;

                    lTable.RowProjectionToString(lData, null);
                    lTable.RowProjectionToString(rData, null);

                    for (int i = 0; i < lData.Count<object>(); i++)
                    {
                        TableColumn lColumn = lTable.Header.Columns[i];
                        // Values are compared with object.Equals, so 1 and 1L, or "a" and "A",
                        // count as different.
                        if (!isAuditedOrSpecial.Contains(lColumn.Name, StringComparer.OrdinalIgnoreCase) && !object.Equals(lData[i], rData[i]))
                            return true;
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// Flattens all unique keys into one list of distinct column names, the column set used for
        /// duplicate projections.
        /// </summary>
        public IEnumerable<string> GetUniqueColumns(string tableName)
        {
            return
                GetUniqueKeys(tableName)
                .SelectMany(x => x)
                .Distinct()
                ;
        }
        /// <summary>
        /// Yields the primary-key set first, which is null when the table has no entry, then every
        /// other unique index; checkDuplicates relies on this order.
        /// </summary>
        public IEnumerable<IEnumerable<string>> GetUniqueKeys(string tableName)
        {
            var pk = default(HashSet<string>);
            primaryKeyProjections.TryGetValue(tableName, out pk);
            yield return pk;
            foreach (var ui in GetUniqueIndicesBesidesPk(tableName))
            {
                yield return ui;
            }
        }
        /// <summary>
        /// Yields nothing for a table without extra unique indexes.
        /// </summary>
        public IEnumerable<IEnumerable<string>> GetUniqueIndicesBesidesPk(string tableName)
        {
            var uis = default(List<HashSet<string>>);
            uniqueIndicesBesidesPk.TryGetValue(tableName, out uis);
            if (uis == null)
                yield break;
            foreach (var ui in uis)
            {
                yield return ui;
            }
        }

        /// <summary>
        /// Returns a new set of the primary-key columns plus the XML unique key, so callers can
        /// change it without touching the stored projections.
        /// </summary>
        public HashSet<string> GetColumnsForRowExistingDialog(string tableName)
        {
            HashSet<string> pk;
            primaryKeyProjections.TryGetValue(tableName, out pk);

            HashSet<string> xmlUniqueKeys;
            uniqueKeysFromXml.TryGetValue(tableName, out xmlUniqueKeys);

            var result = new HashSet<string>(pk);
            if (xmlUniqueKeys != null && xmlUniqueKeys.Any())
            {
                result.AddRange(xmlUniqueKeys);
            }
            return result;
        }
        /// <summary>
        /// Moves the row chosen by FindOverwriteTargetRow to the front (found by reference) and
        /// keeps the others in their original order.
        /// </summary>
        private IEnumerable<object[]> OrderOverwriteTargetFirst(PxDataProjection existingRootRows)
        {
            object[] target = FindOverwriteTargetRow(existingRootRows);
            if (target == null)
                return existingRootRows.Rows;

            return new[] { target }.Concat(existingRootRows.Rows.Where(r => r != target));
        }

        /// <summary>
        /// Picks the database row that the first XML row should overwrite. It tries the XML unique
        /// key, then the primary key, and falls back to the first database row.
        /// </summary>
        private object[] FindOverwriteTargetRow(PxDataProjection existingRootRows)
        {
            if (existingRootRows == null || !existingRootRows.Rows.Any())
                return null;

            string tableName = existingRootRows.Name;
            PxDataTable xmlTable = dataFromFile.GetTable(tableName);
            object[] xmlRow = xmlTable?.Rows.FirstOrDefault();
            // With no XML rows for the table there is nothing to match, so the first database row
            // is chosen.
            if (xmlRow == null)
                return existingRootRows.Rows.First();

            if (uniqueKeysFromXml.TryGetValue(tableName, out HashSet<string> xmlUniqueKeys) && xmlUniqueKeys.Any())
            {
                object[] match = matchExistingRowByColumns(existingRootRows, xmlTable, xmlRow, xmlUniqueKeys);
                if (match != null)
                    return match;
            }

            if (primaryKeyProjections.TryGetValue(tableName, out HashSet<string> pkColumns) && pkColumns.Any())
            {
                object[] match = matchExistingRowByColumns(existingRootRows, xmlTable, xmlRow, pkColumns);
                if (match != null)
                    return match;
            }

            return existingRootRows.Rows.First();
        }

        /// <summary>
        /// Finds the first existing row whose key values equal the XML row's. It gives null when a
        /// key column is missing on either side or when an XML key value is empty.
        /// </summary>
        private object[] matchExistingRowByColumns(PxDataProjection existingRows, PxDataTable xmlTable, object[] xmlRow, IEnumerable<string> keyColumns)
        {
            var keyNames = keyColumns.ToArray();
            var xmlKeyIndices = keyNames.Select(c => xmlTable.IndexOfColumn(c)).ToArray();
            var existingKeyIndices = keyNames.Select(c => existingRows.IndexOfColumn(c)).ToArray();
            if (xmlKeyIndices.Any(i => i < 0) || existingKeyIndices.Any(i => i < 0))
                return null;

            // Values are compared as strings without regard to case, so an int 5 matches the
            // string "5" and "abc" matches "ABC".
            string[] normalizedXmlValues = xmlKeyIndices.Select(i => normalizeKeyValue(xmlRow[i])).ToArray();
            if (normalizedXmlValues.Any(v => v == null))
                return null;

            foreach (var existingRow in existingRows.Rows)
            {
                bool equals = true;
                for (int i = 0; i < keyNames.Length; ++i)
                {
                    // A null or DBNull existing value becomes null, which never equals a non-null
                    // XML value.
                    string existingValue = normalizeKeyValue(existingRow[existingKeyIndices[i]]);
                    if (!StringComparer.OrdinalIgnoreCase.Equals(existingValue, normalizedXmlValues[i]))
                    {
                        equals = false;
                        break;
                    }
                }
                if (equals)
                    return existingRow;
            }
            return null;
        }

        /// <summary>
        /// Maps null and DBNull alike to null; any other value becomes its ToString text.
        /// </summary>
        private static string normalizeKeyValue(object value)
        {
            if (value == null || DBNull.Value.Equals(value))
                return null;
            return value.ToString();
        }
        /// <summary>
        /// When true, ordinary updates in ImportDataSet pass false for the company-mask argument;
        /// selective updates always pass true.
        /// </summary>
        public bool SkipCompanyMaskUpdate
        {
            get; set;
        }

        /// <summary>
        /// Returns one projection per file table, filled with database rows tied to the file's
        /// rows. These are found by key lookups on the top-level tables and then by following links
        /// outward. With onlyMainTable, only the root table is looked up, the overwrite target
        /// comes first, and no duplicate check or traversal runs.
        /// </summary>
        public Dictionary<string, PxDataProjection> CollectExistingRecords(int targetCompany, bool onlyMainTable = false)
        {
            Dictionary<string, PxDataProjection> existingRecords = new Dictionary<string, PxDataProjection>(StringComparer.OrdinalIgnoreCase);
            foreach (TableHeader header in dataFromFile.Schema.Where(x => !onlyMainTable || String.Equals(x.Name, Relations.RootTable, StringComparison.OrdinalIgnoreCase)))
            {
                // Each projection starts empty with the table's key projection columns.
                PxDataTable table = new PxDataTable(header, null);
                HashSet<string> columns = foreignKeyProjections[header.Name];
                var p = table.MakeProjection(columns);
                // The index is turned on while rows are gathered and turned off again before the
                // result is returned.
                p.UseIndex = true;
                existingRecords.Add(header.Name, p);
            }
            var rootTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var child in xmlLayout.Root.Children.Where(x => !onlyMainTable || String.Equals(x.Name, Relations.RootTable, StringComparison.OrdinalIgnoreCase)))
            {
                rootTables.Add(child.Name);
            }
            
            var traveredTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Note rows referenced anywhere in the file are fetched in one lookup up front, so
            // link following can later drop note keys already found.
            if (OptimizeCollectTraversal)
            {
                PrecollectNoteRowsFromLinks(targetCompany, existingRecords);
            }
            // Each root table is looked up by its own keys, then its links are followed; the
            // visited set is shared across all roots.
            foreach (var tableName in rootTables)
            {
                var rootProjOnlyKeys = dataFromFile.GetTable(tableName).MakeProjection(foreignKeyProjections[tableName]);
                var rootRows = collectRowsExistingInDb(targetCompany, rootProjOnlyKeys);
                // Only the single-table mode reorders rows, because only there does the first row
                // mark the overwrite target.
                var orderedRows = onlyMainTable ? OrderOverwriteTargetFirst(rootRows) : rootRows.Rows;
                existingRecords[tableName].AddRows(orderedRows);
                // In single-table mode the method stops after the root table, so duplicates are
                // neither checked nor reported.
                if (onlyMainTable)
                    break;
                // Root tables are checked against both file and database rows; other tables are
                // checked below against file rows only.
                checkDuplicates(dataFromFile.GetTable(tableName), rootRows);
                traveredTables.Add(tableName);
                collectExistingRows(rootRows, targetCompany, existingRecords, traveredTables, 0);
            }
            if (!onlyMainTable)
            {
                foreach (var unchecked_dups in dataFromFile.Where(x => !rootTables.Contains(x.Name)))
                {
                    checkDuplicates(unchecked_dups);
                }
                // The callback gets every table's duplicates in one call after all tables are
                // checked.
                if (_duplicateRows.Any() && onDuplicateRows != null)
                    onDuplicateRows(_duplicateRows);
            }


            foreach (var projection in existingRecords.Values)
            {
                projection.UseIndex = false;
            }
            return existingRecords;
        }
		
        /// <summary>
        /// Follows each usable link from the rows in fkProjection and fetches the linked database
        /// rows. It merges them into existingData and recurses on them up to MAX_DEPTH. The visited
        /// set ensures that each table's own file rows are looked up once.
        /// </summary>
        private void collectExistingRows(
            PxDataRows fkProjection,
            int targetCompany,
            Dictionary<string, PxDataProjection> existingData,
            HashSet<string> selfIntersectionFound,
            int depth
            )
        {
            string nodeName = fkProjection.Name;
            foreach (LinkAndItsDirection d in Relations.GetAllLinksDirectedFrom(nodeName, false))
            {
                // Only links allowed for in-memory comparison against the XML are followed.
                if (d.Link.CanFollowLink(d.Direction, TraversingTask.CompareAgainstXmlInMemory))
                {
                    string otherTableName = d.Link.GetTableNameFor(d.Direction.Destination());
                    // Rows found for the linked table are gathered here first and merged into
                    // existingData at the end.
                    PxDataProjection existingRecordsFk = new PxDataTable(point.Schema.GetTable(otherTableName), null).MakeProjection(foreignKeyProjections[otherTableName]);
                    if (fkProjection.Rows.Any())
                    {
                        // Link keys are the current rows projected onto the link's origin columns.
                        PxDataProjection uniqueLinkFile = fkProjection.MakeProjection(d.Link.GetColumnNamesFor(d.Direction.Origin()));
                        // Drops link keys that contain empties, repeat, or already match collected
                        // rows on the destination columns; when none remain, this link is skipped
                        // entirely.
                        if (OptimizeCollectTraversal)
                        {
                            uniqueLinkFile = GetMissingCompleteLinkKeys(
                                uniqueLinkFile,
                                existingData[otherTableName],
                                d.Link.GetColumnNamesFor(d.Direction.Destination()));

                            if (!uniqueLinkFile.Rows.Any())
                                continue;
                        }
                        // The parents flag defaults to true when the link leaves IncludeParents
                        // unset.
                        var companyRestr = getCompanyRestriction(targetCompany, otherTableName, d.Link.IncludeParents ?? true);
                        var joinCondition = d.Link.GetJoinToFollowLink(d.Direction, inXmlAlias, inDbAlias);
                        int exp = 0;
                        // Keys are sent in parts of 1000 rows, each joined to the linked table
                        // under the company restriction.
                        foreach (var itemsPart in uniqueLinkFile.SplitIntoParts(1000))
                        {
                            YaqlTableQuery expandQuery = DataLoaderBase.queryExistingRowsForRelation(itemsPart, joinCondition, otherTableName);
                            expandQuery.Condition = companyRestr;
                            expandQuery.Columns.AddRange(existingRecordsFk.Columns.Select(c => new YaqlScalarAlilased(Yaql.column(c.Name, inDbAlias))));
                            var moreRows = point.selectTable(expandQuery, existingRecordsFk.Columns).ToList();
                            existingRecordsFk.AddRowsSkipDuplicates(moreRows);
                            exp++;
                        }
                            
                    }
                    // The first time a table is reached, its own file rows are also looked up by
                    // key, so rows tied to the file directly and not through this link are still
                    // found.
                    if (!selfIntersectionFound.Contains(otherTableName))
                    {
                        PxDataProjection selfInsersecion = collectRowsExistingInDb(targetCompany, dataFromFile.GetTable(otherTableName).MakeProjection(foreignKeyProjections[otherTableName]));
                        existingRecordsFk.AddRows(selfInsersecion.Rows);
                        selfIntersectionFound.Add(otherTableName);
                    }
                    else if (!fkProjection.Rows.Any())
                    {
                        // A table already visited and reached from no rows has nothing new, so
                        // neither the merge nor the recursion runs.
                        continue;
                    }

                    // Recursion continues from every row fetched here, even for a table visited
                    // before, so cyclic links are cut off only by MAX_DEPTH.
                    existingData[otherTableName].AddRowsSkipDuplicates(existingRecordsFk.Rows);
                    if (depth < MAX_DEPTH)
                    {
                        collectExistingRows(existingRecordsFk, targetCompany, existingData, selfIntersectionFound, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the distinct non-empty note ids referenced through every note link in the file
        /// and fetches the matching Note rows in one keyed lookup. It returns early when there is
        /// no Note projection or no NoteID column.
        /// </summary>
        private void PrecollectNoteRowsFromLinks(int targetCompany, Dictionary<string, PxDataProjection> existingRecords)
        {
            if (!existingRecords.TryGetValue("Note", out PxDataProjection existingNotes))
                return;

            var noteKeyProjection = new PxDataTable(point.Schema.GetTable("Note"), null).MakeProjection(foreignKeyProjections["Note"]);
            int noteIdIdx = noteKeyProjection.IndexOfColumn("NoteID");
            if (noteIdIdx < 0)
                return;

            var seenNoteIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (TableLinkNote noteLink in Relations.Links.OfType<TableLinkNote>())
            {
                PxDataTable sourceTable = dataFromFile.GetTable(noteLink.SourceTable);
                if (sourceTable == null)
                    continue;

                // A note link must have exactly one source column; Single throws otherwise.
                string refColumn = noteLink.GetColumnNamesFor(LinkSide.Source).Single();
                int refColumnIdx = sourceTable.IndexOfColumn(refColumn);
                if (refColumnIdx < 0)
                    continue;

                foreach (object[] row in sourceTable.Rows)
                {
                    object noteIdObj = row[refColumnIdx];
                    if (noteIdObj == null || DBNull.Value.Equals(noteIdObj))
                        continue;

                    // Ids are deduplicated by their ordinal ToString text across all note links.
                    string noteIdStr = noteIdObj.ToString();
                    if (!seenNoteIds.Add(noteIdStr))
                        continue;

                    // Only NoteID is set in each key row before the lookup.
                    object[] noteRow = noteKeyProjection.NewRow(false);
                    noteRow[noteIdIdx] = noteIdObj;
                    noteKeyProjection.AddRow(noteRow);
                }
            }

            if (!noteKeyProjection.Rows.Any())
                return;

            PxDataProjection preCollectedNotes = collectRowsExistingInDb(targetCompany, noteKeyProjection);
            existingNotes.AddRowsSkipDuplicates(preCollectedNotes.Rows);
        }

        /// <summary>
        /// Returns the link keys still worth querying. A row is dropped if any value is null or
        /// DBNull, if its text matches an already collected target row on the destination columns
        /// (matched by position), or if it repeats an earlier row. The input is returned unchanged
        /// when nothing is dropped.
        /// </summary>
        private static PxDataProjection GetMissingCompleteLinkKeys(PxDataProjection projection, PxDataProjection existingRows, IEnumerable<string> existingKeyColumns)
        {
            var allRows = projection.Rows.ToList();
            if (!allRows.Any())
                return projection;
            if (!projection.Columns.Any())
                return projection;

            int[] linkColumnIndices = Enumerable.Range(0, projection.Columns.Count).ToArray();

            HashSet<string> existingTargetProjections = null;
            if (existingRows.Rows.Any())
            {
                // When any destination column is missing from the collected rows, no target filter
                // is built and only empties and repeats are removed.
                int[] existingKeyIndices = existingRows.GetIndicesForProjection(existingKeyColumns);
                if (existingKeyIndices.All(ix => ix >= 0))
                {
                    existingTargetProjections = new HashSet<string>(
                        existingRows.Rows.Select(row =>
                            PxDataRows.RowProjectionToStringStatic(row, existingKeyIndices)),
                        StringComparer.Ordinal);
                }
            }

            var seenLinkProjections = new HashSet<string>(StringComparer.Ordinal);
            var filtered = new List<object[]>();

            foreach (object[] row in allRows)
            {
                if (row.Any(value => value == null || DBNull.Value.Equals(value)))
                    continue;

                string linkProjection = PxDataRows.RowProjectionToStringStatic(row, linkColumnIndices);
                // For example, link rows (1),(1),(2),(null) with collected targets holding 2 leave
                // just (1).
                if (existingTargetProjections != null && existingTargetProjections.Contains(linkProjection))
                    continue;

                if (!seenLinkProjections.Add(linkProjection))
                    continue;

                filtered.Add(row);
            }

            // Rebuilding is skipped when every row survives, so the caller keeps the same
            // projection object.
            if (filtered.Count == allRows.Count)
                return projection;

            var result = new PxDataProjection(projection.Name, linkColumnIndices);
            result.Columns.AddRange(projection.Columns);
            result.AddRows(filtered);
            return result;
        }
        /// <summary>
        /// Fetches the database rows, with the XML projection's columns, whose primary key, or
        /// optionally any other unique index, equals a key of an XML row. It returns an empty
        /// projection with those columns when there are no usable XML keys.
        /// </summary>
        protected PxDataProjection collectRowsExistingInDb(int targetCompany, PxDataRows inXmlFkProjection)
        {
            string tableName = inXmlFkProjection.Name;
            var tableHeader = point.Schema.GetTable(tableName);
            var inDbFkProjection = new PxDataTable(tableHeader, null).MakeProjectionSameAs(inXmlFkProjection);

            if (!inXmlFkProjection.Rows.Any())
                return inDbFkProjection;

            List<IEnumerable<string>> joins = new List<IEnumerable<string>> ();
            // The primary key columns are taken from the projection itself, which has the same
            // columns as the XML projection.
            var pk = inDbFkProjection.GetPrimaryKeyIndices().Select(i => inDbFkProjection.Columns[i].Name).ToArray();
            joins.Add(pk);
            HashSet<string> proj = primaryKeyProjections[tableName];
            List<HashSet<string>> indices;
            // Each unique index becomes an extra join, and its columns are added to the XML
            // projection so the join can read them.
            if(UseUniqueKeysInCollect && uniqueIndicesBesidesPk.TryGetValue(tableName, out indices))
            {
                proj = new HashSet<string>(proj.Union(indices.SelectMany(l => l)), StringComparer.OrdinalIgnoreCase);
                joins.AddRange(indices);
            }
            
            YaqlTable tableToSearch = new YaqlSchemaTable(tableName, inDbAlias);
            PxDataProjection inXmlRows = inXmlFkProjection.MakeProjection(proj);
            // Rows whose key cells still hold unresolved references cannot be looked up and are
            // removed; the others get resolved values.
            clearReferencesFromProjection(inXmlRows);
            if (!inXmlRows.Rows.Any())
                return inDbFkProjection;
            inDbFkProjection.UseIndex = true;
            // Each part of up to 1000 XML rows runs one query per key set; for a table with key ID
            // and unique Code, that is two queries per part.
            foreach (var itemsPart in inXmlRows.SplitIntoParts(1000))
            {
                foreach (var pkCols in joins)
                {
                    YaqlCondition toAndIn = Yaql.and(pkCols.Select((cn) =>
                        Yaql.eq(Yaql.column(cn, inXmlAlias), Yaql.column(cn, inDbAlias))));

                    // An inner join of the XML rows to the table on every column of the key set,
                    // under the company restriction with parents included.
                    var joincond = Yaql.innerJoin(tableToSearch, Yaql.and(toAndIn, getCompanyRestriction(targetCompany, tableName, true)));
                    YaqlTableQuery expandQuery = new YaqlTableQuery(new YaqlTableOfDataRows(itemsPart) { Alias = inXmlAlias },
                        new List<YaqlJoin> { joincond }, null);
                    expandQuery.Columns.AddRange(inXmlFkProjection.Columns.Select(c => new YaqlScalarAlilased(Yaql.column(c.Name, inDbAlias))));
                    if (OrderCollectLookupResults)
                    {
                        expandQuery.OrderBy.AddRange(pk.Select(cn =>
                            new YaqlOrderByScalar()
                            {
                                Scalar = Yaql.column(cn, inDbAlias),
                                IsAsc = true
                            }));
                    }
                    var moreRows = point.selectTable(expandQuery, inXmlFkProjection.Columns, new SqlGenerationOptions(null) { ParenthesisAroundQuery = false }).ToList();
                    // Rows found through several key sets are merged with AddRowsSkipDuplicates.
                    inDbFkProjection.AddRowsSkipDuplicates(moreRows);
                }
            }
            inDbFkProjection.UseIndex = false;
            return inDbFkProjection;
        }

        /// <summary>
        /// Finds rows sharing a unique key inside the file, and database rows that collide with
        /// file rows across keys. The findings go into _duplicateRows under the table name.
        /// </summary>
        private void checkDuplicates(PxDataTable xmlData, PxDataProjection dbData = null)
        {
            // && binds tighter than ||: it returns when there is no callback, or when a database
            // set is given and both sides have fewer than two rows.
            if (xmlData.Rows.Count() < 2
                && dbData != null && dbData.Rows.Count() < 2
                || onDuplicateRows == null)
                return;

            var tableName = xmlData.Name;
            // Getting Primary Key and indices; then transforming to enumerator
            var keyColumns = GetUniqueKeys(tableName);
            var columns = GetUniqueColumns(tableName);

            var xmlProj = xmlData.MakeProjection(columns);
            var dbProj = dbData?.MakeProjection(columns);

            // One dictionary per unique key, comparing rows only at that key's column positions
            // and mapping each key to the index of the first XML row that has it.
            var uniqueIndices = keyColumns
                .Select(x => new PxEqualityComparer(xmlProj.GetIndicesForProjection(x)))
                .Select(x => new Dictionary<object[], int>(x))
                .ToArray();

            var duplicates = new HashSet<string>();

            // First check XML
            var xmlRows = xmlProj.Rows.ToList();
            for (int i = 0; i < xmlRows.Count; ++i)
            {
                var row = xmlRows[i];
                var isDup = false;
                foreach (var d in uniqueIndices)
                {
                    int prevIndex;
                    // A row is reported together with the earlier row at the first key they share;
                    // after that it is still registered under its other keys that are still free.
                    if (!isDup && d.TryGetValue(row, out prevIndex))
                    {
                        duplicates.Add(_xmlRowPrefix + RowToString(xmlProj.Columns, xmlRows[prevIndex]));
                        duplicates.Add(_xmlRowPrefix + RowToString(xmlProj.Columns, row));
                        isDup = true;
                    }
                    else if (!d.ContainsKey(row))
                    {
                        // Only the first row holding a key value is kept, so later matches point
                        // back to it.
                        d.Add(row, i);
                    }
                }
            }

            // When only the primary key set exists or no database rows were given, only the file
            // check runs.
            if (dbProj == null || keyColumns.Count() == 1)
            {
                // We have nothing more to check, or nothing else to check with.
                if (duplicates.Any())
                {
                    _duplicateRows.Add(tableName, new HashSet<string>(duplicates));
                }

                return;
            }

            // If we have gotten here, we can check the XML against the DBData
            var dbRows = dbProj.Rows.ToList();
            // Maps an XML row index to the first database row that matched it.
            var seenDBRows = new Dictionary<int, int>();
            for (int i = 0; i < dbRows.Count; ++i)
            {
                var row = dbRows[i];
                var dup = false;
                var toMatch = -1;
                foreach (var d in uniqueIndices)
                {
                    int index;
                    if (d.TryGetValue(row, out index))
                    {
                        if (!dup)
                        {
                            dup = true;
                            toMatch = index;

                            int pos;
                            // A second database row matching the same XML row is reported together
                            // with both database rows.
                            if (seenDBRows.TryGetValue(toMatch, out pos))
                            {
                                // What we have now is the original XML, the one we found first in the DB, and the currnet one
                                duplicates.Add(_xmlRowPrefix + RowToString(xmlProj.Columns, xmlRows[toMatch]));
                                duplicates.Add(_dbRowPrefix + RowToString(xmlProj.Columns, dbRows[pos]));
                                duplicates.Add(_dbRowPrefix + RowToString(xmlProj.Columns, row));
                            }
                            else
                            {
                                seenDBRows.Add(toMatch, i);
                            }
                        }
                        else
                        {
                            // One database row that matches different XML rows under different
                            // keys links those rows. For XML rows (ID 1, Code A) and (ID 2, Code
                            // B) and a database row (ID 1, Code B), both XML rows and the database
                            // row are reported.
                            if (toMatch != index)
                            {
                                // What we have now is the original XML, and the two other rows found in the DB
                                duplicates.Add(_xmlRowPrefix + RowToString(xmlProj.Columns, xmlRows[toMatch]));
                                duplicates.Add(_xmlRowPrefix + RowToString(xmlProj.Columns, xmlRows[index]));
                                duplicates.Add(_dbRowPrefix + RowToString(xmlProj.Columns, row));
                            }
                        }
                    }
                }
            }

            if (duplicates.Any())
            {
                _duplicateRows.Add(tableName, new HashSet<string>(duplicates));
            }
        }

        /// <summary>
        /// Formats a row as "Name: value" pairs joined by commas, with null shown as (NULL); for
        /// columns A,B and values 1,null that gives "A: 1, B: (NULL)".
        /// </summary>
        internal static string RowToString(IEnumerable<TableColumn> columns, object[] values)
        {
            var result = columns.Select(x=>x.Name).Zip(values, (col, val) => $"{col}: {val ?? "(NULL)"}");
            return string.Join(", ", result);
        }

        /// <summary>
        /// Resolves key cells that hold references, in place, and removes rows that cannot be
        /// resolved; identity references are left untouched.
        /// </summary>
        private static void clearReferencesFromProjection(PxDataProjection keyColumnsOnly)
        {
            int keyColumnCount = keyColumnsOnly.Columns.Count;
            keyColumnsOnly.RemoveWhere(row =>
            {
                for (int i = 0; i < keyColumnCount; ++i)
                {
                    if (row[i] is PxDataReference r && !(r is PxDataReferenceIdentity))
                    {
                        // A reference that already has its new value is replaced by that value.
                        if (r.IsNewValueAssigned)
                            row[i] = r.GetNewValue();
                        else if (r is PxDataReferenceNoteId)
                        {
                            // A note-id reference without a value gets one generated for that
                            // cell.
                            object value;
                            r.GenerateValueToInsert(out value, null, i);
                            row[i] = value;
                        }
                        else
                            return true;
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Builds per-table plans of row actions. Root tables are decided first, then all other
        /// tables, then the links of forced-root tables are rewritten, then plans are made in
        /// import order. Skipped parent rows are marked for selective update of link columns. The
        /// recordsInDb dictionary passed in is extended in place.
        /// </summary>
        public List<PlannedActionsForTable> ComposeImportScrenario(Dictionary<string, PxDataProjection> recordsInDb, RecordImportMode mode)
        {
            if(recordsInDb == null)
                recordsInDb = new Dictionary<string, PxDataProjection>(StringComparer.OrdinalIgnoreCase);
            List<TableWithDecisions> tables = new List<TableWithDecisions>();
            List<TableWithDecisions> forClone = new List<TableWithDecisions>();
            foreach (PxDataTable fileTable in dataFromFile)
            {
                string name = fileTable.Name;
                forClone.Add(new TableWithDecisions(fileTable));
                PxDataProjection dbData;
                // A file table with no collected rows gets an empty projection, so every file
                // table has a database side.
                if (!recordsInDb.TryGetValue(name, out dbData))
                    recordsInDb.Add(name, dbData = new PxDataTable(point.Schema.GetTable(name), null).MakeProjection(foreignKeyProjections[name]));
                tables.Add(new TableWithDecisions(dbData));
            }
            // The real root plus every table that a link from the root forces to become a root.
            var rootTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Relations.RootTable };
            foreach (LinkAndItsDirection direction in Relations.GetAllLinksDirectedFrom(Relations.RootTable, false))
            {
                var forcedRoot = direction.Link.GetSideForcedToBecomeRoot();
                if (forcedRoot != null)
                    rootTables.Add(direction.Link.GetTableNameFor(forcedRoot.Value));
            }
            OmniDecisionMaker dm = new OmniDecisionMaker(this, mode, forClone, tables);

            // Root tables are decided before the others, so their decisions exist when dependent
            // tables are decided.
            foreach (string tableName in rootTables)
            {
                TableLinkBase forcedRootLink = Relations.GetAllLinksFor(tableName).Where(l => l.GetSideForcedToBecomeRoot()!=null && l.GetTableNameFor(l.GetSideForcedToBecomeRoot().Value).Equals(tableName)).FirstOrDefault();
                // The real root is decided without a forcing link even if one matches it.
                if(tableName.Equals(Relations.RootTable))
                    forcedRootLink = null;

                dm.decideForTable(tableName, forcedRootLink);
            }

            // After the first loop this covers every file table that is not a root, plus any extra
            // tables the caller supplied.
            foreach (string dbTableName in recordsInDb.Keys)
            {
                if(!rootTables.Contains(dbTableName))
                {
                    TableLinkBase link = Relations.GetAllLinksFor(dbTableName).Where(l => l.GetSideForcedToBecomeRoot()!=null && l.GetTableNameFor(l.GetSideForcedToBecomeRoot().Value).Equals(dbTableName,StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    dm.decideForTable(dbTableName, link);
                }
            }

            // For each root table with remapped key values, rows inserted into linked tables get
            // their link column values rewritten.
            foreach (var toFix in dm.KeysWithInconsistentCase)
            {
                string rootTableName = toFix.Key;
                var inconsistentFields = toFix.Value.Keys;

                foreach (TableLinkBase toFixLink in Relations.GetAllLinksFor(rootTableName).Where(l => l.GetSideForcedToBecomeRoot()!=null && l.GetTableNameFor(l.GetSideForcedToBecomeRoot().Value).Equals(rootTableName,StringComparison.OrdinalIgnoreCase)))
                {
                    string tableToFix = toFixLink.GetOtherTableIgnoreCase(rootTableName);
                    TableWithDecisions xmlTableToFix = dm.XmlTables[tableToFix];
                    LinkSide sideChosenAsPrimary = toFixLink.GetSideForcedToBecomeRoot().Value;
                    var chosenPrimaryCols = toFixLink.GetColumnNamesFor(sideChosenAsPrimary).ToList();

                    if (chosenPrimaryCols.Any(x => inconsistentFields.Contains(x)))
                    {
                        foreach (var inconsistentColumn in toFix.Value)
                        {
                            // The linked table's column at the same position as the remapped root
                            // column in the link's column lists.
                            string[] cols = toFixLink.GetColumnNamesFor(sideChosenAsPrimary == LinkSide.Target ? LinkSide.Source : LinkSide.Target).ToArray();
                            string linkColumnName = cols[chosenPrimaryCols.FindIndex(x => x.Equals(inconsistentColumn.Key, StringComparison.OrdinalIgnoreCase))];
                            int idxOfLinkColumn = xmlTableToFix.Data.Columns.FindIndex(x => linkColumnName.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
                            // Only Insert decisions are rewritten, and only string values found in
                            // the map; if the map holds "X1"→"X2", an inserted child with "X1"
                            // gets "X2".
                            foreach (var decision in xmlTableToFix.Desicions.Values)
                            {
                                if (decision.Action == PerRowAction.Insert)
                                {
                                    string oldValue = decision.RowData[idxOfLinkColumn] as string;
                                    string newValue;
                                    if (oldValue != null && inconsistentColumn.Value.TryGetValue(oldValue, out newValue))
                                    {
                                        decision.RowData[idxOfLinkColumn] = newValue;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Tables missing from tableImportOrder get no plan, and the plans keep that order.
            List<PlannedActionsForTable> plannedActions = tableImportOrder.Select(tn => new PlannedActionsForTable(point.Schema.GetTable(tn), dm.DbTables[tn].Desicions, dm.XmlTables[tn].Desicions, dm.DbTables[tn].Data)).ToList();

            foreach (PlannedActionsForTable plan in plannedActions)
            {
                foreach (var dec in plan.XmlRowsDecision)
                {
                    // An inserted child under a skipped parent marks the parent's link columns for
                    // selective update, so ImportDataSet updates just those columns on the parent
                    // row.
                    if (dec.Value.Parent != null && dec.Value.Action == PerRowAction.Insert && dec.Value.Parent.Action == PerRowAction.Skip)
                    {
                        if(dec.Value.Parent.ColumnsForSelectiveUpdate == null)
                            dec.Value.Parent.ColumnsForSelectiveUpdate = new HashSet<string>();
                        // The parent is on the link side opposite the child's table.
                        LinkSide sideOfParent = plan.TableName == dec.Value.ParentLink.GetTableNameFor(LinkSide.Target)? LinkSide.Source : LinkSide.Target;
                        foreach (string column in dec.Value.ParentLink.GetColumnNamesFor(sideOfParent))
                            dec.Value.Parent.ColumnsForSelectiveUpdate.Add(column);
                    }
                }
            }
            return plannedActions;
        }


        /// <summary>
        /// Imports with constraints switched off during the run and a WatchDog entry afterwards.
        /// </summary>
        public Dictionary<string, PerTableReport> ImportDataSet(int targetCompany, List<PlannedActionsForTable> scenario)
        {
            return ImportDataSet(targetCompany, scenario, true, true);
        }

        /// <summary>
        /// Runs a scenario in two passes. First, all Drop rows of all tables are deleted. Then,
        /// table by table, file rows are stamped with company and audit values and updated or
        /// inserted in waves until none remain. Constraints are switched off only when
        /// disableConstraint is set.
        /// </summary>
        public Dictionary<string, PerTableReport> ImportDataSet(int targetCompany, List<PlannedActionsForTable> scenario, bool disableConstraint, bool updateWatchDog = true)
        {
            Dictionary<string, PerTableReport> results = new Dictionary<string, PerTableReport>(StringComparer.OrdinalIgnoreCase);
            List<CommandBase> turnOffConstraints = new List<CommandBase>();
            List<CommandBase> turnOnConstraints = new List<CommandBase>();
            // Commands for each database kind are queued: global switches for two kinds and
            // per-table switches for the third.
            turnOffConstraints.Add(Points.MySql.Commands.CmdSwitchConstraintsGlobal.Off);
            turnOffConstraints.Add(Points.PgSql.Commands.CmdSwitchConstraintsGlobal.Off);
            foreach (PlannedActionsForTable plan in scenario)
            {
                var table = point.Schema.GetTable(plan.Table.Name);
                turnOffConstraints.Add(Points.MsSql.Commands.CmdSwitchConstraintsOnTable.Off_BesidesIndices(table));
                turnOnConstraints.Add(Points.MsSql.Commands.CmdSwitchConstraintsOnTable.On(table));
            }
            turnOnConstraints.Add(Points.MySql.Commands.CmdSwitchConstraintsGlobal.On);
            turnOnConstraints.Add(Points.PgSql.Commands.CmdSwitchConstraintsGlobal.On);

            // The session must use the set date-time format for the commands run here.
            context.RequiredConditions |= Points.SessionState.SetDateTimeFormat;
            if (disableConstraint)
              point.executeCommands(turnOffConstraints, context);

            try
            {
                // Deletes of every table run before any insert or update.
                foreach (PlannedActionsForTable plan in scenario)
                {
                    PerTableReport report = new PerTableReport();
                    results.Add(plan.Table.Name, report);
                    Dictionary<string, PerRowDecision> desicionsForDbRows = plan.DatabaseRowsDecision;
                    PxDataRows dbRows = plan.DbProjection;
                    bool tableHasCompanyMask = point.Schema.GetTable(plan.Table.Name).HasCompanyMask();
                    // Rows to delete are addressed by the projection's primary key columns.
                    string[] dbKeyColumnsExceptCompIdAndMask = dbRows.GetPrimaryKeyIndices().Select(i => dbRows.Columns[i].Name).ToArray();
                    foreach (var toDelete in desicionsForDbRows.Where(e => e.Value.Action == PerRowAction.Drop))
                    {
                        // A row found neither in the target company nor in a parent aborts the
                        // import; the finally block still switches constraints back on.
                        if(!deleteMasked(
                            plan.Table.Name, targetCompany, hierarchy, dbKeyColumnsExceptCompIdAndMask, 
                            dbRows.RowProjection(toDelete.Value.RowData), tableHasCompanyMask))
                            throw new InvalidOperationException("Rows were not found neither in the very company, nor in it's parent. What are you trying to delete?");
                        report.RowsDeleted++;
                    }
                }
                foreach (PlannedActionsForTable plan in scenario)
                {
                    PxDataTable fileRows = dataFromFile.GetTable(plan.Table.Name);
                    // Every file row gets the target company, the default CompanyMask expression
                    // and the audit values before its action runs.
                    var columnsToUpdate = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "CompanyID", targetCompany }, { "CompanyMask", Yaql.@default("CompanyMask") } };
                    FillColumnsUsedByAudit(columnsToUpdate);
                    fileRows.Update(columnsToUpdate, true);

                    PerTableReport report = results[fileRows.Name];
                    Dictionary<string, PerRowDecision> desicionsForFileRows = plan.XmlRowsDecision;
                    bool tableHasCompanyMask = point.Schema.GetTable(fileRows.Name).HasCompanyMask();
                    int[] pkColumnIndices = fileRows.GetPrimaryKeyIndices();
                
                    // Rows are processed in waves: an insert with more than one unassigned
                    // reference waits for the next wave, where its references are counted again.
                    List<KeyValuePair<string, PerRowDecision>> toBeProcessed = new List<KeyValuePair<string, PerRowDecision>>(desicionsForFileRows);
                    while(toBeProcessed.Count>0)
                    {
                        List<KeyValuePair<string, PerRowDecision>> processedLater = new List<KeyValuePair<string, PerRowDecision>>();
                        foreach (var xmlDecision in toBeProcessed)
                        {
                            int valuesToInsert = 0;
                            PerRowAction action = xmlDecision.Value.Action;
                            // Each cell is inspected, and only reference cells matter here.
                            foreach (object refToUpdate in xmlDecision.Value.RowData)
                            {
                                PxDataReference reference = refToUpdate as PxDataReference;
                                if (reference != null)
                                {
                                    PxDataReferenceNoteId refNote = reference as PxDataReferenceNoteId;
                                    if (refNote != null && !refNote.IsNewValueAssigned)
                                    {
                                        // An unassigned note reference gets a value now, so it
                                        // never counts against the row. The value is the old id
                                        // when PreserveMissingNoteIds is set and one was provided,
                                        // and a new sequential Guid otherwise.
                                        refNote.SetValueAssignedByDatabase(PreserveMissingNoteIds && refNote.WasOldValueProvided ? refNote.OldValue : SequentialGuid.Generate());
                                    }
                                    else
                                    {
                                        PXDataReferenceLastUploadRevision lastRevisionRef = reference as PXDataReferenceLastUploadRevision;
                                        // An unassigned last-upload-revision reference turns the
                                        // row into an insert, whatever action was decided.
                                        if (lastRevisionRef != null && !lastRevisionRef.IsNewValueAssigned)
                                        {
                                            action = PerRowAction.Insert;
                                        }
                                        if (!reference.IsNewValueAssigned)
                                        {
                                            valuesToInsert++;
                                            // Every unassigned reference in the row is counted, and
                                            // later references in the row are still examined.
                                        }
                                    }
                                }
                            }
                            // Skip, Update and Insert are acted on; any other action leaves the
                            // row alone.
                            switch (action)
                            {
                                case PerRowAction.Skip:
                                    // A skipped row is written only when the scenario marked
                                    // columns for selective update, and then only those columns.
                                    if (xmlDecision.Value.ColumnsForSelectiveUpdate != null)
                                    {
                                        if (valuesToInsert > 0)
                                            throw new InvalidOperationException("Cannot update table " + plan.Table.Name + ", becuase row contains unassigned links!\r\n" + xmlDecision.Key);
                                        report.RowsUpdated++;
                                        updateMasked(fileRows.Name, targetCompany, hierarchy, tableHasCompanyMask, xmlDecision.Value.RowData, pkColumnIndices, fileRows.Columns, xmlDecision.Value.ColumnsForSelectiveUpdate, true, !xmlDecision.Value.CanUpdateByPrimaryKeyOnly);
                                    }
                                    break;
                                case PerRowAction.Update:
                                    // An update needs every reference resolved; one unassigned
                                    // reference aborts the import.
                                    if (valuesToInsert > 0)
                                        throw new InvalidOperationException("Cannot update table " + plan.Table.Name + ", becuase row contains unassigned links!\r\n" + xmlDecision.Key);
                                    report.RowsUpdated++;
                                    updateMasked(fileRows.Name, targetCompany, hierarchy, tableHasCompanyMask, xmlDecision.Value.RowData, pkColumnIndices, fileRows.Columns, null, !SkipCompanyMaskUpdate, !xmlDecision.Value.CanUpdateByPrimaryKeyOnly);
                                    break;
                                case PerRowAction.Insert:
                                    // Up to one unassigned reference is allowed on insert; a row
                                    // with two waits for the next wave.
                                    if (valuesToInsert > 1)
                                        processedLater.Add(xmlDecision);
                                    else
                                    {
                                        report.RowsInserted++;
                                        insertMasked(fileRows.Name, targetCompany, hierarchy, tableHasCompanyMask, xmlDecision.Value.RowData, pkColumnIndices, fileRows.Columns);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        // A wave that defers every remaining row would repeat forever, so the
                        // import stops instead.
                        if (toBeProcessed.Count == processedLater.Count)
                            throw new InvalidOperationException(string.Format("All remaining {0} rows of table {1} have been delayed until next wave. No rows could be inserted now, it's a deadlock", toBeProcessed.Count, plan.Table.Name));
                        toBeProcessed = processedLater;
                    }
                }
            }
            finally
            {
                // Constraints are turned back on even when an exception above ends the import.
                if (disableConstraint)
                    point.executeCommands(turnOnConstraints, context);
            }
            // The WatchDog entry is written only after a successful run, and only when that table
            // exists.
            if (updateWatchDog && point.Schema.TableExists("WatchDog"))
            {
                point.executeCommands(ValrirexDbKeeperBase.getCmdInsertWatchDogForTables(targetCompany, scenario.Select(a => a.Table.Name)), context);
            }
            return results;
        }

        /// <summary>
        /// Adds user, UTC time and screen id to the first three created and last-modified columns,
        /// with one timestamp for both kinds and for all rows of the call.
        /// </summary>
        private void FillColumnsUsedByAudit(Dictionary<string, object> columnsToUpdate)
        {
            Guid userId = CurrentUserId.GetValueOrDefault(ValrirexDb.AdminGuid);
            DateTime UTCnow = DateTime.UtcNow;
            string screenId = ScreenId ?? "SM209900";
            // Indexes 0, 1 and 2 of both audit lists are used as user, time and screen columns.
            columnsToUpdate.Add(ValrirexDb.CreatedColumns[0], userId);
            columnsToUpdate.Add(ValrirexDb.LastModifiedColumns[0], userId);
            columnsToUpdate.Add(ValrirexDb.CreatedColumns[1], UTCnow);
            columnsToUpdate.Add(ValrirexDb.LastModifiedColumns[1], UTCnow);
            columnsToUpdate.Add(ValrirexDb.CreatedColumns[2], screenId);
            columnsToUpdate.Add(ValrirexDb.LastModifiedColumns[2], screenId);
        }

        /// <summary>
        /// Queues delete (and mask update) commands and runs them together in one executeCommands
        /// call at the end. Without keys, it clears each file table for the target company. With
        /// keys, it deletes through key joins per projection.
        /// </summary>
        public void ClearTargetTables(int targetCompany, IEnumerable<PxDataProjection> keysOfDataToClear = null)
        {

            List<CommandBase> commands = new List<CommandBase>();
            // With no CompanyID column, the condition is true, so the whole table is deleted.
            if (keysOfDataToClear == null)
            {
                foreach (string tn in dataFromFile.Select(table => table.Name))
                {
                    TableHeader table = dataFromFile.GetTable(tn).Header;
                    var companyRestricion = table.HasCompanyId()
                        ? Yaql.eq(Yaql.column("CompanyID"),targetCompany)
                        : Yaql.trueCondition
                        ;
                    commands.Add(new CmdDelete(new YaqlSchemaTable(tn, inXmlAlias), null) { Condition = companyRestricion }); //delete all related data of first level tables on target company
                    // For a table with both company columns, rows of parent companies readable by
                    // the target get the target's read-write bits removed from their CompanyMask.
                    if (table.HasCompanyId() && table.HasCompanyMask())
                        commands.Add(new CmdUpdate(tn)  //also update first level tables on parent companies
                        {
                            AssignValues = { { "CompanyMask", YaqlCompanyMask.sub(targetCompany, ValrirexDb.MASK_READWRITE) } },
                            Condition = Yaql.and(Yaql.isIn(
                                                                    Yaql.column("CompanyID"),
                                                                    CompanyHeader.getParentsChain(targetCompany, hierarchy)),
                                                     Yaql.eq(YaqlCompanyMask.test(targetCompany, ValrirexDb.MASK_READ), 1)) });
                }
            }
            else
            {
                // Each projection's table is inner-joined to itself on every primary key column,
                // restricted by company.
                foreach (PxDataProjection firstLevelData in keysOfDataToClear)
                {

                    YaqlCondition companyRestricion = getCompanyRestriction(targetCompany, firstLevelData.Name, true);
                    YaqlCondition joinByKeys = Yaql.and(primaryKeyProjections[firstLevelData.Name].Select((cn) => Yaql.eq(Yaql.column(cn, inXmlAlias), Yaql.column(cn, inDbAlias))));
                    YaqlTable tableToSearch = new YaqlSchemaTable(firstLevelData.Name, inDbAlias);
                    var joincond = Yaql.innerJoin(tableToSearch, Yaql.and(joinByKeys, companyRestricion));

                    commands.Add(new CmdDelete(new YaqlSchemaTable(firstLevelData.Name, inXmlAlias), new List<YaqlJoin> { joincond }));
                    // Masked tables get a second delete under the restriction built by
                    // Yaql.companyIdEq with the hierarchy.
                    if (point.Schema.GetTable(firstLevelData.Name).HasCompanyMask())
                    {
                        companyRestricion = Yaql.companyIdEq(targetCompany, hierarchy, true, inDbAlias);
                        joincond = Yaql.innerJoin(tableToSearch, Yaql.and(joinByKeys, companyRestricion));

                        commands.Add(new CmdDelete(new YaqlSchemaTable(firstLevelData.Name, inXmlAlias), new List<YaqlJoin> { joincond }));
                    }
                }
            }
            // Nothing runs before this point, so a failure while building commands leaves the
            // database unchanged.
            point.executeCommands(commands, context);
        }
    }
}
