/*
 * Decides, for each row of a table pair, what an import from XML into a database should do with
 * it, and follows table links so that child rows inherit their parent's action. decideForTable
 * runs a DB pass and then an XML pass through the recursive processTable. Both passes share the
 * Desicions dictionaries of each table pair, so the XML pass reads the decisions, actions and
 * identity values that the DB pass left on its rows. Rows are matched with their counterpart
 * through OnDemandIndexSet, which caches hash indices per column projection. A cached index is
 * rebuilt when the row set changes and is dropped when its columns receive new values. Key values
 * that match only when case is ignored are collected into KeysWithInconsistentCase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Model.ImportExport
{
    /// <summary>
    /// Built once with both sides' tables; decideForTable is then called per root table, and
    /// decisions accumulate in each TableWithDecisions.
    /// </summary>
    public class OmniDecisionMaker
    {
        /// <summary>
        /// Supplies Relations, the link graph that is followed after each table pass.
        /// </summary>
        private readonly DataLoaderBase Host;
        /// <summary>
        /// Passed to PerRowDecision.whatToDoWith whenever a row's action is not fixed by its
        /// parent.
        /// </summary>
        private readonly RecordImportMode Mode;
        /// <summary>
        /// Keyed by table name ignoring case; two names that differ only in case make ToDictionary
        /// in the constructor throw.
        /// </summary>
        public readonly Dictionary<string, TableWithDecisions> DbTables;
        public readonly Dictionary<string, TableWithDecisions> XmlTables;

        /// <summary>
        /// Maps table name to column name to XML key value to DB key value, and is filled in the
        /// XML pass. Only the inner two levels ignore case; the table level uses the default
        /// comparer.
        /// </summary>
        internal readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>>
            KeysWithInconsistentCase = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        public OmniDecisionMaker(DataLoaderBase host, RecordImportMode mode,
            IEnumerable<TableWithDecisions> xmlTables,
            IEnumerable<TableWithDecisions> dbTables)
        {
            Host         = host;
            Mode         = mode;
            DbTables  = dbTables.ToDictionary(k => k.Data.Name, k => k, StringComparer.OrdinalIgnoreCase);
            XmlTables = xmlTables.ToDictionary(k => k.Data.Name, k => k, StringComparer.OrdinalIgnoreCase);

            // Every XML table needs a DB table of the same name, ignoring case, or the indexer
            // throws KeyNotFoundException. DB tables without an XML partner get no match positions
            // here.
            foreach (var xmlTable in XmlTables)
                GenerateUniqIndexPositions(xmlTable, DbTables[xmlTable.Key]);
        }

        /// <summary>
        /// Builds a pair of position arrays for every unique or primary-key index in the XML table
        /// header, leaving out any CompanyID column. Each table's IndicesToMatchWithCounterpart
        /// ends up holding positions in the other table: the XML table gets DB positions and the DB
        /// table gets XML positions. This is the shape FindRowsMatching expects in processTable.
        /// Both tables receive the same MatchIndexIsPrimaryKey flags, in the same order as the
        /// sets.
        /// </summary>
        private static void GenerateUniqIndexPositions(KeyValuePair<string, TableWithDecisions> xmlTable, TableWithDecisions dbTable)
        {
            //less indices does not mean less speed, some additional info may help while dealing with inconsistent case problem (when two different db or xml rows refer to the same record, eg Role ID ASC and Role Id ASC)
            var indiceSets = new List<Tuple<int[], int[]>>();
            var indexIsPrimaryKey = new List<bool>();

            // The as-cast yields null when Data is not a PxDataTable, and the Header access then
            // throws NullReferenceException.
            foreach (var index in (xmlTable.Value.Data as PxDataTable).Header.Indices.Where(ix => ix.IsUnique || ix.IsPrimaryKey))
            {
                var companyColIndex = index.Columns.FindIndex(c => c.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase));
                var indexDegree = index.Columns.Count;
                // Example: an index on (CompanyID, RoleID, Name) gives companyColIndex 0,
                // indexDegree 3 and arrays of length 2.
                var tableNDegree = companyColIndex >= 0 ? indexDegree - 1 : indexDegree;
                var xmlTableIndicesToMatch = new int[tableNDegree];
                var dbTableIndicesToMatch = new int[tableNDegree];
                for (int i = 0; i < indexDegree; i++) //for each column of this index
                {
                    if (i == companyColIndex) continue;

                    var colName = index.Columns[i].Name;
                    // Moves later columns down to fill the skipped CompanyID slot, so in the
                    // example i = 1 becomes k = 0 and i = 2 becomes k = 1. With no CompanyID
                    // column (-1), k equals i.
                    var k = i > companyColIndex && companyColIndex >= 0 ? i - 1 : i;
                    dbTableIndicesToMatch[k] = xmlTable.Value.Data.IndexOfColumn(colName);
                    xmlTableIndicesToMatch[k] = dbTable.Data.IndexOfColumn(colName);
                }
                // The order of the sets follows the header's index order and decides which match
                // processTable tries first.
                indiceSets.Add(Tuple.Create(xmlTableIndicesToMatch, dbTableIndicesToMatch));
                indexIsPrimaryKey.Add(index.IsPrimaryKey);
            }

            xmlTable.Value.IndicesToMatchWithCounterpart = indiceSets.Select(ix => ix.Item1).ToArray();
            dbTable.IndicesToMatchWithCounterpart        = indiceSets.Select(ix => ix.Item2).ToArray();
            xmlTable.Value.MatchIndexIsPrimaryKey = indexIsPrimaryKey.ToArray();
            dbTable.MatchIndexIsPrimaryKey        = indexIsPrimaryKey.ToArray();
        }

        /// <summary>
        /// Decides actions for one root table and, through links, for every table reachable from
        /// it. The DB pass must run first. It records Update or Skip decisions on XML rows and
        /// copies DB identity values onto skipped XML rows. Its decisions are what the XML pass
        /// finds in counterpart.Desicions.
        /// </summary>
        public void decideForTable(string tableName, TableLinkBase dominantLink = null)
        {
            // Yields a null parent up to Int32.MaxValue times, so Zip in processTable pairs every
            // root row with null.
            var passThroughParents = new NtimesEnumerable<PerRowDecision>{{null, Int32.MaxValue}};

            //Initially we have only one table on (a) db and (b) xml side
            var dbTable = DbTables[tableName];
            var xmlTable = XmlTables[tableName];

            // do DB pass first
            processTable(dbTable.Data.Rows, passThroughParents, tableName, 0, dominantLink, true);

            // then XML pass
            processTable(xmlTable.Data.Rows, passThroughParents, tableName, 0, dominantLink, false);
        }

        /// <summary>
        /// Decides each row of one table on one side, then recurses into linked tables with the
        /// joined child rows; depth counts link hops from the root. rows and parentsActions are
        /// zipped, so the i-th parent belongs to the i-th row and extra entries on either side are
        /// ignored. Returns decisions only for rows handled in this call; rows already visited in
        /// this pass are left out, so their children are not walked again.
        /// </summary>
        private List<PerRowDecision> processTable(
            IEnumerable<object[]> rows,
            IEnumerable<PerRowDecision> parentsActions,
            string tableName, int depth, TableLinkBase relatedLink, 
            bool isDb)
        {
            var tableUnderWork = isDb ? DbTables[tableName] : XmlTables[tableName];
            var counterpart = !isDb ? DbTables[tableName] : XmlTables[tableName];

            // Identity handling happens only in the DB pass. In the XML pass both indices stay -1,
            // so the identity copy below never runs.
            var identityColumnIndex = isDb ? DbTables[tableName].Data.Columns.FindIndex(tc => tc.Identity) : -1;
            // Gives the position of the DB identity column within the XML table, used to hand the
            // database-assigned value to the matching XML row.
            var counterpartIdentityColumnIndex = identityColumnIndex < 0 ? -1 : XmlTables[tableName].Data.IndexOfColumn(DbTables[tableName].Data.Columns[identityColumnIndex].Name);

            var oursDecisionList = new List<PerRowDecision>();
            // Flags columns of this table whose cells got values from the counterpart in this
            // call; indices over these columns are dropped afterwards, here and in linked tables.
            var columnsWithNewValuesAssignedFromCounterpartInThisTablePass = new bool[tableUnderWork.Data.Columns.Count];
            foreach (var rowAndParent in rows.Zip(parentsActions, Tuple.Create))
            {
                var rowDataArray = rowAndParent.Item1;
                var parentGave = rowAndParent.Item2;
                var childMustBe = parentGave == null ? PerRowAction.Update : rowAndParent.Item2.Action;  //parentGave == null only table is root

                // Serves as the row's key in Desicions, so a row reached through several paths
                // maps to one decision.
                var rowKey = tableUnderWork.Data.RowProjectionToString(rowDataArray);
                PerRowDecision existingDecision = null;
                var decisionAlreadyMade = tableUnderWork.Desicions.TryGetValue(rowKey, out existingDecision);

                // For a row visited in this same pass, only a missing parent is filled in and the
                // row is not added to the result. A decision that the other pass created for this
                // row falls to the else branch and is reused there.
                if (decisionAlreadyMade && (existingDecision.VisitedInDbPass & isDb || existingDecision.VisitedInXmlPass && !isDb)) 
                {
                    if (existingDecision.Parent == null)
                        existingDecision.SetParent(parentGave, relatedLink);
                }
                else //new dec made
                {
                    object[] counterpartRowDataArray = null;
                    bool usedPrimaryKey = false;

                    // Tries the match sets in header order and stops at the first one that finds a
                    // counterpart; string cells are compared ignoring case.
                    for (int indicesSetNo = 0; indicesSetNo < tableUnderWork.IndicesToMatchWithCounterpart.Length; indicesSetNo++)
                    {
                        var dbTableIndicesToMatch = tableUnderWork.IndicesToMatchWithCounterpart[indicesSetNo];
                        // The index is built over the counterpart's rows at the positions stored
                        // in this table's set and probed with this row's values at the positions
                        // in the counterpart's set. It returns null when nothing matches.
                        var foundRows = counterpart.Indices.FindRowsMatching(dbTableIndicesToMatch, rowDataArray, counterpart.IndicesToMatchWithCounterpart[indicesSetNo], StringComparer.OrdinalIgnoreCase);

                        if (foundRows != null)
                        {
                            counterpartRowDataArray = foundRows.First();//different suits may coincse, but give different keys, so, more than one
                            // Records whether the match came through the primary key, for
                            // CanUpdateByPrimaryKeyOnly below.
                            usedPrimaryKey = tableUnderWork.MatchIndexIsPrimaryKey[indicesSetNo];

                            //don't want to spend processing time on unproven things
                            if (isDb)
                                break;

                            // In the XML pass, a found match also records key values that equal
                            // the DB value only when case is ignored.
                            DetectInconsistentCase(tableName, rowDataArray, counterpartRowDataArray, tableUnderWork.IndicesToMatchWithCounterpart, counterpart.IndicesToMatchWithCounterpart);
                            break;
                        }

                        if (parentGave != null && childMustBe == PerRowAction.Update) //does not make sence for fk-pointed-rows to search for them by PK
                            break;                                                    //because links go from PK to PF/FK/..., so a row poinRing-to to PK was selected via links
                        //so no additional data can ever be found this way
                    }

                    // Holds the counterpart's own Desicions key, or null when nothing matched.
                    var foundRowProcessedAs = counterpartRowDataArray == null ? null : counterpart.Data.RowProjectionToString(counterpartRowDataArray);

                    PerRowDecision mappingDecision;
                    PerRowAction myAction = PerRowAction.Undecided;
                    if (!decisionAlreadyMade)
                    {
                        PerRowDecision counterPartsAction;
                        // Without a match or a recorded counterpart decision, a new Undecided
                        // decision that is stored nowhere is used, so the checks below can read an
                        // Action.
                        if (foundRowProcessedAs == null ||
                            !counterpart.Desicions.TryGetValue(foundRowProcessedAs, out counterPartsAction))
                        {
                            counterPartsAction = new PerRowDecision(PerRowAction.Undecided, null);
                        }

                        // True when an inserted child still has a counterpart that is not being
                        // dropped; such a row is then decided by whatToDoWith instead of keeping
                        // Insert.
                        var insertWithCounterpartKept =
                            childMustBe == PerRowAction.Insert
                            && counterpartRowDataArray != null
                            && !(counterPartsAction.Action == PerRowAction.Drop);

                        // Drop always passes down to the child. Insert also passes down unless the
                        // child has a counterpart that is not being dropped. Every other case is
                        // decided from side, match presence, Mode and depth. Example: parent
                        // Insert with a matched child whose counterpart is Undecided goes to
                        // whatToDoWith.
                        myAction = childMustBe == PerRowAction.Drop
                                   || childMustBe == PerRowAction.Insert && !insertWithCounterpartKept
                                ? childMustBe
                                : PerRowDecision.whatToDoWith(tableUnderWork.IsFromDatabase, counterpartRowDataArray != null, Mode, depth);

                        // The link leading here may override the action. When the result is Skip,
                        // the counterpart row is recorded as Skip too, replacing any earlier
                        // decision on it.
                        if (relatedLink != null && relatedLink.ReplaceAction(ref myAction,
                                tableUnderWork.IsFromDatabase, 
                                counterpartRowDataArray != null))
                        {
                            if (myAction == PerRowAction.Skip && !counterpart.Desicions.ContainsKey(foundRowProcessedAs))
                                counterPartsAction = counterpart.Desicions[foundRowProcessedAs] = new PerRowDecision(PerRowAction.Skip, counterpartRowDataArray);
                            else if (myAction == PerRowAction.Skip)
                                counterPartsAction = counterpart.Desicions[foundRowProcessedAs] = new PerRowDecision(PerRowAction.Skip, counterpartRowDataArray);
                        }

                        // An updated child whose counterpart is being dropped keeps its old link
                        // values. Each link column holding an int reference with no new value gets
                        // its old value assigned, and the counterpart is turned into Skip. The
                        // loop stops at the first link column this table lacks.
                        if (myAction == PerRowAction.Update && counterPartsAction.Action == PerRowAction.Drop && relatedLink != null)
                        {
                            foreach (var columns in relatedLink.Columns)
                            {
                                // Item1 names the column when the link's LinkName equals this
                                // table, otherwise Item2.
                                var linkColumnIndex = tableUnderWork.Data.Columns.FindIndex(c =>
                                    String.Compare(c.Name, relatedLink.LinkName == tableName ? columns.Item1 : columns.Item2,
                                        StringComparison.OrdinalIgnoreCase) == 0);
                                if (linkColumnIndex == -1)
                                    break;
                                var r = rowDataArray[linkColumnIndex] as PxDataReference<int>;
                                if (r != null && !r.IsNewValueAssigned)
                                {
                                    r.Assign(r.OldValue);
                                    counterPartsAction = counterpart.Desicions[foundRowProcessedAs] =
                                        new PerRowDecision(PerRowAction.Skip, counterpartRowDataArray);
                                }
                            }
                        }

                        // A counterpart without a decision yet is marked Update together with this
                        // row.
                        if (myAction == PerRowAction.Update && counterPartsAction.Action == PerRowAction.Undecided) //counterpart has no data, but this row tells
                            counterPartsAction = counterpart.Desicions[foundRowProcessedAs] = new PerRowDecision(PerRowAction.Update, counterpartRowDataArray);

                        // Inserting into the table the link forbids changes on throws, reporting
                        // the row key.
                        if (myAction == PerRowAction.Insert && relatedLink != null && relatedLink.ForbidChagesOn.HasValue && tableName.Equals(relatedLink.GetTableNameFor(relatedLink.ForbidChagesOn.Value)))
                        {
                            throw new InvalidPrimaryKeyInsertException(tableName, rowKey);
                        }

                        // In the DB pass, a skipped row with an XML match passes its identity
                        // value to the XML row's reference cell. An InvalidOperationException from
                        // that call is rethrown with the table name.
                        if (myAction == PerRowAction.Skip && counterpartIdentityColumnIndex >= 0 && counterpartRowDataArray != null)
                        {
                            if (counterpartRowDataArray[counterpartIdentityColumnIndex] is PxDataReference)
                            {
                                try
                                {
                                    (counterpartRowDataArray[counterpartIdentityColumnIndex] as PxDataReference).SetValueAssignedByDatabase(
                                        rowDataArray[identityColumnIndex]);
                                }
                                catch (InvalidOperationException e)
                                {
                                    throw new InvalidImportOperationException(e, tableName);
                                }
                            }
                        }

                        mappingDecision = new PerRowDecision(myAction, rowDataArray);
                        // True only in the XML pass and only when the counterpart was found
                        // through the primary-key set.
                        mappingDecision.CanUpdateByPrimaryKeyOnly = (!isDb && counterpartRowDataArray != null) & usedPrimaryKey;
                        mappingDecision.SetParent(parentGave, relatedLink);

                        // Records which pass made the decision, so that the check above stops this
                        // row if it is reached again in this pass.
                        mappingDecision.SetVisited(isDb);
                        tableUnderWork.Desicions.Add(rowKey, mappingDecision);
                    }
                    else
                    {
                        // The other pass already created this decision for the row; its action is
                        // kept and the row's links are still followed.
                        myAction = existingDecision.Action;
                        mappingDecision = existingDecision;
                    }

                    oursDecisionList.Add(mappingDecision);

                    // For kept or updated XML rows with a DB match, unassigned reference cells
                    // take the DB counterpart's value.
                    if (myAction == PerRowAction.Skip || myAction == PerRowAction.Update)
                    {
                        //row may be both dropped and updated (but do not both dropped and inserted)
                        //so loose action are excluded from the check
                        if (tableUnderWork.IsFromXml && counterpartRowDataArray != null)
                        {
                            for (int rowCell = 0; rowCell < rowDataArray.Length; rowCell++)
                            {
                                if (rowDataArray[rowCell] is PxDataReference cell)
                                {
                                    if (cell.IsNewValueAssigned)
                                        columnsWithNewValuesAssignedFromCounterpartInThisTablePass[rowCell] = true; //can't really be, as xml overrides db
                                    else
                                    {
                                        var colName = tableUnderWork.Data.Columns[rowCell].Name;
                                        var counterpartColumnIndex = counterpart.Data.IndexOfColumn(colName);
                                        // A reference column missing from the counterpart
                                        // projection throws, except NoteId references when
                                        // DataUploader.PreserveMissingNoteIds is set.
                                        if (counterpartColumnIndex < 0)
                                        {
                                            if (!DataUploader.PreserveMissingNoteIds || !(cell is PxDataReferenceNoteId))
                                                throw new InvalidOperationException("Table " + tableName + ": column " + colName + " referenced by an unassigned link is missing from the counterpart projection");
                                        }
                                        else
                                        {
                                            var counterpartValue = counterpartRowDataArray[counterpartColumnIndex];
                                            // The value is copied only when the DB has one and the
                                            // XML cell carried no old value of its own.
                                            if (counterpartValue != null && !cell.WasOldValueProvided)
                                            {
                                                cell.SetValueFromDbCounterpart(counterpartValue);
                                                columnsWithNewValuesAssignedFromCounterpartInThisTablePass[rowCell] = true;
                                            }

                                            // A NoteId cell also gets the DB value assigned even
                                            // if it had an old value; the unboxing cast throws if
                                            // that value is not a Guid.
                                            if (cell is PxDataReferenceNoteId && counterpartValue != null)
                                                (cell as PxDataReferenceNoteId).Assign((Guid)counterpartValue);
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }

            // Cached lookups over columns that just changed no longer match their contents, so
            // they are dropped and rebuilt on next use.
            tableUnderWork.Indices.Invalidate(columnsWithNewValuesAssignedFromCounterpartInThisTablePass);
            // Each link that can be followed leads to a table on the same side. The children of
            // all rows handled here go to one recursive call per link.
            foreach (var linkAndDirection in Host.Relations.GetAllLinksDirectedFrom(tableName, false))
            {
                var link = linkAndDirection.Link;
                var direction = linkAndDirection.Direction;
                if (!link.CanFollowLink(direction, TraversingTask.DesicionMakerPass))
                    continue;

                var fkTable = link.GetTableNameFor(direction.Destination());
                var foreignTable = isDb ? DbTables[fkTable] : XmlTables[fkTable];
                var foreignRows = foreignTable.Data;

                // Both projections list the link's columns in the same order, so position i on our
                // side pairs with position i on the foreign side.
                var ourColNameIndices = tableUnderWork.Data.GetIndicesForProjection(link.GetColumnNamesFor(direction.Origin()));
                var refdColumnIndices = foreignRows.GetIndicesForProjection(link.GetColumnNamesFor(direction.Destination()));

                var changedRefdColumnsInForeignTable = new bool[foreignRows.Columns.Count];
                // Foreign-table indices over columns linked to our changed columns are dropped as
                // well.
                for (int i = 0; i < ourColNameIndices.Length; i++)
                    if (columnsWithNewValuesAssignedFromCounterpartInThisTablePass[ourColNameIndices[i]])
                        changedRefdColumnsInForeignTable[refdColumnIndices[i]] = true;
                foreignTable.Indices.Invalidate(changedRefdColumnsInForeignTable);

                var joinedRows = new List<object[]>();
                // Each parent decision is added once per joined child row. Example: decision A
                // with 2 child rows and B with 1 give rows [a1, a2, b1] and parents [A, A, B].
                var joinedParentsActions = new NtimesEnumerable<PerRowDecision>();
                foreach (var dec in oursDecisionList)
                {
                    var childRows = link.SelectJoinedRows(tableUnderWork.Data, foreignRows, dec.RowData, direction, foreignTable.Indices);
                    if (childRows.Count > 0)
                    {
                        joinedRows.AddRange(childRows);
                        joinedParentsActions.Add(dec, childRows.Count);
                    }
                }

                // A link with no joined rows is not followed, which ends the recursion along that
                // path.
                if (joinedRows.Any())
                    processTable(joinedRows, joinedParentsActions, fkTable, depth + 1, link, isDb);
            }

            return oursDecisionList;
        }

        /// <summary>
        /// Checks the matched row pair on every column of every match set, not only the set that
        /// produced the match. It records each string value that equals its DB value only when case
        /// is ignored. Example: XML "abc" against DB "ABC" is stored as column, then "abc", then
        /// "ABC".
        /// </summary>
        private void DetectInconsistentCase(string tableName,
            object[] xmlRow, object[] dbRow,
            int[][] xmlIndicesToMatchWithCounterpart, int[][] dbIndicesToMatchWithCounterpart)
        {
            var inconsitentCaseColumns = new Dictionary<int /*position in table*/,
                (string /*xml value*/, string /*db value*/)>();
            // Item1 is the DB table's set, which holds XML positions, and Item2 is the XML table's
            // set, which holds DB positions; the dictionary key is therefore the XML column
            // position.
            foreach (var indicesSets in dbIndicesToMatchWithCounterpart.Zip(xmlIndicesToMatchWithCounterpart, Tuple.Create))
                for (int i = 0; i < indicesSets.Item1.Length; i++)
                    if (!inconsitentCaseColumns.ContainsKey(indicesSets.Item1[i]))
                    {
                        // Only string cells on both sides are compared. A column already recorded
                        // from an earlier set is not checked again.
                        var xmlVal = xmlRow[indicesSets.Item1[i]] as string;
                        if (xmlVal != null)
                        {
                            var dbVal = dbRow[indicesSets.Item2[i]] as string;
                            if (dbVal != null)
                                if (String.Equals(xmlVal, dbVal, StringComparison.OrdinalIgnoreCase) &&
                                    !String.Equals(xmlVal, dbVal))
                                    inconsitentCaseColumns.Add(indicesSets.Item1[i], (xmlVal, dbVal));
                        }
                    }

            if (!inconsitentCaseColumns.Any())
                return;

            // The new dictionary argument is constructed on every call, whether or not the table
            // already has an entry.
            var columns = KeysWithInconsistentCase.GetOrAdd(tableName,
                new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase));

            foreach (var pair in inconsitentCaseColumns)
            {
                var name = XmlTables[tableName].Data.Columns[pair.Key].Name;
                var keys = columns.GetOrAdd(name, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                // Keys ignore case, so the first DB spelling recorded for a value is kept and
                // later case variants of that value are dropped.
                if (!keys.ContainsKey(pair.Value.Item1))
                    keys.Add(pair.Value.Item1, pair.Value.Item2);
            }
        }
    }

    /// <summary>
    /// Caches hash indices over one PxDataRows, one per column projection, and builds each index on
    /// its first lookup.
    /// </summary>
    public class OnDemandIndexSet
    {
        private readonly PxDataRows table;
        /// <summary>
        /// Used only to label ToString output.
        /// </summary>
        private readonly string @namespace;
        private readonly List<OnDemandIndex> indices = new List<OnDemandIndex>();

        public OnDemandIndexSet(PxDataRows theTable, string @namespace = null)
        {
            table = theTable;
            this.@namespace = @namespace;
        }

        /// <summary>
        /// In this overload, string cells must match exactly.
        /// </summary>
        public IEnumerable<object[]> FindRowsMatching(int[] ourProjection, object[] rowBeingJoined, int[] joinedProjection)
        {
            return FindRowsMatching(ourProjection, rowBeingJoined, joinedProjection, StringComparer.Ordinal);
        }

        /// <summary>
        /// Finds rows of this table whose cells at ourProjection equal rowBeingJoined's cells at
        /// joinedProjection, position by position; both arrays need the same length. Returns null
        /// when nothing matches.
        /// </summary>
        public IEnumerable<object[]> FindRowsMatching(int[] ourProjection, object[] rowBeingJoined, int[] joinedProjection, StringComparer comparer)
        {
            var index = findMatchingIndex(ourProjection, comparer);
            var originalValuesOnJoinedRow = new object[joinedProjection.Length];
            for (int i = 0; i < joinedProjection.Length; i++)
                originalValuesOnJoinedRow[i] = rowBeingJoined[joinedProjection[i]];

            return index.findRows(originalValuesOnJoinedRow);
        }

        private OnDemandIndex findMatchingIndex(int[] ourProjection, StringComparer comparer)
        {
            // An index is reused by its column positions alone, so the comparer given when it was
            // first built also governs later lookups on that projection.
            var index = indices.FirstOrDefault(ix => ix.columnIndices.SequenceEqual(ourProjection));

            // A different RowSetTimestamp means the row set changed since the build, so the index
            // is rebuilt in place.
            if (index != null && index.lastCrc != table.RowSetTimestamp)
                index.Refresh(table.Rows, table.RowSetTimestamp);

            if (index == null) {
                index = new OnDemandIndex(ourProjection, table.Rows, table.RowSetTimestamp, comparer);
                indices.Add(index);
            }

            return index;
        }

        /// <summary>
        /// Compares r2_indices.Length cells of two rows at paired positions; r1_indices must be at
        /// least that long.
        /// </summary>
        public static bool rowsEqual(object[] row1, int[] r1_indices, object[] row2, int[] r2_indices)
        {
            for (int i = 0; i < r2_indices.Length; i++)
            {
                object cell1;
                object cell2;
                cell1 = row1[r1_indices[i]];
                cell2 = row2[r2_indices[i]];

                // When the first cell is a PxDataReference its own Equals is used;
                // otherwise the second cell's Equals is. Two nulls compare equal, one null does
                // not.
                if (cell1 != null && cell2 != null ? cell1 is PxDataReference ? !cell1.Equals(cell2) : !cell2.Equals(cell1) : cell2 != cell1)
                    return false;
            }
            return true;
        }

        public override string ToString()
        {
            if (!String.IsNullOrWhiteSpace(@namespace))
                return $"IndexSet for `{@namespace}`.`{table.Name}` contains {indices.Count} indices so far";
            return $"IndexSet for `{table.Name}` contains {indices.Count} indices so far";
        }

        /// <summary>
        /// Drops every cached index that covers at least one flagged column; columnsChanged needs
        /// an entry for every position an index uses. The loop runs backwards so that RemoveAt
        /// doesn't shift entries still to be checked.
        /// </summary>
        internal void Invalidate(bool[] columnsChanged)
        {
            for (int i = indices.Count - 1; i >= 0; i--)
                if (indices[i].columnIndices.Any(pos => columnsChanged[pos]))
                    indices.RemoveAt(i);
        }
    }

    /// <summary>
    /// Compares projected key arrays cell by cell and uses the given StringComparer for string
    /// pairs. With OrdinalIgnoreCase, "abc" and "ABC" count as one key.
    /// </summary>
    class ArraysComparer : IEqualityComparer<object[]>
    {
        private StringComparer _comparer;

        public ArraysComparer(StringComparer comparer)
        {
            _comparer = comparer;
        }

        /// <summary>
        /// Arrays of different lengths never match. Two nulls match; a single null does not.
        /// </summary>
        public bool Equals(object[] x, object[] y)
        {
            if (x.Length != y.Length)
                return false;
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] == null)
                {
                    if (y[i] != null)
                        return false;
                }
                else
                {
                    if (y[i] == null)
                    {
                        if (x[i] != null)
                            return false;
                    }
                    else
                    {
                        // A reference cell is compared by its own Equals only.
                        if (x[i] is PxDataReference)
                        {
                            if (!x[i].Equals(y[i]))
                                return false;
                            continue;
                        }
                        // A string compared with a non-string falls through to the non-string's
                        // Equals.
                        var xs = x[i] as string;
                        if (xs != null)
                        {
                            var ys = y[i] as string;
                            if (ys != null)
                            {
                                if (!_comparer.Equals(xs, ys))
                                    return false;
                                continue;
                            }
                        }
                        // Because the call is y.Equals(x), a reference cell in y decides the
                        // comparison against a raw value in x.
                        if (!y[i].Equals(x[i]))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Strings hash through the same comparer as Equals, so keys that are equal ignoring case
        /// land in one bucket. A null cell contributes 65535.
        /// </summary>
        public int GetHashCode(object[] obj)
        {
            int result = 0;
            for (int i = 0; i < obj.Length; i++)
            {
                // Parses as result ^ (result * 37 + h) and wraps on overflow in an unchecked
                // context. Example: [null] gives 0 ^ (0 + 65535) = 65535. [null, null] gives 65535
                // ^ (2424795 + 65535) = 65535 ^ 2490330 = 2424869.
                result = result ^ result * 37 + (obj[i] != null ? obj[i] is string s ? _comparer.GetHashCode(s) : obj[i].GetHashCode() : UInt16.MaxValue);
            }
            return result;
        }
    }

    /// <summary>
    /// Maps projected key values to rows for one column projection; a row may be stored under
    /// several keys.
    /// </summary>
    class OnDemandIndex
    {
        /// <summary>
        /// Holds the RowSetTimestamp of the last build, which OnDemandIndexSet compares to decide
        /// on a rebuild.
        /// </summary>
        public int lastCrc;
        public readonly int[] columnIndices;
        /// <summary>
        /// Keys are compared with ArraysComparer, and one key may map to several rows.
        /// </summary>
        private readonly MultiMap<object[], object[]> index;

        public OnDemandIndex(int[] ourProjection, IEnumerable<object[]> rows, int rowSetTimestamp, StringComparer comparer)
        {
            index = new MultiMap<object[], object[]>(new ArraysComparer(comparer));
            columnIndices = ourProjection;
            Refresh(rows, rowSetTimestamp);
        }

        /// <summary>
        /// Rebuilds from scratch and adds every row under each key that makePossibleKeys returns
        /// for it.
        /// </summary>
        public void Refresh(IEnumerable<object[]> rows, int rowSetTimestamp)
        {
            lastCrc = rowSetTimestamp;
            index.Clear();
            foreach (var row in rows)
                foreach (var key in makePossibleKeys(row))
                    index.Add(key, row);
        }

        /// <summary>
        /// Returns the row's projected values plus variants that use the old value for each
        /// reference cell carrying one, so a row is found by current or old values. n such cells
        /// give 2^n keys. Example: cells a (old a0) and b (old b0) give (a,b), (a0,b), (a,b0),
        /// (a0,b0).
        /// </summary>
        private IEnumerable<object[]> makePossibleKeys(object[] row)
        {
            var keys = new object[][] {new object[columnIndices.Length]};
            // Keys hold the row's cell objects themselves, so a later change inside a reference
            // cell also changes an already stored key, and the index must then be dropped.
            for (int i = 0; i < columnIndices.Length; i++)
                keys[0][i] = row[columnIndices[i]];

            for (int i = 0; i < columnIndices.Length; i++)
            {
                var c = keys[0][i] as PxDataReference;
                if (c != null && c.WasOldValueProvided)
                {
                    var len = keys.Length;
                    // Doubles the key list; the copies in the upper half take the old value at
                    // position i.
                    Array.Resize(ref keys, len * 2);
                    for (int j = len; j < len * 2; j++)
                    {
                        keys[j] = new object[columnIndices.Length];
                        for (int k = 0; k < columnIndices.Length; k++)
                        {
                            var v = keys[j - len][k];
                            if (k == i)
                                v = c.GetOldValue();
                            keys[j][k] = v;
                        }
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Returns null rather than an empty sequence when no key matches, and callers test for
        /// null.
        /// </summary>
        public IEnumerable<object[]> findRows(object[] key)
        {
            List<object[]> ret;
            if (!index.TryGetValue(key, out ret))
                return null;
            return ret;
        }
    }
}
