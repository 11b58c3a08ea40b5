/*
 * Plans schema upgrades by comparing a desired schema (toBe) with the live database (asIs, read
 * through Destination), mostly by returning command lists rather than running them. The first
 * phase creates missing tables, keeps columns of incompatible type under a Removed prefix and adds
 * missing columns. The last phase either patches each table in place or recreates it through a
 * Removed<name> copy and moves the data back. A separate pass reconciles foreign keys as native
 * constraints or triggers. The static AddedColumns map links the phases. Orphaned-company cleanup
 * and UPTrace timing rows are built here too.
 */
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Commands.NonScriptable;
using JALMEFEN.DbServices.Model;
using static JALMEFEN.DbServices.Model.ValrirexDb;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.MsSql.Commands;
using JALMEFEN.DbServices.Points.MySql.Commands;
using JALMEFEN.DbServices.Points.PgSql.Commands;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using CommandType = JALMEFEN.DbServices.Commands.CommandType;
using Tuple = System.Tuple<string, string>;

namespace JALMEFEN.DbServices.Points.DbmsBase
{
    public abstract class ValrirexDbKeeperBase
    {
        /// <summary>
        /// Static, so it applies to every keeper in the process. It is passed as the
        /// createRawDefaults flag whenever this class scripts a CREATE TABLE, both for new tables
        /// and for recreated ones.
        /// </summary>
        public static bool Setting_CreateColumnsWithRawDefault;
        /// <summary>
        /// The database being upgraded. The live schema, the schema reader, the scripter, the
        /// platform flags and command execution all come from it.
        /// </summary>
        public readonly PointDbmsBase Destination;
        /// <summary>
        /// Written into the UpdateID column of every UPTrace row that generateLogUpTraceCommand
        /// builds, so it needs its value before scripts are generated.
        /// </summary>
        public int UpdateId;
        public abstract List<CommandBase> getGenerateFirstScript(DataSchema schema, bool forCustomization, List<string> chosenTables = null);
        public abstract List<CommandBase> getGeneratePartitionScript();
        protected abstract CommandBase GenerateDatabaseRecordStatusPartition(TableHeader table);

        protected abstract IEnumerable<CommandBase> getDropConstraintsScript(TableHeader asIs, bool fullText);
        protected abstract IEnumerable<CommandBase> getCreateTableScript(TableHeader toBe, bool dbSupportsFullText, bool createRawDefaults);

        public abstract void CalculateTablesSize();
        public abstract void UpdateStatistic();

        internal abstract IEnumerable<CommandBase> GetAdjustIdentTriggersCommands(TableHeader table);

        protected ValrirexDbKeeperBase(PointDbmsBase destination)
        {
            Destination = destination;
        }

        /// <summary>
        /// Dialect hook; the base returns the index unchanged.
        /// </summary>
        protected virtual TableIndex adjustIndex(TableIndex toBeIdx)
        {
            return toBeIdx;
        }

        /// <summary>
        /// Dialect hook that getAdjustFkScript calls on each desired foreign key before comparing
        /// it with the database; the base does nothing.
        /// </summary>
        protected virtual void adjustFk(TableForeignKey fk)
        {
        }

        /// <summary>
        /// makeForeignsCreationScript calls this for native keys that are being created. The base
        /// yields a single create command and does not use the index map or the referenced table;
        /// those arguments exist for overrides that need them.
        /// </summary>
        protected virtual IEnumerable<CommandBase>
            getRegularFkCreationScript(Dictionary<string, ICollection<TableIndex>> tableToIndices,
                                       TableForeignKey fk,
                                       TableHeader parentTable, TableHeader referencedTable)
        {
            CmdForeignKeyCreate foreignKeyCreationCommand = new CmdForeignKeyCreate(fk.Name, parentTable,
                fk.ReferencedTable, fk.Columns);
            yield return foreignKeyCreationCommand;
        }

        /// <summary>
        /// Uses the destination's scripter to render any declared default before deciding on the
        /// value.
        /// </summary>
        internal virtual YaqlScalar getDefaultToInsertIntoColumn(string tableName, TableColumn col)
        {
            SqlScripterBase sql = Destination.Scripter;
            return getDefaultToInsertIntoColumn(tableName, sql, col);
        }

        /// <summary>
        /// Returning null means the dialect has no special value, and the caller falls back to its
        /// generic choice.
        /// </summary>
        protected virtual YaqlScalar DialectBasedDefaultValue(TableColumn col)
        {
            return null;
        }

        /// <summary>
        /// Chooses the value to write into a column for rows that have none. It is used for
        /// defaults of newly added NOT NULL columns and for COALESCE fallbacks when data is moved.
        /// def holds the scripted default clause only for non-nullable columns that declare a
        /// default; nullable columns and columns without a default start with null. The checks run
        /// from specific to generic: sequential GUID default, fixed values for Created/LastModified
        /// columns, type-based values for NOT NULL columns without a default, identity-current, and
        /// finally parsing def as an integer, a quoted string, a hex literal or raw SQL.
        /// </summary>
        protected YaqlScalar getDefaultToInsertIntoColumn(string tableName, SqlScripterBase sql, TableColumn col)
        {
            string def = (col.Default.Type == DefaultValueType.Empty || col.IsNullable) ?
            null :
            sql.getDefaultClause(tableName, col, DefaultScriptingMethod.EnumOnlyDefault);
            // The match is case-insensitive. A null def fails the comparison, so this branch only
            // fires when the scripted default is the sequential GUID function.
            if ("newsequentialid()".Equals(def, StringComparison.OrdinalIgnoreCase))
            {
                return new YaqlNewGuid();
            }
            // Handles a NOT NULL column with no default. Every branch inside returns, except the
            // raw-value branch, which hands RawValue to the parsing steps below when no dialect
            // value exists.
            if (!col.IsNullable && col.Default.Type == DefaultValueType.Empty)
            {
                YaqlScalar dialectBasedDefaultVal;

                // The Created/LastModified columns are matched by name regardless of their
                // declared type, before any type-based rule.
                if (col.Name.Equals("CreatedByID", StringComparison.OrdinalIgnoreCase) ||
                    col.Name.Equals("LastModifiedByID", StringComparison.OrdinalIgnoreCase))
                {
                    return Yaql.constant("B5344897-037E-4D58-B5C3-1BDFD0F47BF9", SqlDbType.Variant);
                }

                if (col.Name.Equals("CreatedByScreenID", StringComparison.OrdinalIgnoreCase) ||
                    col.Name.Equals("LastModifiedByScreenID", StringComparison.OrdinalIgnoreCase))
                {
                    return Yaql.constant("00000000", SqlDbType.Variant);
                }

                if (col.Name.Equals("CreatedDateTime", StringComparison.OrdinalIgnoreCase) ||
                    col.Name.Equals("LastModifiedDateTime", StringComparison.OrdinalIgnoreCase))
                {
                    return new YaqlDatetimeNow();
                }

                // For NOT NULL columns without a declared default, binary columns get the empty
                // binary mask and GUID columns get a freshly generated GUID.
                if (col.Type == SqlDbType.Binary || col.Type == SqlDbType.VarBinary)
                {
                    return Yaql.emptyBinaryMask;
                }

                if (col.Type == SqlDbType.UniqueIdentifier)
                {
                    return new YaqlNewGuid();
                }

                // The column has raw default text although its default type is Empty. A dialect
                // value wins; otherwise the text is parsed like a scripted default, so a RawValue
                // of 5 becomes the integer constant 5.
                if (col.Default.RawValue != null)
                {
                    dialectBasedDefaultVal = this.DialectBasedDefaultValue(col);
                    if (dialectBasedDefaultVal != null)
                    {
                        return dialectBasedDefaultVal;
                    }
                    def = col.Default.RawValue;
                }
                else
                {
                    // All numeric types, money included, get zero and bit gets false. Any other
                    // type asks the dialect and then falls back to an empty string, so a NOT NULL
                    // nvarchar column gets ''.
                    if (
                       col.Type == SqlDbType.Decimal
                       || col.Type == SqlDbType.Float
                       || col.Type == SqlDbType.Real
                       || col.Type == SqlDbType.TinyInt
                       || col.Type == SqlDbType.SmallInt
                       || col.Type == SqlDbType.Int
                       || col.Type == SqlDbType.BigInt
                       || col.Type == SqlDbType.Money
                       || col.Type == SqlDbType.SmallMoney)
                    {
                        return Yaql.zero;
                    }
                    if (col.Type == SqlDbType.Bit)
                    {
                        return Yaql.constant(false, SqlDbType.Bit);
                    }
                    dialectBasedDefaultVal = this.DialectBasedDefaultValue(col);
                    if (dialectBasedDefaultVal != null)
                    {
                        return dialectBasedDefaultVal;
                    }
                    return Yaql.emptyString;
                }
            }
            // Columns that default to the current identity value get 0 here.
            if (col.Default.Type == DefaultValueType.IdentCurrent)
            {
                return Yaql.zero;
            }
            // Reached with a null def for nullable columns, or when the scripter produced no
            // clause; the column then receives SQL NULL.
            if (def == null)
            {
                return Yaql.@null;
            }
            int defInt;
            // Numeric text such as 42 becomes an integer constant. Text with a decimal point, such
            // as 1.5, does not parse and falls through to raw SQL.
            if (int.TryParse(def, out defInt))
            {
                return Yaql.constant(defInt, SqlDbType.Variant);
            }
            // The outer quotes of a quoted literal are stripped, so 'N/A' becomes the constant
            // N/A. Quotes inside the literal are left as they are.
            if (def.StartsWith("'") && def.EndsWith("'"))
            {
                return Yaql.constant(def.Substring(1, def.Length - 2), SqlDbType.Variant);
            }
            // Hex literal with two digits per byte after the 0x prefix. For 0x0A1B (6 characters),
            // n = 6/2 - 1 = 2, and the bytes read at offsets 2 and 4 are 0x0A and 0x1B.
            if (def.StartsWith("0x"))
            {

                int n = (def.Length / 2) - 1; //Remove first and last
                byte[] val = new byte[n]; //Length shortened due to the starting hex notation 
                for (int index = 0; index < n; index++)
                {
                    val[index] = Convert.ToByte(def.Substring((index * 2) + 2, 2), 16);
                }
                return Yaql.constant(val, SqlDbType.Variant);
            }
            // Anything else, such as a function call, is emitted as raw SQL.
            return Yaql.raw(def);
        }

        /// <summary>
        /// Selects the distinct IDs of companies with a negative CompanyID whose snapshot links are
        /// all broken. Company is left-joined to a snapshot linking to it and to that snapshot's
        /// owning company, and again to any other linked snapshot and its owner. A company
        /// qualifies only when each of the two links is missing, is marked DeletedDatabaseRecord =
        /// 1, or points to a company row that no longer exists. Distinct removes the duplicates
        /// produced when several snapshots link to one company.
        /// </summary>
        public static YaqlVectorQuery getSelectOrphanedCompaniesQuery(bool includeMarkedForDeletion = false)
        {
            YaqlVectorQuery ret = new YaqlVectorQuery(Yaql.schemaTable("Company"),
                Yaql.join("UPSnapshot", Yaql.eq(Yaql.column("CompanyID", "Company"), Yaql.column("LinkedCompany", "UPSnapshot")), YaqlJoinType.LEFT),
                Yaql.join("Company", "SnapshotCreationCompany", Yaql.eq(Yaql.column("CompanyID", "UPSnapshot"), Yaql.column("CompanyID", "SnapshotCreationCompany")), YaqlJoinType.LEFT),
                Yaql.join("UPSnapshot", "CorrectSnapshot", Yaql.and(Yaql.eq(Yaql.column("CompanyID", "Company"), Yaql.column("LinkedCompany", "CorrectSnapshot")), Yaql.ne(Yaql.column("SnapshotID", "UPSnapshot"), Yaql.column("SnapshotID", "CorrectSnapshot"))), YaqlJoinType.LEFT),
                Yaql.join("Company", "CorrectSnapshotCreationCompany", Yaql.eq(Yaql.column("CompanyID", "CorrectSnapshot"), Yaql.column("CompanyID", "CorrectSnapshotCreationCompany")), YaqlJoinType.LEFT)
                );
            ret.Column = Yaql.column("CompanyID", "Company");

            ret.Condition = Yaql.and(Yaql.and(
                                  Yaql.lt<int>(Yaql.column("CompanyID", "Company"), 0),
                                  Yaql.or(Yaql.or(Yaql.isNull(Yaql.column("SnapshotID", "UPSnapshot")),
                                                  Yaql.eq<int>(Yaql.column("DeletedDatabaseRecord", "UPSnapshot"), 1)),
                                          Yaql.isNull(Yaql.column("CompanyID", "SnapshotCreationCompany")))
                                  ),
                                  
                                 Yaql.or(Yaql.or(Yaql.isNull(Yaql.column("SnapshotID", "CorrectSnapshot")),
                                                 Yaql.eq<int>(Yaql.column("DeletedDatabaseRecord", "CorrectSnapshot"), 1)),
                                         Yaql.isNull(Yaql.column("CompanyID", "CorrectSnapshotCreationCompany")))
                );

            // Unless asked otherwise, companies flagged IsUnderDeletion = 1 are excluded; a NULL
            // flag counts as not flagged.
            if (!includeMarkedForDeletion)
            {
                ret.Condition = Yaql.and(ret.Condition, Yaql.or(Yaql.isNull(Yaql.column("IsUnderDeletion", "Company")), Yaql.ne(Yaql.column("IsUnderDeletion", "Company"), 1)));
            }
            ret.Distinct = true;
            return ret;
        }

        /// <summary>
        /// Observer that totals, per affected table name and case-insensitively, the row counts
        /// reported after each executed query. Commands without a table name are ignored and a null
        /// count adds 0, so two deletes on Foo reporting 3 and 4 rows leave pc["Foo"] = 7.
        /// </summary>
        class CountRowsPerCommand : SimpleExecutionObserver
        {
            public Dictionary<string, int> pc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            public override void AfterSqlExecution(CommandBase cmd, int iQuery, string queryText, int? valueReturnedByQuery, double millisecondsTaken)
            {
                string affectedTable = cmd.AffectedTable;
                if (!string.IsNullOrWhiteSpace(affectedTable))
                {
                    int previouslyAffected;
                    previouslyAffected = pc.TryGetValue(affectedTable, out previouslyAffected) ? previouslyAffected : 0;
                    previouslyAffected += valueReturnedByQuery ?? 0;
                    pc[affectedTable] = previouslyAffected;
                }
            }
        }

        /// <summary>
        /// Deletes every row, in each non-view table with a CompanyID, that belongs neither to a
        /// valid company nor to company 0, and returns the deleted-row totals per table. Valid
        /// means returned by getCompanies(true) and not orphaned, so rows of orphaned companies and
        /// rows whose IDs have no company row at all are both removed. The command list switches
        /// constraints off, deletes, then switches them back on, with MySQL, PostgreSQL and
        /// per-table MS SQL variants. executeCommands runs it immediately.
        /// </summary>
        public Dictionary<string, int> deleteOrphanedRecords(int timeoutMultiplier, IExecutionObserver observer = null)
        {
            List<int> allCompanies =
                Destination.getCompanies(true).Select(c => c.Id).ToList();
            // Adding 0 keeps rows with CompanyID 0 out of the delete.
            allCompanies.Add(0);
            List<int> orphaned =
                Destination.selectVector<int>(getSelectOrphanedCompaniesQuery(false));
            // Example: companies 1, 2 and -5 with -5 orphaned give skipIds {1, 2, 0}. Every row
            // whose CompanyID is not 1, 2 or 0 is then deleted, including rows whose IDs have no
            // company row.
            int[] skipIds = allCompanies.Except(orphaned).ToArray();
            YaqlCondition cond = Yaql.isNotIn<int>(Yaql.column("CompanyID"), skipIds);
            List<CommandBase> cmds = new List<CommandBase>();
            cmds.Add(JALMEFEN.DbServices.Points.MySql.Commands.CmdSwitchConstraintsGlobal.Off);
            cmds.Add(JALMEFEN.DbServices.Points.PgSql.Commands.CmdSwitchConstraintsGlobal.Off);
            List<CommandBase> constraintsOnCommands = new List<CommandBase>();
            // The per-table switch-off commands go before the deletes. The matching switch-on
            // commands are held aside and appended after the deletes, so the order is off, delete,
            // on.
            foreach (TableHeader t in Destination.Schema.Where(t => !t.IsView))
            {
                cmds.Add(MsSql.Commands.CmdSwitchConstraintsOnTable.Off_BesidesIndices(t));
                constraintsOnCommands.Add(MsSql.Commands.CmdSwitchConstraintsOnTable.On_BesidesIndices(t));
            }
            cmds.AddRange(Destination.Schema.Where(t => t.HasCompanyId() && !t.IsView)
                                        .Select(t =>
                                         {
                                             // In UPSnapshot, when the table has
                                             // DeletedDatabaseRecord, only rows with
                                             // DeletedDatabaseRecord = 0 are deleted; rows already
                                             // marked deleted stay.
                                             YaqlCondition where = t.Name.Equals("UPSnapshot", StringComparison.OrdinalIgnoreCase)
                                             && t.HasDatabaseDeletedRecord()
                                                   ? Yaql.and(cond, Yaql.eq<int>(Yaql.column("DeletedDatabaseRecord"), 0))
                                                   : cond;
                                             return new CmdDelete(t.Name)
                                             { Condition = where };
                                         }).Cast<CommandBase>());
            cmds.AddRange(constraintsOnCommands);
            var counter = new CountRowsPerCommand();
            // The chain feeds both the caller's observer and the counter whose totals are
            // returned.
            ExecutionContext context = new ExecutionContext(new ChainExecutionObserver(observer, counter)) { TimeoutMultiplier = timeoutMultiplier };
            cmds.Add(JALMEFEN.DbServices.Points.MySql.Commands.CmdSwitchConstraintsGlobal.On);
            cmds.Add(JALMEFEN.DbServices.Points.PgSql.Commands.CmdSwitchConstraintsGlobal.On);
            if (observer != null)
            {
                observer.Progress("About to delete all data that belongs to invalid companies, that is CompanyID NOT IN (" + String.Join(", ", skipIds) + ")", 0);
            }
            Destination.executeCommands(cmds, context, false);
            return counter.pc;
        }

        /// <summary>
        /// Builds a query returning the rows of the given company in the table that have no matching row
        /// (by any unique index) in the listed companies.
        /// </summary>
        public static YaqlTableQuery GetDeletedRecordsProjection(TableHeader th, int[] children, int parent)
        {
            // Precondition: children must not be empty, because its last ID is used for the
            // company-mask rights check. The query returns every column of the parent company's
            // rows (alias parent) for which no row in any child company (alias child) matches on
            // at least one unique or primary-key index. In other words, it finds rows present in
            // the parent but absent from all the listed children.
            string tableName = th.Name;
            string aliasParent = "parent";
            string aliasChild = "child";
            int lastChild = children[children.Length - 1];
            YaqlTableQuery q = new YaqlTableQuery(Yaql.schemaTable(tableName, aliasParent), (List<YaqlJoin>)null, tableName);

            List<YaqlCondition> atLeastOneConditionSatisfied = new List<YaqlCondition>();
            // Indices that contain both CompanyID and NoteID are skipped. CompanyID is left out of
            // each comparison because companies are matched separately, and an index made of
            // CompanyID alone adds no condition.
            foreach (TableIndex ix in th.Indices.Where(ix => ix.IsUnique || ix.IsPrimaryKey))
            {
                if (ix.Columns.Any(c => c.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase)))
                {
                    if (ix.Columns.Any(c => c.Name.Equals("NoteID", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                }
                bool hasColumnToCompare = false;
                var conds = new List<YaqlCondition>();
                foreach (TableIndexOnColumn ixC in ix.Columns.Where(c => !"CompanyID".Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    hasColumnToCompare = true;
                    conds.Add(makeEqualsConditionOnColumn(ixC.Name, th.getColumnByName(ixC.Name).IsNullable, aliasParent, aliasChild));
                }
                if (hasColumnToCompare)
                {
                    atLeastOneConditionSatisfied.Add(Yaql.and(conds));
                }
            }
            // Parent rows must belong to the parent company and be visible to the last child
            // through the company mask. The LEFT JOIN plus IS NULL on the child's CompanyID then
            // keeps only parent rows with no child match.
            YaqlCondition sameParent = Yaql.and(
                Yaql.eq(Yaql.column("CompanyID", aliasParent), parent),
                new YaqlCompanyMaskHasRights(lastChild, 0, aliasParent)
                );
            YaqlCondition differentChildrenIds = Yaql.isIn(Yaql.column("CompanyID", aliasChild), children);

            q.Columns.AddRange(th.Columns.Select(c => new YaqlScalarAlilased(Yaql.column(c.Name, aliasParent))));
            q.Joins.Add(Yaql.join(tableName, aliasChild, Yaql.and(Yaql.or(atLeastOneConditionSatisfied), differentChildrenIds), YaqlJoinType.LEFT));
            q.Condition = Yaql.and(sameParent, Yaql.isNull(Yaql.column("CompanyID", aliasChild)));
            return q;
        }

        /// <summary>
        /// Equality on one column between two aliases. Nullable columns also match when both sides
        /// are NULL, because NULL = NULL is not true in SQL and such rows would otherwise never
        /// match.
        /// </summary>
        private static YaqlCondition makeEqualsConditionOnColumn(string cName, bool nullable, string alias0, string alias1)
        {
            if (!nullable)
            {
                return Yaql.eq(Yaql.column(cName, alias0), Yaql.column(cName, alias1));
            }
            return Yaql.or(Yaql.eq(Yaql.column(cName, alias0), Yaql.column(cName, alias1)),
                     Yaql.and(Yaql.isNull(Yaql.column(cName, alias0)),
                              Yaql.isNull(Yaql.column(cName, alias1)))
            );
        }

        /// <summary>
        /// Treats a desired DateTime or SmallDateTime column as compatible with an existing Udt or
        /// SmallDateTime column, so getGenerateFirstScriptCommon does not move it to a Removed
        /// name.
        /// </summary>
        protected virtual bool DialectBasedTypesEqual(TableColumn asIs, TableColumn toBe)
        {
            return (toBe.Type == SqlDbType.SmallDateTime || toBe.Type == SqlDbType.DateTime) &&
                (asIs.Type == SqlDbType.Udt || asIs.Type == SqlDbType.SmallDateTime);
        }

        /// <summary>
        /// Builds the first-phase script: a max-company reload, then, for each candidate table,
        /// either a creation script or changes to the existing table. Existing tables are looked up
        /// by exact name first, then case-insensitively. Columns whose type changed incompatibly
        /// are renamed to Removed&lt;name&gt;, and the in-memory existing table is updated to
        /// match. The missing-column step that follows then sees the original name as absent and
        /// adds it with the new type.
        /// </summary>
        protected List<CommandBase> getGenerateFirstScriptCommon(DataSchema schema, IEnumerable<string> possibleTables, bool hasFullTextCapability)
        {
            List<CommandBase> res = new List<CommandBase>();

            List<string> asIs = Destination.SchemaReader.GetTableNames();

            res.Add(new CmdServiceReloadMaxCompany());

            // check already existing tables
            foreach (TableHeader table in possibleTables.Select(schema.GetTable))
            {
                // caseInsensitiveExists is set only when no exact match exists, so at most one of
                // the two flags is true.
                bool caseSensitiveExists = asIs.Contains(table.Name, StringComparer.Ordinal);
                bool caseInsensitiveExists = !caseSensitiveExists && asIs.Contains(table.Name, StringComparer.OrdinalIgnoreCase);
                if (!caseSensitiveExists && !caseInsensitiveExists)
                {
                    res.AddRange(createTableDuringGenerateFirst(table, hasFullTextCapability));
                }
                else
                {
                    string tableNameAsIs = caseSensitiveExists ? table.Name : asIs.First(n => string.Equals(n, table.Name, StringComparison.OrdinalIgnoreCase));
                    TableHeader tableAsIs = Destination.Schema.GetTable(tableNameAsIs);
                    // The reader listed the table but the cached schema lacks it, so the cache is
                    // cleared once and the lookup is repeated.
                    if (tableAsIs == null)
                    {
                        Destination.SchemaReader.ClearCache();
                        tableAsIs = Destination.Schema.GetTable(tableNameAsIs);
                    }

                    // An indexed loop is used because the current element may be replaced in place
                    // at the end of the iteration.
                    for (int ixAsIsCol = 0; ixAsIsCol < tableAsIs.Columns.Count; ixAsIsCol++)
                    {
                        TableColumn colAsIs = tableAsIs.Columns[ixAsIsCol];
                        TableColumn colToBe = table.getColumnByName(colAsIs.Name);
                        // Columns absent from the desired table, or with an identical type, need
                        // no change. The checks below also tolerate string-to-string (text
                        // included), integer-to-integer of any width, NoteID GUID columns and
                        // dialect-specific pairs.
                        if (colToBe == null || colToBe.Type == colAsIs.Type)
                        {
                            continue;
                        }

                        if ((colToBe.Type == SqlDbType.VarChar || colToBe.Type == SqlDbType.Char || colToBe.Type == SqlDbType.NVarChar || colToBe.Type == SqlDbType.NChar) &&
                            (colAsIs.Type == SqlDbType.VarChar || colAsIs.Type == SqlDbType.Char || colAsIs.Type == SqlDbType.NVarChar || colAsIs.Type == SqlDbType.NChar ||
                             colAsIs.Type == SqlDbType.Text || colAsIs.Type == SqlDbType.NText))
                        {
                            continue;
                        }

                        if (colToBe.Type == SqlDbType.UniqueIdentifier && colToBe.Name.IndexOf("NoteID", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }

                        if ((colToBe.Type == SqlDbType.Int || colToBe.Type == SqlDbType.SmallInt || colToBe.Type == SqlDbType.TinyInt || colToBe.Type == SqlDbType.BigInt) &&
                            (colAsIs.Type == SqlDbType.Int || colAsIs.Type == SqlDbType.SmallInt || colAsIs.Type == SqlDbType.TinyInt || colAsIs.Type == SqlDbType.BigInt))
                        {
                            continue;
                        }

                        if (DialectBasedTypesEqual(colAsIs, colToBe))
                        {
                            continue;
                        }
                        // The existing column keeps its old definition under the name
                        // Removed<name>. For example, Price of type int wanted as decimal becomes
                        // RemovedPrice, and a new decimal Price column is added afterwards.
                        TableColumn removed = colAsIs.ShallowCopy("Removed" + colAsIs.Name);
                        res.Add(new CmdColumnAlter()
                        {
                            ColumnName = colAsIs.Name,
                            definition = removed,
                            TableName = tableNameAsIs
                        });
                        // Replacing the entry in tableAsIs makes
                        // addMissingColumnsDuringGenerateFirst treat the original name as missing.
                        tableAsIs.Columns.RemoveAt(ixAsIsCol);
                        tableAsIs.Columns.Insert(ixAsIsCol, removed);
                    }

                    // The table is renamed to its desired casing only when the database
                    // distinguishes name case.
                    if (caseInsensitiveExists && Destination.hasCaseSensitiveNames())
                    {
                        res.Add(new CmdTableRename { Name = tableNameAsIs, NewName = table.Name });
                    }
                    // Alter existing table
                    CmdStartTimer tmr = null;
                    // The timer command is inserted just before the first add-column command. An
                    // UPTrace row is therefore written only for tables that actually got new
                    // columns, and it measures just those commands.
                    foreach (CommandBase command in addMissingColumnsDuringGenerateFirst(tableAsIs, table))
                    {
                        if (tmr == null)
                        {
                            res.Add(tmr = new CmdStartTimer());
                        }
                        res.Add(command);
                    }
                    if (tmr != null)
                    {
                        res.Add(generateLogUpTraceCommand(table.Name, "Add new columns", tmr));
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Process-wide map from desired table name to the names of the columns getColumnsToBeAdded
        /// returned for that table; both the key lookup and the name lookup are case-sensitive.
        /// getAdjustFkScript reads it to rebuild keys on tables that gained DeletedDatabaseRecord,
        /// so it only sees columns whose add commands were enumerated before it runs. Nothing in
        /// this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> AddedColumns = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Builds an UPTrace row for an object and an action. SecondsSpent is passed as a function,
        /// so the elapsed time is read from the timer when the insert runs, after the measured
        /// commands, not when the command is built.
        /// </summary>
        private CmdInsert generateLogUpTraceCommand(string objectName, string action, CmdStartTimer timer)
        {
            CmdInsert cmdInsert = new CmdInsert("UPTrace");
            cmdInsert.AddColumnWithValue("UpdateID", UpdateId);
            cmdInsert.AddColumnWithValue("Object", objectName);
            cmdInsert.AddColumnWithValue("Action", action);
            Func<double> calcSeconds = () => timer.SecondsSpent;
            cmdInsert.AddColumnWithValue("SecondsSpent", calcSeconds);
            return cmdInsert;
        }

        /// <summary>
        /// Lazy iterator over desired columns missing from the existing table; its changes to those
        /// columns and to AddedColumns happen only as it is enumerated. Nullable columns, and on
        /// MySQL GUID columns without a default, end up nullable, except an identity column on a
        /// table without one, which becomes NOT NULL. A second identity is demoted to a plain
        /// column. NOT NULL columns without a default, other than identity and timestamp columns,
        /// get a RawValue default from getDefaultToInsertIntoColumn (an int column gets 0), so
        /// existing rows can be filled.
        /// </summary>
        protected IEnumerable<TableColumn> getColumnsToBeAdded(TableHeader asIs, TableHeader toBe)
        {
            bool asIsHasIdentity = asIs.Columns.Any(c => c != null && c.Identity);
            foreach (TableColumn toBeColumn in toBe.Columns.Where(bc => asIs.getColumnByName(bc.Name) == null))
            {
                if (toBeColumn.IsNullable
                    || (Destination.Platform.HasFlag(DbmsPlatform.MySql)
                        && toBeColumn.Type == SqlDbType.UniqueIdentifier
                        && !toBeColumn.Default.HasValue))
                {
                    toBeColumn.IsNullable = asIsHasIdentity || !toBeColumn.Identity;
                }

                if (toBeColumn.Identity & asIsHasIdentity)
                {
                    toBeColumn.Identity = false;
                }

                if (AddedColumns.TryGetValue(toBe.Name, out var columns))
                {
                    columns.Add(toBeColumn.Name);
                }
                else
                {
                    AddedColumns.Add(toBe.Name, new HashSet<string>{ toBeColumn.Name });
                }

                if (toBeColumn.IsNullable == false && !toBeColumn.Default.HasValue && !toBeColumn.Identity && toBeColumn.Type != SqlDbType.Timestamp)
                {
                    toBeColumn.Default.RawValue = getDefaultToInsertIntoColumn(asIs.Name, toBeColumn).ToSql(Destination.Scripter, null);
                }
                yield return toBeColumn;
            }
        }

        /// <summary>
        /// Produces one column-create command per missing column, scripting only enum-style
        /// defaults; enumerating the result is what fills AddedColumns.
        /// </summary>
        protected virtual IEnumerable<CommandBase> addMissingColumnsDuringGenerateFirst(TableHeader asIs, TableHeader toBe)
        {
            return getColumnsToBeAdded(asIs, toBe).Select(toBeColumn =>
                new CmdColumnCreate(toBe, Destination.DbmsVersion) { definition = toBeColumn, DefaultsCreation = DefaultScriptingMethod.EnumOnlyDefault });
        }

        /// <summary>
        /// Create a table that does not exist yet
        /// </summary>
        /// <returns>List of commands representing table creation; schema tables also get a template row.
        /// </returns>
        protected virtual List<CommandBase> createTableDuringGenerateFirst(TableHeader table, bool hasFullTextCapability)
        {
            // Before scripting, the desired header is changed in place. CompanyID and
            // DeletedDatabaseRecord default to zero, CompanyMask to the read-only mask and
            // GroupMask to the zero binary mask. In AppSchema and SysSchema every column except ID
            // becomes nullable. Those two tables then get one template row whose first column is 1
            // and whose other columns are NULL, which the nullability change allows.
            bool isSchemaTable = table.Name.Equals("AppSchema", StringComparison.OrdinalIgnoreCase) ||
                table.Name.Equals("SysSchema", StringComparison.OrdinalIgnoreCase);

            foreach (TableColumn col in table.Columns)
            {
                if ("CompanyID".Equals(col.Name, StringComparison.OrdinalIgnoreCase) ||
                    "DeletedDatabaseRecord".Equals(col.Name, StringComparison.OrdinalIgnoreCase))
                {
                    col.Default.Type = DefaultValueType.Zero;
                }
                if ("CompanyMask".Equals(col.Name, StringComparison.OrdinalIgnoreCase))
                {
                    col.Default.Type = DefaultValueType.CompanyMaskReadOnly;
                }
                if ("GroupMask".Equals(col.Name, StringComparison.OrdinalIgnoreCase))
                {
                    col.Default.Type = DefaultValueType.BinaryMaskZero;
                }
                if (isSchemaTable && !"ID".Equals(col.Name, StringComparison.OrdinalIgnoreCase))
                {
                    col.IsNullable = true;
                }
            }
            List<CommandBase> res = new List<CommandBase>();
            res.AddRange(getCreateTableScript(table, hasFullTextCapability, Setting_CreateColumnsWithRawDefault));
            if (isSchemaTable)
            {
                CmdInsert cmdInsertTemplate = new CmdInsert(table.Name);
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    cmdInsertTemplate.AddColumnWithValue(new YaqlColumn(table.Columns[c].Name), c == 0 ? Yaql.one : Yaql.@null);
                }
                res.Add(cmdInsertTemplate);
            }
            return res;
        }
        /// <summary>
        /// Linked companies of the snapshots whose source company is the given company
        /// </summary>
        public List<int> GetSnapshotsWithNormalVisibility(int companyID)
        {
            // Returns the linked companies of snapshots whose SourceCompany is companyID and whose
            // LinkedCompany is set. The inner join keeps only snapshots whose source company row
            // exists.
            YaqlVectorQuery query = new YaqlVectorQuery(new YaqlSchemaTable("UPSnapshot", "s"))
            {
                Column = new YaqlScalarAlilased(Yaql.column("LinkedCompany", "s")),
                Condition = Yaql.and(Yaql.eq<int>(Yaql.column("SourceCompany", "s"), companyID),
                                     Yaql.isNotNull(Yaql.column("LinkedCompany"))
                )
            };
            query.Joins.Add(Yaql.join("Company", "lc", Yaql.eq(Yaql.column("CompanyID", "lc"), Yaql.column("SourceCompany", "s")), YaqlJoinType.INNER));
            return Destination.selectVector<int>(query);
        }
        /// <summary>
        /// Linked companies of the snapshots stored in the given company that have no source company
        /// </summary>
        public List<int> GetSnapshotsWithIncreasedVisibility(int companyID)
        {
            // Same shape, but filtered on the owning CompanyID, requiring no SourceCompany. The
            // inner join requires the owning company row to exist.
            YaqlVectorQuery query = new YaqlVectorQuery(new YaqlSchemaTable("UPSnapshot", "s"))
            {
                Column = new YaqlScalarAlilased(Yaql.column("LinkedCompany", "s")),
                Condition = Yaql.and(
                                Yaql.and(Yaql.eq<int>(Yaql.column("CompanyID", "s"), companyID),
                                         Yaql.isNotNull(Yaql.column("LinkedCompany"))
                                ),
                                Yaql.isNull(Yaql.column("SourceCompany"))
                )
            };
            query.Joins.Add(Yaql.join("Company", "lc", Yaql.eq(Yaql.column("CompanyID", "lc"), Yaql.column("CompanyID", "s")), YaqlJoinType.INNER));
            return Destination.selectVector<int>(query);
        }

        public List<int> getSnapshots(int companyID)
        {
            // Normal-visibility targets are listed first, and Distinct drops IDs found by both
            // queries.
            List<int> regularTargets = GetSnapshotsWithNormalVisibility(companyID);
            
            List<int> inheritedTargets = GetSnapshotsWithIncreasedVisibility(companyID);
            return regularTargets.Concat(inheritedTargets).Distinct().ToList();
        }

        /// <summary>
        /// Builds the last-phase script over every existing non-view table. Tables in the desired
        /// schema get either in-place changes or a full recreate. A leftover Removed&lt;name&gt;
        /// table, or a Removed table whose base name is desired, means an earlier recreate did not
        /// finish, and the method throws instead of going on. Tables outside the desired schema
        /// only get Udt column fixes. Foreign-key drops are deduplicated and moved to the front
        /// before returning.
        /// </summary>
        public virtual List<CommandBase> getGenerateLastScript(DataSchema schemaToBe, List<string> possibleTables = null)// possibleTables should not to be used to generate last script because of usage of updStartSnapshot in replication
        {
            List<CommandBase> res = new List<CommandBase>();
            // This runs at once, not as part of the returned script.
            Destination.executeSingleCommand(new CmdServiceReloadMaxCompany(), new ExecutionContext(null), false);

            List<string> recreatedTables = new List<string>();

            List<string> asIs = Destination.SchemaReader.GetTableNames();

            foreach (TableHeader table in Destination.Schema.Where(s => !s.IsView)) // don't alter or delete views
            {
                TableHeader tableToBe = schemaToBe.GetTable(table.Name);

                if (tableToBe != null)
                {
                    string removedName = "Removed" + tableToBe.Name;
                    if (asIs.Any(t => t.Equals(removedName, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException($"The last update of the {tableToBe.Name} table failed, potentially resulting in data corruption. The upgrade cannot be performed. Restore the data from a backup or contact support for assistance.");
                    }
                    CmdStartTimer tmr = null;
                    // Enumerating this iterator also fills recreatedTables as a side effect. The
                    // timer goes before the first column- or table-level command, so earlier
                    // commands such as trigger adjustments fall outside the UPTrace measurement.
                    foreach (CommandBase c in getUpgradeForValrirexTable(tableToBe, table, recreatedTables))
                    {
                        if (tmr == null && (c.CommandType.HasFlag(CommandType.Column) || c.CommandType.HasFlag(CommandType.Table)))
                        {
                            res.Add(tmr = new CmdStartTimer());
                        }

                        res.Add(c);
                    }
                    if (tmr != null)
                    {
                        res.Add(generateLogUpTraceCommand(table.Name, "Adjust columns and indices of table", tmr));
                    }
                }
                else
                {
                    if (table.Name.StartsWith("Removed") && schemaToBe.GetTable(table.Name.Substring("Removed".Length)) != null)
                    {
                        throw new InvalidOperationException($"The last update of the {table.Name.Substring("Removed".Length)} table failed, potentially resulting in data corruption. The upgrade cannot be performed. Restore the data from a backup or contact support for assistance.");
                    }
                    res.AddRange(getUpdateForNonValrirexTable(table));
                }
            }

            List<TableForeignKey> redroppedForeignKeys = new List<TableForeignKey>();
            // Runs after the loop because recreatedTables is only complete then. On MySQL, natural
            // foreign keys that point at recreated tables are dropped explicitly.
            redroppedForeignKeys.AddRange(Destination.SchemaReader.GetAllNaturalForeignKeys().Where(fk => recreatedTables.Contains(fk.ReferencedTable, StringComparer.OrdinalIgnoreCase)));
            if (Destination.Platform.HasFlag(DbmsPlatform.MySql))
            {
                res.AddRange(redroppedForeignKeys.Select(fk => new CmdForeignKeyDrop(fk.Name, fk.ParentTable, null)));
            }

            res = putUniqueDropFksFirst(res);
            return res;
        }

        protected virtual bool AreDbTypesEquals(SqlDbType a, SqlDbType b)
        {
            return a == b;
        }

        protected virtual IEnumerable<CommandBase> getUpgradeForValrirexTable(TableHeader toBe, TableHeader asIs,
            List<string> recreatedTables)
        {
            // Compares the tables, then clears the flags this method handles itself: SmallDateTime
            // typing, indices matched by alternative name, differing defaults and, on PostgreSQL,
            // multiply quoted defaults. Any flag left over means the table is recreated and
            // nothing else is emitted for it.
            EntitiesComparer.Result res = EntitiesComparer.tableEquals(asIs, toBe, AreDbTypesEquals, (DialectScripter)Destination.Scripter, false);
            bool hasWrongSmallDateTimeColumns = res.HasFlag(EntitiesComparer.Result.ColumnOfWrongTypeForSmallDateTime);
            bool indexMatchedByAlternativeName = res.HasFlag(EntitiesComparer.Result.IndexMatchedByAltname);
            res &= ~(EntitiesComparer.Result.ColumnOfWrongTypeForSmallDateTime | EntitiesComparer.Result.IndexMatchedByAltname | EntitiesComparer.Result.DefaultsDiffer);

            if (Destination.Platform.HasFlag(DbmsPlatform.PostgreSql))
            {
                res &= ~EntitiesComparer.Result.MultipleQuotedDefaultsPostgres;
            }

            if (res != EntitiesComparer.Result.Equals)
            {
                // Recorded so that getGenerateLastScript can drop MySQL foreign keys that
                // reference this table.
                recreatedTables.Add(toBe.Name);
                foreach (CommandBase recreateCommand in recreateTable(asIs, toBe, Destination.isDbmsFullTextCapable()))
                {
                    yield return recreateCommand;
                }
                yield break;
            }
            // Incremental path. Commands come out in this order: trigger adjustments, Udt
            // retyping, full-text key preparation, foreign-key drops, index drops, default changes
            // and column drops, then index creates. No dropped column is therefore still used by a
            // key or index when it goes.
            foreach (CommandBase adjustIdentTriggersCommands in GetAdjustIdentTriggersCommands(toBe))
            {
                yield return adjustIdentTriggersCommands;
            }

            if (hasWrongSmallDateTimeColumns)
            {
                // Udt columns are altered to SmallDateTime when the desired column is
                // SmallDateTime or absent; for an absent column, a copy of the existing one is
                // retyped.
                foreach (TableColumn udtColumn in asIs.Columns.Where(c => c.Type == SqlDbType.Udt))
                {
                    TableColumn alteredColumn = toBe.getColumnByName(udtColumn.Name);
                    if (alteredColumn != null && alteredColumn.Type != SqlDbType.SmallDateTime)
                    {
                        continue;
                    }
                    alteredColumn = alteredColumn ?? udtColumn.ShallowCopy();
                    alteredColumn.Type = SqlDbType.SmallDateTime;
                    yield return new CmdColumnAlter() { TableName = toBe.Name, ColumnName = udtColumn.Name, definition = alteredColumn };
                }
            }

            EntitiesComparer.IsCustomFunc asIsIsCustomFunc = new EntitiesComparer.IsCustomFunc(asIs, false);

            // Only non-custom columns missing from the desired table are dropped; custom columns
            // stay.
            string[] columnsToDrop = asIs.Columns.Where(c => !asIsIsCustomFunc.IsCustomColumn(c) && toBe.getColumnByName(c.Name) == null).Select(c => c.Name).ToArray();
            // Existing indices to drop are those that match nothing and are not special. Indices
            // named Usr... are kept unless they cover a column being dropped.
            List<TableIndex> indicesToDrop = asIs.Indices.Where(ix => !indexExistsIn(ix, toBe) && !Destination.IsSpecialIndex(ix)
                                                                      && (!ix.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase) || columnsToDrop.Intersect(ix.Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase).Count() > 0)
                                                                      ).ToList();
            List<TableIndex> indicesToAdd = toBe.Indices.Where(ix => !indexExistsIn(ix, asIs) && !Destination.IsSpecialIndex(ix)).ToList();

            // When the primary key matched only by its alternative name, the desired key is added
            // as a unique, non-clustered index named <pk>_From_Schema, so PK_Order becomes
            // PK_Order_From_Schema. Any existing index with the original name or the new name is
            // scheduled for dropping.
            if (indexMatchedByAlternativeName)
            {
                int ixPk = indicesToAdd.FindIndex(x => x.IsPrimaryKey);
                if (ixPk >= 0)
                {
                    var deletePrimaryKeyIndex = asIs.Indices.FirstOrDefault(x => x.Name == indicesToAdd[ixPk].Name);
                    if (deletePrimaryKeyIndex != null)
                    {
                        if (!indicesToDrop.Contains(deletePrimaryKeyIndex))
                            indicesToDrop.Add(deletePrimaryKeyIndex);
                    }

                    var replacement = indicesToAdd[ixPk].ShallowCopy(indicesToAdd[ixPk].Name + "_From_Schema");
                    replacement.IsPrimaryKey = false;
                    replacement.IsClustered = false;
                    replacement.IsUnique = true;
                    indicesToAdd[ixPk] = replacement;

                    var toDeleteTmp = asIs.Indices.FirstOrDefault(x => x.Name == replacement.Name);
                    if (toDeleteTmp != null)
                    {
                        if (!indicesToDrop.Contains(toDeleteTmp))
                            indicesToDrop.Add(toDeleteTmp);
                    }
                }
            }

            // Outside MS SQL, the index named by the full-text index's mssqlRelatedIndexName is
            // neither added nor dropped. On PostgreSQL, the desired index of that name is put on
            // the drop list.
            TableIndex ftIndex = toBe.Indices.FirstOrDefault(ix => ix.IsFullText);
            if (ftIndex != null && !Destination.Platform.HasFlag(DbmsPlatform.MicrosoftSql))
            {
                indicesToAdd = indicesToAdd.Where(ix => !ix.Name.Equals(ftIndex.mssqlRelatedIndexName, StringComparison.OrdinalIgnoreCase)).ToList();
                indicesToDrop = indicesToDrop.Where(ix => !ix.Name.Equals(ftIndex.mssqlRelatedIndexName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (Destination.Platform.HasFlag(DbmsPlatform.PostgreSql))
                {
                    TableIndex dollarIndex = toBe.Indices.FirstOrDefault(ind => ind.Name.Equals(ftIndex.mssqlRelatedIndexName, StringComparison.OrdinalIgnoreCase));
                    if (dollarIndex != null)
                    {
                        indicesToDrop.Add(dollarIndex);
                    }
                }
            }

            // Any existing index that shares a name with an index to add is dropped first, so the
            // create does not collide on the name.
            foreach (var i in indicesToAdd)
            {
                TableIndex sameNameIndex = asIs.Indices.FirstOrDefault(p => p.Name.Equals(i.Name, StringComparison.OrdinalIgnoreCase));
                if (sameNameIndex != null && !indicesToDrop.Contains(sameNameIndex))
                {
                    indicesToDrop.Add(sameNameIndex);
                }
            }
            // A Usr index being dropped without a same-name replacement is recreated when all its
            // columns, with any Removed prefix stripped, exist in the desired table. For example,
            // a Usr index on RemovedAmount comes back on Amount, keeping its uniqueness.
            foreach (TableIndex ix in indicesToDrop)
            {
                if (ix.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase))
                {
                    if (!indicesToAdd.Any(x => string.Compare(ix.Name, x.Name, StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        string[] usr = ix.Columns.Select(c => c.Name.StartsWith("Removed", StringComparison.OrdinalIgnoreCase) ? c.Name.Substring("Removed".Length) : c.Name).Where(c => toBe.getColumnByName(c) != null).ToArray();
                        if (usr.Length == ix.Columns.Count)
                        {
                            if (ix.IsUnique)
                            {
                                indicesToAdd.Add(TableIndex.unique(ix.Name, usr));
                            }
                            else
                            {
                                indicesToAdd.Add(TableIndex.key(ix.Name, usr));
                            }
                        }
                    }
                }
            }

            // On MS SQL, when the full-text index is new and the column of its related index is a
            // GUID, an update first assigns new GUIDs to that column. The related index is then
            // re-enabled if it is disabled in the database.
            if (ftIndex != null && Destination.Platform.HasFlag(DbmsPlatform.MicrosoftSql))
            {
                if (indicesToAdd.Contains(ftIndex))
                {
                    string pkName = toBe.Indices.FirstOrDefault(ix => ix.Name.Equals(ftIndex.mssqlRelatedIndexName, StringComparison.OrdinalIgnoreCase))?.Columns.First()?.Name;
                    TableColumn pkCol = pkName == null ? null : toBe.getColumnByName(pkName);
                    if (pkCol != null && pkCol.Type == SqlDbType.UniqueIdentifier)
                    {
                        CmdUpdate noNulls = new CmdUpdate(toBe.Name);
                        noNulls.set(pkName, Yaql.newUuid());
                        yield return noNulls;
                    }
                    TableIndex disabledPk = asIs.Indices.FirstOrDefault(x => x.Name.Equals(ftIndex.mssqlRelatedIndexName, StringComparison.OrdinalIgnoreCase));
                    if (disabledPk != null && disabledPk.mssqlIsDisabled)
                    {
                        CommandBase enablePrimaryKey = new CmdEnableIndex(asIs.Name, disabledPk, true);
                        yield return enablePrimaryKey;
                    }
                }
            }


            // Keys that use a dropped column are dropped, together with MySQL's P_<key> index. On
            // MySQL, a key is also dropped when an index being dropped could serve it.
            foreach (TableForeignKey fk in asIs.ForeignKeys)
            {
                if (fk.Columns.Any(p => columnsToDrop.Contains(p.Item1)))
                {
                    yield return new CmdForeignKeyDrop(fk);
                    if (Destination.Platform.HasFlag(DbmsPlatform.MySql))
                    {
                        TableIndex fkIndex = asIs.Indices.FirstOrDefault(ix => ix.Status == TableEntityStatus.IndexForMySqlForeignKey && ix.Name == "P_" + fk.Name);
                        if (fkIndex != null)
                        {
                            yield return new CmdIndexDrop(asIs.Name, fkIndex);
                        }
                    }
                    continue;
                }
                if (Destination.Platform.HasFlag(DbmsPlatform.MySql) && indicesToDrop.Any(ix => EntitiesComparer.IsIndexAppropriateForFk(ix, fk)))
                {
                    yield return new CmdForeignKeyDrop(fk);
                }
            }

            // Primary keys are never dropped here, and full-text indices are skipped when the
            // database has no full-text support.
            foreach (TableIndex index in indicesToDrop)
            {
                if (!Destination.isDbmsFullTextCapable() && index.IsFullText)
                {
                    continue;
                }
                if (index.IsPrimaryKey)
                {
                    continue;
                }
                yield return new CmdIndexDrop(asIs.Name, index);
            }

            // Walks the columns from last to first. Matched columns may have their default
            // replaced; unmatched non-custom columns are dropped.
            for (int i = asIs.Columns.Count - 1; i >= 0; i--)
            {
                TableColumn asIsColumn = asIs.Columns[i];
                TableColumn toBeColumn = toBe.getColumnByName(asIsColumn.Name);
                if (toBeColumn != null)
                {
                    // A default is reset when it differs, with three exceptions: the company mask
                    // is left alone, a desired sequential-ID default accepts an existing NewUuid
                    // default, and a zero-mask default stored as raw 0 always counts as different.
                    // A desired empty default never removes an existing one. The new default is
                    // built on a copy carrying the existing size, scale and precision.
                    if (asIsColumn.Role != ColumnRole.CompanyMask && toBeColumn != null && !(
                        (asIsColumn.Default == toBeColumn.Default &&
                         !(asIsColumn.Default.Type == DefaultValueType.BinaryMaskZero && asIsColumn.Default.RawValue == "0")) ||
                        (toBeColumn.Default.Type == DefaultValueType.SequentialId && asIsColumn.Default.Type == DefaultValueType.NewUuid)
                        )
                        )
                    {
                        if (toBeColumn.Default.Type != DefaultValueType.Empty)
                        {
                            if (asIsColumn.Default.Type != DefaultValueType.Empty)
                            {
                                yield return new CmdColumnDefaultDrop(asIs.Name, asIsColumn);
                            }
                            TableColumn toBeColumnWithAsIsSize = toBeColumn.ShallowCopy();
                            toBeColumnWithAsIsSize.Size = asIsColumn.Size;
                            toBeColumnWithAsIsSize.Scale = asIsColumn.Scale;
                            toBeColumnWithAsIsSize.Precision = asIsColumn.Precision;
                            yield return new CmdColumnDefaultCreate() { Column = toBeColumnWithAsIsSize, TableName = asIs.Name };
                        }
                    }
                }
                else
                {
                    if (!asIsIsCustomFunc.IsCustomColumn(asIsColumn))
                    {
                        // On MS SQL, a named default constraint is dropped before its column.
                        if (asIsColumn.Default.ConstraintName != null && Destination.Platform.HasFlag(DbmsPlatform.MicrosoftSql))
                            yield return new CmdDropConstraint() { TableName = asIs.Name, ConstraintName = asIsColumn.Default.ConstraintName };
                        yield return new CmdColumnDrop() { TableName = asIs.Name, Name = asIsColumn.Name };
                    }
                }
            }

            // Indices are created last, after the column changes.
            foreach (TableIndex curIndex in indicesToAdd)
            {
                if (!Destination.isDbmsFullTextCapable() && curIndex.IsFullText)
                {
                    continue;
                }
                yield return new CmdIndexCreate(curIndex, asIs);
            }
        }

        /// <summary>
        /// For tables outside the desired schema, Udt columns with no raw default are altered to
        /// SmallDateTime. Primary-key columns, columns used by any index, and everything in
        /// DistributedCache are excluded. The column objects are retyped in place. The dictionary
        /// is keyed by exact column name, so index columns must match that spelling to be excluded.
        /// </summary>
        private IEnumerable<CommandBase> getUpdateForNonValrirexTable(TableHeader t)
        {
            Dictionary<string, CommandBase> columnAlters = new Dictionary<string, CommandBase>();
            if (string.Equals(t.Name, "DistributedCache", StringComparison.OrdinalIgnoreCase))
            {
                return columnAlters.Values;
            }
            TableIndex primaryKey = t.GetPrimaryKey();
            foreach (TableColumn c in t.Columns.Where(col => col.Type == SqlDbType.Udt))
            {
                if (primaryKey == null || !primaryKey.Columns.Any(k => k.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (string.IsNullOrWhiteSpace(c.Default.RawValue))
                    {
                        c.Type = SqlDbType.SmallDateTime;
                        columnAlters.Add(c.Name, new CmdColumnAlter() { TableName = t.Name, ColumnName = c.Name, definition = c });
                    }
                }
            }
            foreach (string indexedColumn in t.Indices.SelectMany(x => x.Columns).Select(ic => ic.Name))
            {
                columnAlters.Remove(indexedColumn);
            }
            return columnAlters.Values;
        }

        /// <summary>
        /// Stable partition: foreign-key drops come first, with repeats removed by Distinct using
        /// the command type's equality, then all other commands in their original order. Keys are
        /// therefore gone before the tables, columns or indices they depend on change.
        /// </summary>
        private List<CommandBase> putUniqueDropFksFirst(IEnumerable<CommandBase> src)
        {
            List<CommandBase> res = new List<CommandBase>();
            List<CmdForeignKeyDrop> fkDrops = new List<CmdForeignKeyDrop>();
            List<CommandBase> others = new List<CommandBase>();
            foreach (CommandBase cmd in src)
            {
                CmdForeignKeyDrop fkDrop = cmd as CmdForeignKeyDrop;
                if (fkDrop != null)
                {
                    fkDrops.Add(fkDrop);
                }
                else
                {
                    others.Add(cmd);
                }
            }
            res.AddRange(fkDrops.Distinct());
            res.AddRange(others);
            return res;
        }

        /// <summary>
        /// Compares only the number of foreign keys, not their definitions.
        /// </summary>
        protected EntitiesComparer.Result foreignKeysEqual(TableHeader asIs, TableHeader table)
        {
            if (asIs.ForeignKeys.Count != table.ForeignKeys.Count)
            {
                return EntitiesComparer.Result.ForeignKeySizesDiffer;
            }
            return EntitiesComparer.Result.Equals;
        }

        /// <summary>
        /// Collects the existing user indices that can be carried into a recreated table: Usr
        /// prefix, default status, not a primary key, and no desired index of the same name or
        /// shape. Each column must exist in the desired table, directly or as Removed&lt;name&gt;
        /// whose base name does. A single column that cannot be mapped stops the scan, the column
        /// counts then differ and the index is left out. Renamed columns produce a copy, while
        /// included columns are rewritten on the original object.
        /// </summary>
        protected IEnumerable<TableIndex> GetCustomIndices(TableHeader asIs, TableHeader toBe)
        {
            IEnumerable<TableIndex> customIndices = asIs.Indices.Where(x =>
                x.Status == default(TableEntityStatus)
                && !indexExistsIn(x, toBe)
                && !toBe.Indices.Any(ix => string.Compare(ix.Name, x.Name, StringComparison.OrdinalIgnoreCase) == 0)
                && !x.IsPrimaryKey
                && x.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase));
            List<TableIndex> res = new List<TableIndex>();
            foreach (TableIndex index in customIndices)
            {
                bool renamed = false;
                List<TableIndexOnColumn> columns = new List<TableIndexOnColumn>();
                foreach (TableIndexOnColumn column in index.Columns)
                {
                    if (toBe.getColumnByName(column.Name) == null)
                    {
                        if (!column.Name.StartsWith("Removed"))
                        {
                            break;
                        }
                        string originalName = column.Name.Remove(0, "Removed".Length);
                        if (toBe.getColumnByName(originalName) == null)
                        {
                            break;
                        }
                        columns.Add(column.ShallowCopy(originalName));
                        renamed = true;
                    }
                    else
                    {
                        columns.Add(column);
                    }
                }
                if (index.mssqlIncludedColumns != null)
                {
                    for (int j = 0; j < index.mssqlIncludedColumns.Count; j++)
                    {
                        if (index.mssqlIncludedColumns[j] != null && index.mssqlIncludedColumns[j].StartsWith("Removed"))
                        {
                            string originalName = index.mssqlIncludedColumns[j].Remove(0, "Removed".Length);
                            if (toBe.getColumnByName(originalName) == null)
                            {
                                break;
                            }
                            index.mssqlIncludedColumns[j] = originalName;
                            renamed = true;
                        }
                    }
                }
                // Example: an index on (A, RemovedB) with B desired yields a copy on (A, B). If
                // neither B nor RemovedB is desired, the index is left out.
                if (index.Columns.Count == columns.Count)
                {
                    if (renamed)
                    {
                        TableIndex copy = index.ShallowCopy(null);
                        copy.Columns = columns;
                        res.Add(copy);
                    }
                    else
                    {
                        res.Add(index);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Recreates a table in four steps: rename the existing one to Removed&lt;name&gt;, create
        /// the desired table, copy the data back, and drop the copy only when safe. Before the
        /// rename, constraints are dropped and, on MS SQL, triggers are renamed with a Removed
        /// prefix. toBe is modified in place with the merged columns, sizes and custom indices.
        /// </summary>
        public IEnumerable<CommandBase> recreateTable(TableHeader asIs, TableHeader toBe, bool fullText)
        {
            string removedName = "Removed" + toBe.Name;
            bool isRenamingTable = false;
            if (Destination.SchemaReader.TableExists(toBe.Name))
            {
                foreach (CommandBase dropConstraint in getDropConstraintsScript(asIs, fullText))
                {
                    yield return dropConstraint;
                }
                if (Destination.Platform.HasFlag(DbmsPlatform.MicrosoftSql))
                {
                    foreach (Trigger trigger in asIs.NativeTriggers.Where(t => !t.Name.StartsWith("Removed")))
                    {
                        yield return new CmdTableRename() { Name = trigger.Name, NewName = "Removed" + trigger.Name };
                    }
                }
                isRenamingTable = true;
                yield return new CmdTableRename() { Name = toBe.Name, NewName = removedName };
            }
            // isRenamingTable forces creation even if the existence check still sees the old
            // table, because the rename command has only been yielded, not necessarily run.
            if (!Destination.SchemaReader.TableExists(toBe.Name) | isRenamingTable)
            {
                if (asIs != null)
                {
                    // When the existing table has a company mask and a UsrCompanyMask column, the
                    // desired table takes over the existing CompanyMask default. If the desired
                    // table lacks CompanyMask but has CompanyID, a copy of the existing column is
                    // added.
                    if (asIs.HasCompanyMask() && asIs.IndexOfColumn("UsrCompanyMask") > 0)
                    {
                        TableColumn asIsCompanyMask = asIs.getColumnByName("CompanyMask");
                        TableColumn toBeCompanyMask = toBe.getColumnByName("CompanyMask");
                        TableColumn toBeCompanyId = toBe.getColumnByName("CompanyID");
                        if (toBeCompanyMask == null && toBeCompanyId != null)
                        {
                            toBeCompanyMask = asIsCompanyMask.ShallowCopy();
                            toBe.Columns.Add(toBeCompanyMask);
                        }
                        toBeCompanyMask.Default = asIsCompanyMask.Default;
                    }
                    foreach (TableColumn asIsColumn in asIs.Columns)
                    {
                        TableColumn toBeColumn = toBe.getColumnByName(asIsColumn.Name);
                        if (toBeColumn != null)
                        {
                            // Sizes only grow. A fixed-length or non-max variable-length desired
                            // column takes the existing size when that is larger or max, so an
                            // existing nvarchar(100) against a desired nvarchar(50) is created as
                            // nvarchar(100) and the copied data fits.
                            if (toBeColumn.isFixedLengthType() || toBeColumn.isVariableLengthType() && !toBeColumn.hasMaxLength())
                            {
                                if (asIsColumn.Size > toBeColumn.Size || asIsColumn.hasMaxLength())
                                {
                                    toBeColumn.Size = asIsColumn.Size;
                                }
                            }
                        }
                        // Scale and precision grow to the existing values in the same way when the
                        // types match.
                        if (toBeColumn != null && toBeColumn.usesPrecision() && toBeColumn.Type == asIsColumn.Type)
                        {
                            if (asIsColumn.Scale > toBeColumn.Scale)
                            {
                                toBeColumn.Scale = asIsColumn.Scale;
                            }
                            if (asIsColumn.Precision > toBeColumn.Precision)
                            {
                                toBeColumn.Precision = asIsColumn.Precision;
                            }
                        }
                        // User columns missing from the desired table are carried over, with Udt
                        // retyped to SmallDateTime.
                        if (asIsColumn.isUserObject() && toBeColumn == null)
                        {
                            if (asIsColumn.Type == SqlDbType.Udt)
                            {
                                asIsColumn.Type = SqlDbType.SmallDateTime;
                            }
                            toBe.Columns.Add(asIsColumn);
                        }
                    }
                    TableIndex[] customIndices = GetCustomIndices(asIs, toBe).ToArray();
                    if (customIndices.Length != 0)
                    {
                        toBe.Indices.AddRange(customIndices);
                    }
                }
                foreach (CommandBase createCommand in getCreateTableScript(toBe, fullText, Setting_CreateColumnsWithRawDefault))
                {
                    yield return createCommand;
                }
                if (asIs != null)
                {
                    foreach (Trigger trigger in asIs.NativeTriggers)
                    {
                        yield return new CmdNonTableCreate() { Entity = trigger };
                    }
                }
            }
            // Runs after a rename in this call, or when a Removed copy remains from earlier. The
            // copy is dropped only if the new table got data or the copy is empty, so a move that
            // produced nothing leaves the old data in place.
            if (isRenamingTable || Destination.SchemaReader.TableExists(removedName))
            {
                foreach (CommandBase moveCommand in moveData(toBe, asIs))
                {
                    yield return moveCommand;
                }
                CmdTableDrop dropRemoved = new CmdTableDrop(null) { Name = removedName };
                string commonName = toBe.Name;
                Func<PointDbmsBase, bool> canDropRemoved = pt => pt.tableHasAnyData(commonName, null) || !pt.tableHasAnyData(removedName, null);
                yield return new CmdConditional(dropRemoved, canDropRemoved);
            }
        }

        /// <summary>
        /// True when any index of the table compares equal, ignoring PostgreSQL's
        /// multiple-quoted-defaults flag.
        /// </summary>
        protected bool indexExistsIn(TableIndex index, TableHeader table)
        {
            return table.Indices
                .Select(ix => EntitiesComparer.compareIndices(index, ix, Destination.Scripter))
                .Select(r => Destination.Platform.HasFlag(DbmsPlatform.PostgreSql) ? r & ~EntitiesComparer.Result.MultipleQuotedDefaultsPostgres : r)
                .Any(r => r == EntitiesComparer.Result.Equals);
        }

        /// <summary>
        /// Returns the first key in the table whose reference matches fk, but a later matching key
        /// with the same name (case-insensitive) replaces it. Returns null when none matches.
        /// </summary>
        protected static TableForeignKey findFkInTable(TableForeignKey fk, TableHeader table)
        {
            TableForeignKey ret = null;
            foreach (TableForeignKey fkIn in table.ForeignKeys.Where(ix => EntitiesComparer.compareReferences(fk, ix, true) == EntitiesComparer.Result.Equals))
            {
                if (ret == null)
                {
                    ret = fkIn;
                }
                else
                {
                    if (fkIn.Name.Equals(fk.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        ret = fkIn;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds INSERT ... SELECT commands from Removed&lt;name&gt; into the new table, in
        /// batches of 50,000 rows paged by primary-key value. Each value is COALESCE(old column,
        /// default from getDefaultToInsertIntoColumn), so NULLs in the old data become valid values
        /// for NOT NULL columns. tstamp is skipped.
        /// </summary>
        protected virtual IEnumerable<CommandBase> moveData(TableHeader toBe, TableHeader asIs)
        {
            CommandBase makeInsertSelect(YaqlCondition condition)
            {
                CmdInsertSelect cmdInsertSelect = new CmdInsertSelect(toBe, asIs, "Removed" + toBe.Name)
                {
                    Condition = condition,
                    BatchSize = 50_000,
                    paging = CmdInsertSelect.PagingMethod.OffsetByPkValue
                };

                foreach (TableColumn column in toBe.Columns)
                {
                    if (column.Name.Equals("tstamp", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    YaqlScalar def;
                    // A new identity column named Company<X> is filled from the old column <X>, so
                    // CompanyOrderID is filled from OrderID. UsrCompanyMask gets an empty byte
                    // array.
                    if (column.Identity && column.Name.StartsWith("Company", StringComparison.OrdinalIgnoreCase) && asIs.IndexOfColumn(column.Name) < 0)
                    {
                        string sourceCol = column.Name.Substring("Company".Length);
                        def = Yaql.coalesce(
                            Yaql.column(sourceCol),
                            Yaql.constant(getDefaultToInsertIntoColumn(toBe.Name, column), column.Type).EnsureScalarTypes(new Dictionary<YaqlSchemaTable, List<TableColumn>>(), column.Type, Destination.Platform)
                        );
                    }
                    else if (column.Name.Equals("UsrCompanyMask", StringComparison.OrdinalIgnoreCase))
                    {
                        def = Yaql.constant(Array.Empty<byte>(), SqlDbType.Variant);
                    }
                    else
                    {
                        def = Yaql.coalesce(
                            Yaql.column(column.Name),
                            Yaql.constant(getDefaultToInsertIntoColumn(toBe.Name, column), column.Type).EnsureScalarTypes(new Dictionary<YaqlSchemaTable, List<TableColumn>>(), column.Type, Destination.Platform)
                        );
                    }
                    cmdInsertSelect.AssignValues.Add(column.Name, def);
                }

                return cmdInsertSelect;
            }

            // With DatabaseRecordStatus there is one insert per value of the status enum, each
            // filtered to that status; otherwise there is one insert with no filter.
            if (asIs.HasDatabaseRecordStatus())
            {
                foreach (var status in Enum.GetValues(typeof(DatabaseRecordStatus)))
                {
                    yield return makeInsertSelect(Yaql.eq<int>(Yaql.column("DatabaseRecordStatus"), (int)status));
                }
            }
            else
            {
                yield return makeInsertSelect(null);
            }
        }

        /// <summary>
        /// Plans foreign-key changes. Orphaned keys are dropped first. Each desired key is created,
        /// kept, or dropped and recreated, and non-user keys present only in the database are
        /// dropped. A key is recreated when its implementation (native or trigger) changes, a
        /// native key's references differ, its table gained DeletedDatabaseRecord in the first
        /// phase, or the existing key has CreateShouldBeForced set.
        /// </summary>
        public List<CommandBase> getAdjustFkScript(IDataSchema toBecome)
        {
            var needed = new List<ForeignKeyBeingAdjusted>();
            foreach (var k in Destination.SchemaReader.GetOrphanedFks())
            {
                needed.Add(new ForeignKeyBeingAdjusted { NeededAction = ForeignKeyBeingAdjusted.Action.Drop, Key = k });
            }
            // When the desired schema is the database's own schema object, a missing key throws
            // and the extra-key drop pass is skipped.
            bool wrongEnvironment = ReferenceEquals(toBecome, Destination.Schema);
            foreach (TableHeader t in toBecome.GetTableNames().Select(toBecome.GetTable))
            {
                TableHeader curInDb = Destination.Schema.GetTable(t.Name);
                foreach (TableForeignKey fk in t.ForeignKeys)
                {
                    adjustFk(fk);
                    TableForeignKey curInDbFk = findFkInTable(fk, curInDb);
                    // The implementation is decided from the current database tables and stored on
                    // the desired key; an existing key with no implementation set counts as
                    // native.
                    TableForeignKey.Implementation implementation =
                        TableForeignKey.getImplementationOn(Destination.Schema.GetTable(fk.ReferencedTable), Destination.Schema.GetTable(fk.ParentTable));
                    fk.implementation = implementation;
                    if (curInDbFk == null)
                    {
                        if (wrongEnvironment)
                        {
                            throw new InvalidOperationException("Trying to add FK into the same database");
                        }
                        else
                        {
                            needed.Add(new ForeignKeyBeingAdjusted { ParentTable = curInDb, NeededAction = ForeignKeyBeingAdjusted.Action.Create, Key = fk });
                        }
                    }
                    else
                    {
                        bool checkImplementation = (curInDbFk.implementation.GetValueOrDefault(TableForeignKey.Implementation.NativeFk) != implementation);
                        checkImplementation |= (implementation == TableForeignKey.Implementation.NativeFk && EntitiesComparer.compareReferences(curInDbFk, fk, false) != EntitiesComparer.Result.Equals);
                        HashSet<string> addedColumns;
                        if (!checkImplementation && AddedColumns.TryGetValue(t.Name, out addedColumns) && addedColumns.Contains("DeletedDatabaseRecord"))
                        {
                            checkImplementation = true;
                        }

                        checkImplementation = checkImplementation || curInDbFk.CreateShouldBeForced;

                        if (checkImplementation)
                        {
                            needed.Add(new ForeignKeyBeingAdjusted { ParentTable = curInDb, NeededAction = ForeignKeyBeingAdjusted.Action.Drop, Key = curInDbFk });
                            needed.Add(new ForeignKeyBeingAdjusted { ParentTable = curInDb, NeededAction = ForeignKeyBeingAdjusted.Action.Create, Key = fk });
                        }
                        else
                        {
                            needed.Add(new ForeignKeyBeingAdjusted { ParentTable = curInDb, NeededAction = ForeignKeyBeingAdjusted.Action.Keep, Key = curInDbFk });
                        }
                    }
                }
                if (!wrongEnvironment && curInDb != null && curInDb.ForeignKeys != null)
                {
                    for (int i = 0; i < curInDb.ForeignKeys.Count; i++)
                    {
                        TableForeignKey curInDbFK = curInDb.ForeignKeys[i];
                        if (!curInDbFK.isUserObject() && findFkInTable(curInDbFK, t) == null)
                        {
                            needed.Add(
                                new ForeignKeyBeingAdjusted
                                {
                                    ParentTable = curInDb,
                                    NeededAction = ForeignKeyBeingAdjusted.Action.Drop,
                                    Key = curInDbFK
                                }
                            );
                        }
                    }
                }
            }
            return makeForeignsCreationScript(needed);
        }

        /// <summary>
        /// Turns the requests into commands. Each request's referenced table must exist in the
        /// database schema, otherwise KeyNotFoundException is thrown. Native keys get create or
        /// drop commands, and every non-keep action is wrapped with a timer and an UPTrace row.
        /// Trigger-based requests, kept ones included, are grouped by referenced table and emitted
        /// at the end as one multi-key trigger command per table.
        /// </summary>
        private List<CommandBase> makeForeignsCreationScript(IEnumerable<ForeignKeyBeingAdjusted> requests)
        {
            List<CommandBase> commands = new List<CommandBase>();

            var tableToIndices = Destination.Schema.ToDictionary(k => k.Name, v => v.Indices, StringComparer.OrdinalIgnoreCase);
            var createTriggersForFk = new Dictionary<TableHeader, List<ForeignKeyBeingAdjusted>>(new TableHeader.NameCompararerCi());
            foreach (var request in requests)
            {
                TableForeignKey fk = request.Key;
                ForeignKeyBeingAdjusted.Action action = request.NeededAction;
                TableHeader parentTable = request.ParentTable;
                TableHeader referencedTable = Destination.Schema.GetTable(fk.ReferencedTable);

                if (referencedTable == null)
                {
                    throw new KeyNotFoundException("Table " + fk.ReferencedTable + " not found in provided model");
                }

                CmdStartTimer tmr = null;
                if (request.NeededAction != ForeignKeyBeingAdjusted.Action.Keep)
                {
                    commands.Add(tmr = new CmdStartTimer());
                }

                if (IsNativeFk(fk.implementation))
                {
                    if (action == ForeignKeyBeingAdjusted.Action.Create)
                    {
                        commands.AddRange(getRegularFkCreationScript(tableToIndices, fk, parentTable, referencedTable));
                    }
                    else if (action == ForeignKeyBeingAdjusted.Action.Drop)
                    {
                        commands.Add(new CmdForeignKeyDrop(fk.Name, fk.ParentTable, null));

                        // MySql creates an index when there is no index that could be used for FK.
                        if (Destination.Platform.HasFlag(DbmsPlatform.MySql))
                        {
                            // When the request has no ParentTable, the table is looked up in the
                            // schema by the key's parent name.
                            TableHeader fkParentTable = request.ParentTable ?? Destination.Schema.GetTable(fk.ParentTable);
                            TableIndex idx = fkParentTable?.Indices.FirstOrDefault(ix => ix.Status == TableEntityStatus.IndexForMySqlForeignKey && ix.Name == "P_" + fk.Name);
                            if (idx != null)
                            {
                                commands.Add(new CmdIndexDrop(fkParentTable.Name, idx));
                            }
                        }
                    }
                }
                else
                {
                    List<ForeignKeyBeingAdjusted> fkList;
                    if (!createTriggersForFk.TryGetValue(referencedTable, out fkList))
                    {
                        fkList = new List<ForeignKeyBeingAdjusted>();
                        createTriggersForFk.Add(referencedTable, fkList);
                    }
                    fkList.Add(request);
                }
                if (tmr != null)
                {
                    commands.Add(generateLogUpTraceCommand(fk.Name, request.NeededAction.ToString() + " foreign key", tmr));
                }
            }

            // Drops are moved to the front before the trigger commands are appended, so the
            // trigger commands stay last.
            commands = putUniqueDropFksFirst(commands);
            commands.AddRange(createTriggersForFk.Select(kv => new CmdMultiFkTriggerCreate() { ForeignKeys = kv.Value, referencedTable = kv.Key }));

            return commands;
        }

        /// <summary>
        /// No implementation set counts as native.
        /// </summary>
        protected virtual bool IsNativeFk(TableForeignKey.Implementation? implementation)
        {
            return !implementation.HasValue || implementation == TableForeignKey.Implementation.NativeFk;
        }

        /// <summary>
        /// Produces one WatchDog insert per table name, all with the given company ID; every
        /// command shares the same column list instance.
        /// </summary>
        public static List<CommandBase> getCmdInsertWatchDogForTables(int companyId, IEnumerable<string> tableNames)
        {
            List<YaqlColumn> cols = new List<YaqlColumn> { "CompanyID", "TableName" };
            return tableNames.Select(tn => (CommandBase)new CmdInsert("WatchDog")
            {
                Columns = cols,
                FirstRow =
                {
                    Yaql.constant(companyId, SqlDbType.Variant),
                    Yaql.constant(tn, SqlDbType.Variant)
                }
            }).ToList();
        }
    }
}
