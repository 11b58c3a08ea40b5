/*
 * Pulls a root table's rows, and then the rows of related tables found by following template links
 * outward, into a PxDataSet. It also uses those extractions to clone or reset a company's data.
 * The constructor resolves the template's table list and root table against the point's schema.
 * Extract and ExtractSelected read root rows under a company restriction and hand them to
 * readLinkedTables, which recursively queries each linked destination table in batches.
 * CloneFromParent and ResetToDefault run ExtractSelected and pass each extracted row to the base
 * class's cloneMasked or resetMasked, while HaveDiff compares two extracted sets position by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Model.ImportExport
{
    public class DataDownloader : DataLoaderBase
    {
        /// <summary>
        /// Table whose rows start every extraction; it can come straight from the schema even when
        /// it is not among selectedTables.
        /// </summary>
        private readonly TableHeader RootTable;

        /// <summary>
        /// Template tables that the schema resolves, in template order; names GetTable returns null
        /// for are dropped.
        /// </summary>
        private readonly List<TableHeader> selectedTables;

        /// <summary>
        /// Highest depth readLinkedTables still processes; with the root at depth 0, depths 0
        /// through 10 give at most eleven levels of link following.
        /// </summary>
        public const int MAX_DEPTH = 10;

        public DataDownloader(PointDbmsBase point, ExportTemplate relations) : base(point, relations)
        {
            selectedTables = relations.Tables.Select(point.Schema.GetTable).Where(t => t != null).ToList();

            // The root is first matched by case-insensitive name among the selected headers, so a
            // selected header is preferred over a fresh schema lookup.
            RootTable = selectedTables.FirstOrDefault(t => t.Name.Equals(relations.RootTable, StringComparison.OrdinalIgnoreCase));
            if (RootTable == null)
            {
                RootTable = point.Schema.GetTable(relations.RootTable);
            }
        }

        public void CloneFromParent(int companyId, YaqlCondition restriction)
        {
            // ignoreMutable is passed as true to the link lookup; each row found is then handed to
            // cloneMasked with the table's primary-key column indices and whether its schema table
            // has a company mask.
            foreach (var t in ExtractSelected(companyId, restriction, true))
            {
                bool masked = point.Schema.GetTable(t.Name).HasCompanyMask();
                int[] pkInd = t.GetPrimaryKeyIndices();
                foreach (var row in t.Rows)
                {
                    cloneMasked(t.Name, companyId, hierarchy, pkInd, row, masked, t.Columns);
                }
            }
        }

        public PxDataSet ResetToDefault(int companyId, YaqlCondition restriction)
        {
            // The company's own rows come first; when the hierarchy yields a parent, the parent's
            // extraction under the same restriction is merged table by table into this set.
            PxDataSet res = ExtractSelected(companyId, restriction);

            int? parentCompanyId = CompanyHeader.getParent(companyId, hierarchy);
            if (parentCompanyId.HasValue)
            {
                var parentData = ExtractSelected(parentCompanyId.Value, restriction);
                foreach (var tbl in parentData)
                {
                    res.Merge(tbl);
                }
            }

            foreach (var t in res)
            {
                bool masked = point.Schema.GetTable(t.Name).HasCompanyMask();

                // resetMasked receives primary-key column names rather than indices, together with
                // the row's projection.
                string[] keys = t.GetPrimaryKeyIndices().Select(i => t.Columns[i].Name).ToArray();

                foreach (var row in t.Rows)
                {
                    resetMasked(t.Name, companyId, hierarchy, keys, t.RowProjection(row), masked);
                }
            }

            // The returned set holds the combined own and parent rows that were passed to
            // resetMasked.
            return res;
        }

        public PxDataSet Extract(int? companyId, YaqlCondition restriction = null)
        {
            // Unlike ExtractSelected, the set starts from the point's schema before the selected
            // headers are added, and linked queries do not force parent rows.
            var result = PxDataSet.FromSchema(point.Schema);

            var rootTable = result.GetTable(RootTable.Name);

            // Root rows must satisfy the caller's restriction AND-ed with the company restriction
            // for the root table, which always includes parents here.
            rootTable.AddRows(point.GetTable(RootTable.Name, System.IO.FileMode.Open).ReadRows(Yaql.and(restriction, getCompanyRestriction(companyId, RootTable.Name, true))));

            foreach (var tbl in selectedTables)
            {
                result.Add(new PxDataTable(tbl));
            }

            // forceParentInclude is false, so each link's own IncludeParents setting decides
            // whether parent-company rows are read.
            readLinkedTables(result, rootTable, rootTable.Rows, 0, companyId, false);

            return result;
        }

        public PxDataSet ExtractSelected(int? companyId, YaqlCondition restriction = null, bool ignoreMutable = false)
        {
            // Only template tables are present, so links whose destination table is not selected
            // find no table in readLinkedTables and are skipped.
            var result = new PxDataSet();

            foreach (var tbl in selectedTables)
            {
                result.Add(new PxDataTable(tbl));
            }

            var rootTable = result.GetTable(RootTable.Name);

            rootTable.AddRows(point.GetTable(RootTable.Name, System.IO.FileMode.Open).ReadRows(Yaql.and(restriction, getCompanyRestriction(companyId, RootTable.Name, true))));

            // Parent rows are forced into every linked query, and ignoreMutable is passed on to
            // the link lookup.
            readLinkedTables(result, rootTable, rootTable.Rows, 0, companyId, true, ignoreMutable);

            return result;
        }

        public static bool HaveDiff(PxDataSet left, PxDataSet right)
        {
            // Columns left out of the comparison: company id, timestamp, mask and note columns,
            // plus every created and last-modified audit column.
            HashSet<string> ignoredColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { nameof(TableHeader.CompanyID), nameof(TableHeader.tstamp), "CompanyMask", "NoteID" };
            // LastModifiedColumns is read with the same index as CreatedColumns, so it needs at
            // least as many entries.
            for (int i = 0; i < ValrirexDb.CreatedColumns.Length; i++)
            {
                ignoredColumnNames.Add(ValrirexDb.CreatedColumns[i]);
                ignoredColumnNames.Add(ValrirexDb.LastModifiedColumns[i]);
            }

            // Tables are paired by position; Zip stops at the shorter set, so trailing extra
            // tables are never compared, and any row-count difference in a pair counts as a
            // difference.
            foreach ((PxDataTable leftTable, PxDataTable rightTable) in left.Zip(right, Tuple.Create))
            {
                if (leftTable.Rows.Count() != rightTable.Rows.Count())
                {
                    return true;
                }
                // Rows are paired by position too, so the same rows in a different order report a
                // difference.
                foreach ((object[] leftRow, object[] rightRow) in leftTable.Rows.Zip(rightTable.Rows, Tuple.Create))
                {
                    var leftString = leftTable.RowProjectionToString(leftRow);
                    var rightString = leftTable.RowProjectionToString(rightRow);
                    for (int i = 0; i < leftRow.Count(); i++)
                    {
                        var col = leftTable.Header.Columns[i];
                        if (!ignoredColumnNames.Contains(col.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            // A column whose name starts with Company is skipped when the rest of
                            // its name is another column of the table; for example,
                            // CompanyDescription is skipped if Description exists.
                            if (col.Name.IndexOf(nameof(PxTableExtensions.Company)) == 0)
                            {
                                var baseColumnName = col.Name.Substring(nameof(PxTableExtensions.Company).Length);
                                if (leftTable.Header.getColumnByName(baseColumnName) != null)
                                {
                                    continue;
                                }
                            }
                            if (!IsEquals(leftRow[i], rightRow[i]))
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Two IStructuralEquatable values, such as arrays, compare element by element, so byte
        /// arrays with equal contents are equal; anything else goes through object.Equals, which
        /// also treats two nulls as equal.
        /// </summary>
        private static bool IsEquals(object l, object r)
        {
            var left = l as System.Collections.IStructuralEquatable;
            var right = r as System.Collections.IStructuralEquatable;
            if (left != null && right != null)
            {
                return left.Equals(right, System.Collections.Generic.EqualityComparer<object>.Default);
            }
            else
            {
                return object.Equals(l, r);
            }
        }

        /// <summary>
        /// Follows every link leaving pxTable, loads the destination rows matching the given source
        /// rows and recurses from the fetched rows with depth + 1. Links that CanFollowLink rejects
        /// and destinations missing from result are skipped.
        /// </summary>
        private void readLinkedTables(PxDataSet result, PxDataTable pxTable, IEnumerable<object[]> rows, int depth, int? companyId, bool forceParentInclude = false, bool ignoreMutable = false)
        {
            //fkLimit exist place for infinite self referenced FK
            if (depth > MAX_DEPTH) return;

            //select from the all tables that linked to the source table
            foreach (var linkAndDirect in Relations.GetAllLinksDirectedFrom(pxTable.Name, ignoreMutable))
            {
                var link = linkAndDirect.Link;
                var dir = linkAndDirect.Direction;

                if (!link.CanFollowLink(dir, TraversingTask.ExistingDataCollection)) continue;

                {
                    var nameTable = link.GetTableNameFor(dir.Destination());

                    var DestTable = result.GetTable(nameTable);
                    if (DestTable != null)
                    {
                        var destHeader = DestTable;
                        var destPkInd = destHeader.GetPrimaryKeyIndices();
                        var destColumnsDef = destHeader.Columns.ToArray();
                        var orderBuilder = new List<YaqlOrderByScalar>();
                        // Child queries are ordered by the destination's primary-key columns, in
                        // key order.
                        for (int i = 0; i < destPkInd.Length; i++)
                        {
                            orderBuilder.Add(new YaqlOrderByScalar() { Scalar = Yaql.column(destColumnsDef[destPkInd[i]].Name) });
                        }

                        // Projects the source rows onto the link's origin columns and drops those
                        // GetRowsExceptJoinedIntoOtherTable reports as already joined into the
                        // destination table.
                        var rowsToProcess = link.MakeProjectionOf(pxTable, rows, dir.Origin()).GetRowsExceptJoinedIntoOtherTable(link.GetColumnNamesFor(dir.Destination()), DestTable);

                        if (rowsToProcess.Rows.Any())
                        {
                            var joins = link.GetJoinToFollowLink(dir, inXmlAlias, inDbAlias);
                            var childRows = new List<object[]>();
                            // Key rows are queried in parts of up to 1000, one query per part; for
                            // example, 2500 rows give parts of 1000, 1000 and 500.
                            foreach (var part in rowsToProcess.SplitIntoParts(1000))
                            {
                                var selectChildrenQuery = queryExistingRowsForRelation(part, joins, DestTable.Name);
                                // The company restriction becomes the query condition;
                                // parent-company rows are included when the link's IncludeParents
                                // is true or unset, or when forceParentInclude is set.
                                selectChildrenQuery.Condition = getCompanyRestriction(companyId, DestTable.Name, (link.IncludeParents ?? true) || forceParentInclude);
                                selectChildrenQuery.Columns.Add(new YaqlScalarAlilased(Yaql.columnWildCard(inDbAlias)));
                                selectChildrenQuery.OrderBy.AddRange(orderBuilder);
                                childRows.AddRange(point.selectTable(selectChildrenQuery, DestTable.Columns, new SqlGenerationOptions { ParenthesisAroundQuery = false }));
                            }

                            if (childRows.Count > 0)
                            {
                                // The next level starts from the full childRows list, exactly as
                                // fetched.
                                DestTable.AddRowsSkipDuplicates(childRows);

                                readLinkedTables(result, DestTable, childRows, depth + 1, companyId, forceParentInclude, ignoreMutable);
                            }
                        }
                    }
                }
            }
        }
    }
}
