/*
 * Builds the SQL text of a DELETE from a target table, optional joins, a condition and a row
 * limit, and reshapes the command for dialects that cannot run a joined or limited DELETE
 * directly. getSQL first calls AdaptToExecutedBy, which once per instance may move the condition
 * and limit into a subquery: a ctid IN subquery, a WITH block, or a joined aliased subquery. It
 * then emits TOP, the target alias, FROM, joins or USING, WHERE and LIMIT according to the
 * scripter's dialect flags. ValidateTableNames should run before scripting, because it loads the
 * schema whose primary key drives the self-join conditions. Two subclasses replace the executor so
 * the same statement is rerun until it deletes nothing.
 */
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JALMEFEN.DbServices.Points.MySql;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using System.Text;
using System;

namespace JALMEFEN.DbServices.Commands.Data
{
	/// <summary>
	/// Clause DELETE.
	/// </summary>
	[DebuggerDisplay("{ToStringDetailed}")]
	public class CmdDelete : CommandBase, YaqlRestrictedQuery
	{
		/// <summary>
		/// Filter of the rows to delete. Adaptation may move it into a subquery and put a
		/// row-matching condition in its place.
		/// </summary>
		public YaqlCondition Condition { get; set; }

		/// <summary>
		/// The table to be deleted.
		/// </summary>
		public YaqlSchemaTable Table;

		/// <summary>
		/// Maximum rows to delete; zero or less means no limit. Adaptation resets it to 0 once the
		/// limit lives in a subquery, so the outer statement gets no TOP or LIMIT.
		/// </summary>
		public int LimitRows;

        /// <summary>
        /// Schema of the target table, set only by ValidateTableNames. While it is null, no
        /// primary-key self-join is built, and adaptation falls back to columns named in join
        /// conditions.
        /// </summary>
        private TableHeader MainTable;

        /// <summary>
        /// Row-selecting subquery emitted as a WITH block before DELETE. It is set only when
        /// adaptation runs for a dialect that accepts WITH in a joined DELETE, and is otherwise
        /// null.
        /// </summary>
        private JALMEFEN.DbServices.QueryObjectModel.YaqlTableQuery MultiTableDeleteWithLimitSelfSubQuery;
        /// <summary>
        /// Name of the WITH block, or of the aliased subquery when WITH is unsupported; every
        /// matching condition reaches subquery columns through it.
        /// </summary>
        private const string MultiTableDeleteLimitSelfSubQueryAlias = "subQueryTable";

        /// <summary>
        /// Guards <see cref="AdaptToExecutedBy"/> so the adaptation is performed only once,
        /// even though <see cref="getSQL"/> may be enumerated many times.
        /// </summary>
        private bool _adapted;

        /// <summary>
        /// Join tables used in DELETE (UPDATE JOIN or USING)
        /// </summary>
        private readonly List<YaqlJoin> JoinedTables;
        /// <summary>
        /// Exposes the same list instance, so adaptation clearing or extending it is visible
        /// through this property.
        /// </summary>
        public List<YaqlJoin> Joins { get => JoinedTables;}

		/// <summary>
		/// Создание команды DELETE
		/// </summary>
		/// <param name="table"> таблица из который производится удаление</param>
		/// <param name="joins"> список таблиц необходимых для всех сложных связей</param>
		public CmdDelete(YaqlSchemaTable table, List<YaqlJoin> joins = null)
		{
			Table = table;
			// A null joins argument becomes an empty list, so the later Any, All and Clear calls
			// need no null check.
			JoinedTables = joins ?? new List<YaqlJoin>();
		}

        /// <summary>
        /// Yields exactly one statement. After limit adaptation on a dialect with WITH and USING,
        /// its shape is like WITH subQueryTable AS (SELECT ... LIMIT 10) DELETE FROM t USING
        /// subQueryTable WHERE t.ctid = subQueryTable.__rowid.
        /// </summary>
        public override IEnumerable<string> getSQL(CommandScripter sql, SqlGenerationOptions options = null)
        {
			// Must run before anything below is read, because it may rewrite Condition, LimitRows,
			// Joins and the WITH subquery.
			AdaptToExecutedBy(sql);

			var builder = MultiTableDeleteWithLimitSelfSubQuery == null 
				? new StringBuilder()
				: new StringBuilder("WITH " + sql.quoteTable(MultiTableDeleteLimitSelfSubQueryAlias) + " AS ")
					.Append(MultiTableDeleteWithLimitSelfSubQuery.ToSql(sql, options))
					.Append(' ');

            builder.Append("DELETE ");

			// The cast assumes the scripter is a DialectScripter. LimitRows is passed as it stands
			// after adaptation.
			builder.Append(((DialectScripter)sql).scriptTopClauseIfApplicable(LimitRows));

            // Also true when there are no joins, since All over an empty list is true.
            bool isSetupByInnerJoin = JoinedTables.All(j=>j.Join == YaqlJoinType.INNER);

            // Joins are turned into USING sources plus WHERE only when the dialect uses USING, at
            // least one join exists, every join is INNER and no WITH subquery was set up. A WITH
            // subquery emits its own USING further down.
            bool mainTableUsingJoin = sql.UsingJoins && JoinedTables.Any() && isSetupByInnerJoin && MultiTableDeleteWithLimitSelfSubQuery == null;

            // For dialects that cannot self-join the target in a joined DELETE, the target is
            // listed a second time under an alias made of its name doubled, tied back by primary
            // key equalities.
            bool hasMultiJoin = !sql.areJoinedUpdateTablesAllowSelfJoin() && Table != null && !mainTableUsingJoin;
			string multiJoinSubQuery = "";
            if (hasMultiJoin && JoinedTables.Any())
            {
                // Adds primary key equalities between the doubled alias and the table's alias or
                // name to Condition. This does nothing when there is no schema or no primary key.
                AddSelfJoinCondition(MainTableAlias(sql), string.IsNullOrWhiteSpace(Table.Alias) ? Table.Name : Table.Alias);
                multiJoinSubQuery = sql.quoteTable(Table.Name)
                     + " " + sql.quoteTable(MainTableAlias(sql))
                     + " " + (sql.UsingJoins ? "USING" : "")
					 + " ";
            }

            bool hasJoins = JoinedTables.Any();
            // Dialects that allow an alias between DELETE and FROM name the target there. With
            // joins outside the USING path, the alias or quoted table name is written; otherwise
            // only an existing alias is.
            bool isGenericAlias = sql.AllowedAliasFrom;
            if (isGenericAlias)
            {
                if (hasJoins && !mainTableUsingJoin)
                {
                    builder.Append(string.IsNullOrWhiteSpace(Table.Alias) ? sql.quoteTable(Table.Name) : sql.quoteColumn(Table.Alias)).Append(" ");
                }
                else if (!string.IsNullOrWhiteSpace(Table.Alias))
                    builder.Append(sql.quoteColumn(Table.Alias)).Append(" ");
            }

            builder.Append("FROM ");

            // multiJoinSubQuery is non-empty exactly when the branch above ran, so this equals
            // hasMultiJoin with joins present.
            bool addTableName = hasMultiJoin && !string.IsNullOrEmpty(multiJoinSubQuery);
            if (addTableName)
            {
				builder.Append(multiJoinSubQuery);
			}

			builder.Append(Table.ToSql(sql, options)).Append(" ");

			// A WITH subquery is brought in through USING, but not when the doubled-alias prefix
			// was written.
			if (!addTableName && MultiTableDeleteWithLimitSelfSubQuery != null)
			{
				builder.Append("USING ");
				builder.Append(sql.quoteTable(MultiTableDeleteLimitSelfSubQueryAlias));
			}


            // Join sources become USING entries, and their ON conditions are ANDed with Condition
            // into WHERE. For example, two join conditions plus a filter give a three-part AND,
            // while a single condition is used unwrapped.
            if (mainTableUsingJoin)
            {
                builder.Append("USING ");

                // add joined tables and source of joined rows to FROM list
                builder.Append(string.Join(", ", JoinedTables.Select(j => j.Source.ToSql(sql, options).TrimEnd())));
                // gather all conditions into one and add inside WHERE clause
                var conditionsList = JoinedTables.Select(j => j.Condition).Where(c=>c != null).ToList();
                if (Condition != null)
                {
					conditionsList.Add(Condition);
                }
                if (conditionsList.Any())
                {
                    var filters = conditionsList.Count == 1
                    ? conditionsList[0]
                    : new ConditionOnManyConditions(conditionsList, ConditionOnManyConditions.OpCode.And);
                    string joinFilter = filters.ToSql(sql, options);
                    if (!string.IsNullOrWhiteSpace(joinFilter))
                        builder.Append(" WHERE ").Append(joinFilter);
                }
            }
            else
            {
                // Outside the USING path, each join renders itself after the table, followed by
                // the original condition.
                foreach (YaqlJoin join in JoinedTables)
                    builder.Append(join.toSql(sql, options));

                //append WHERE clause as is
                if (Condition != null)
                {
                    var filterString = Condition.ToSql(sql, options);
                    if (!string.IsNullOrWhiteSpace(filterString))
                        builder.Append(" WHERE ").Append(filterString);
                }
            }

			// Trailing LIMIT for dialects that use one, taken from the possibly reset LimitRows.
			builder.Append(((DialectScripter)sql).scriptLimitClauseIfApplicable(LimitRows));

            yield return builder.ToString();
        }

        /// <summary>
        /// Re-shapes this command to fit the dialect of the scripter it is executed by, when that
        /// dialect lacks support for DELETE with joins or with a row limit. Runs once.
        /// </summary>
        private void AdaptToExecutedBy(CommandScripter commandScripter)
        {
            // getSQL may be enumerated more than once. Adapting again would push the already moved
            // condition and limit into yet another subquery.
            if (_adapted)
            {
                return;
            }
            _adapted = true;

            // Joins of type Main do not count here.
            bool hasJoins = Joins.Any(j => j.Join != YaqlJoinType.Main);
            // USING dialects with real joins are always adapted, even without a row limit, so
            // target rows are matched through a subquery.
            if (commandScripter.UsingJoins && hasJoins && Joins.Any())
            {
	            AdaptMultiTableDeleteWithLimit(commandScripter);
	            return;
            }

            // Nothing changes when there is no limit or the dialect supports a limited multi-table
            // delete. The single-table case below is also reached only when that support is
            // missing.
            if (LimitRows <= 0 || commandScripter.IsSupportMultiTableDeleteWithLimit())
            {
                return;
            }

            // Any join, including Main ones, goes through the multi-table rewrite.
            if (Joins.Any())
            {
                AdaptMultiTableDeleteWithLimit(commandScripter);
                return;
            }

            // A limited single-table delete falls back to the ctid subquery only when the dialect
            // lacks direct support for it.
            if (!commandScripter.IsSupportSingleTableDeleteWithLimit())
            {
                AdaptSingleTableDeleteWithLimit();
                return;
            }
        }

        private void AdaptSingleTableDeleteWithLimit()
        {
            // DELETE FROM t WHERE ctid IN (SELECT ctid FROM t WHERE ... LIMIT n)
            var ctid = new YaqlColumn("ctid");
            var selectCtid = new YaqlVectorQueryLimited(Table, (List<YaqlJoin>)null)
            {
                Condition = Condition,
                LimitRows = LimitRows,
                Column = ctid
            };

            // The limit now sits in the subquery; clearing it here keeps getSQL from adding TOP or
            // LIMIT to the outer DELETE.
            LimitRows = 0;
            Condition = new ConditionScalarInVectorQuery(ctid, selectCtid);
        }

        /// <summary>
        /// Replaces joins, filter and limit with a subquery over the original joins that picks the
        /// limited set of target rows. It then matches the target to that subquery by ctid, by
        /// primary key, or by main-table columns found in join conditions. The subquery becomes a
        /// WITH block when the dialect allows it, and a joined subquery aliased subQueryTable
        /// otherwise.
        /// </summary>
        private void AdaptMultiTableDeleteWithLimit(CommandScripter commandScripter)
        {
            // With WITH support, the WITH prefix in getSQL names the block, so the subquery gets
            // no alias of its own.
            string selfAlias = commandScripter.IsWithSupportedInDeleteWithJoin() ? null : MultiTableDeleteLimitSelfSubQueryAlias;
            var mainTableReference = string.IsNullOrWhiteSpace(Table.Alias) ? Table.Name : Table.Alias;
            var usingJoins = commandScripter.UsingJoins;

            var selfSubColumns = new List<YaqlScalarAlilased>();
            YaqlCondition subConditionSelfJoinOnMainTable;
            YaqlCondition conditionOnJoin;
            // USING dialects match rows by ctid, which the subquery exposes as __rowid. Both
            // conditions are the same equality.
            if (usingJoins)
            {
                selfSubColumns.Add(new YaqlScalarAlilased(new YaqlColumn("ctid", mainTableReference), "__rowid"));
                var subCondition = new YaqlColumn("__rowid", MultiTableDeleteLimitSelfSubQueryAlias);
                var outCondition = new YaqlColumn("ctid", mainTableReference);
                subConditionSelfJoinOnMainTable = Yaql.eq(outCondition, subCondition);
                conditionOnJoin = Yaql.eq(outCondition, subCondition);
            }
            else if (MainTable?.GetPrimaryKey() != null)
            {
                // Each key column is selected in the subquery and compared by name on both sides.
                // For example, key (a, b) gives t.a = subQueryTable.a AND t.b = subQueryTable.b,
                // wrapped in an AND even for a single column.
                var pk = MainTable.GetPrimaryKey();
                var conditionSelf = new List<YaqlCondition>();
                var conditionForJoin = new List<YaqlCondition>();

                foreach (var indexColumn in pk.Columns)
                {
                    var column = new YaqlScalarAlilased(new YaqlColumn(indexColumn.Name, mainTableReference));

                    selfSubColumns.Add(column);

                    var filter = new ConditionOnScalars(
                        new YaqlColumn(indexColumn.Name, mainTableReference),
                        ConditionOnScalars.OpCode.Equal,
                        new YaqlColumn(indexColumn.Name, MultiTableDeleteLimitSelfSubQueryAlias)
                    );
                    conditionSelf.Add(filter);

                    var clone = new ConditionOnScalars(
                        new YaqlColumn(indexColumn.Name, mainTableReference),
                        ConditionOnScalars.OpCode.Equal,
                        new YaqlColumn(indexColumn.Name, MultiTableDeleteLimitSelfSubQueryAlias)
                    );
                    conditionForJoin.Add(clone);
                }
                subConditionSelfJoinOnMainTable = new ConditionOnManyConditions(conditionSelf, ConditionOnManyConditions.OpCode.And);
                conditionOnJoin = new ConditionOnManyConditions(conditionForJoin, ConditionOnManyConditions.OpCode.And);
            }
            else
            {
                // Without a key, main-table columns are collected from column-to-column join
                // conditions whose table alias is the main alias or name, keeping one per column
                // name. Other condition types are ignored.
                var joinColumns = Joins
                    .Select(join => join.Condition)
                    .OfType<ConditionOnScalars>()
                    .SelectMany(conditionOn => new YaqlScalar[] { conditionOn.First, conditionOn.Second }.OfType<YaqlColumn>())
                    .Where(joinOn => joinOn.TableAlias == mainTableReference || joinOn.TableAlias == Table.Name)
                    .GroupBy(col => col.Name)
                    .Select(g => g.First())
                    .ToList();

                // Without any such column, subquery rows cannot be tied back to the target, so
                // adaptation fails here.
                if (joinColumns.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"Cannot adapt multi-table DELETE with LIMIT: no join columns from main table '{Table.Name}' found in join conditions. Provide primary key metadata or use simple ConditionOnScalars join predicates.");
                }

                var conditionSelf = new List<YaqlCondition>();
                var conditionForJoin = new List<YaqlCondition>();

                foreach (var joinColumn in joinColumns)
                {
                    selfSubColumns.Add(new YaqlScalarAlilased(joinColumn));

                    var self = new YaqlColumn(joinColumn.Name, MultiTableDeleteLimitSelfSubQueryAlias);

                    // conditionSelf keeps the column with the qualifier found in the join
                    // condition, while conditionForJoin requalifies it with the main table's alias
                    // or name.
                    conditionSelf.Add(Yaql.eq(joinColumn, self));
                    conditionForJoin.Add(Yaql.eq(new YaqlColumn(joinColumn.Name, mainTableReference), self));
                }

                // A single equality is used as is; several are ANDed.
                subConditionSelfJoinOnMainTable = conditionSelf.Count == 1
                    ? conditionSelf[0]
                    : new ConditionOnManyConditions(conditionSelf, ConditionOnManyConditions.OpCode.And);
                conditionOnJoin = conditionForJoin.Count == 1
                    ? conditionForJoin[0]
                    : new ConditionOnManyConditions(conditionForJoin, ConditionOnManyConditions.OpCode.And);
            }

            // The subquery carries the original condition and limit. Joins is copied into a new
            // list because it is cleared next.
            var subQuery = new YaqlTableQuery(
                Table,
                new List<YaqlJoin>(Joins),
                selfAlias
            )
            {
                Condition = Condition,
                LimitRows = LimitRows
            };

            subQuery.Columns.AddRange(selfSubColumns);

            // Clearing after the copy leaves the subquery's joins intact while the outer statement
            // loses them.
            Joins.Clear();

            LimitRows = 0;
            // On the WITH path, getSQL emits the block plus a USING over its name, and this
            // condition selects the matching target rows.
            if (commandScripter.IsWithSupportedInDeleteWithJoin())
            {
                MultiTableDeleteWithLimitSelfSubQuery = subQuery;
                Condition = conditionOnJoin;
                return;
            }

            // Otherwise the aliased subquery becomes the only join, with an ON condition that
            // matches target rows. The outer filter is dropped because it already applies inside
            // the subquery.
            var join = new YaqlJoinCommon(subQuery)
            {
                Condition = subConditionSelfJoinOnMainTable
            };
            Joins.Add(join);
            Condition = null;
        }

        /// <summary>
        /// Adds to the current condition an equality on each primary key column
        /// between the main table alias and the given table alias.
        /// </summary>
        /// <param name="mainTableAlias"></param>
        /// <param name="tableAlias"></param>
        private void AddSelfJoinCondition(string mainTableAlias, string tableAlias)
        {
            // Without schema or primary key, Condition stays unchanged.
            if (MainTable == null)
            {
                return;
            }
            var pk = MainTable.GetPrimaryKey();
            if (pk == null)
            {
                return;
            }

            var conditions = new List<YaqlCondition>();
            // An existing filter is kept as the first operand of the AND.
            if (Condition != null)
            {
                conditions.Add(Condition);
            }

            foreach (var indexColumn in pk.Columns)
            {
                conditions.Add(
                    new ConditionOnScalars(
                        new YaqlColumn(indexColumn.Name, mainTableAlias),
                        ConditionOnScalars.OpCode.Equal,
                        new YaqlColumn(indexColumn.Name, tableAlias)
                    )
                );
            }

            Condition = new ConditionOnManyConditions(conditions, ConditionOnManyConditions.OpCode.And);
        }

        /// <summary>
        /// Doubles the table name; for example, orders gives ordersorders.
        /// </summary>
        private string MainTableAlias(CommandScripter sql)
        {
            return Table.Name + Table.Name;
        }

        /// <summary>
        /// Returns expected number of rows affected by the statement. It can be NULL (ignore the result)
        /// </summary>
        /// <param name="iStatement"></param>
        protected override int? GetExpectedQueryResult(int iStatement)
        {
            // Returns the same expected count for every statement index. Null means the affected
            // count is not checked.
            return this.ExpectedRowsToDelete;
        }

        public override CommandType CommandType => CommandType.Data | CommandType.Delete;

		public override string ToString()
		{
			return "Delete from " + Table.Name;
		}

        public override string ToStringDetailed
        {
            get
            {
                // Always rendered with the MySQL scripter, whatever dialect executes the command,
                // and shown by DebuggerDisplay. A missing condition prints as 1 > 0.
                var sql = MySqlScripter.Instance;

                return string.Format("Delete from {0} WHERE {1}",
					sql.quoteTable(Table.Name),
                    Condition == null ? "1 > 0" : Condition.ToSql(sql, null));
            }
        }

        public override void ValidateTableNames(IDataSchema validNames)
        {
            Table.ValidateTableName(validNames);

            foreach (YaqlJoin join in this.JoinedTables)
                join.ValidateTableNames(validNames);

            if (Condition != null)
                Condition.ValidateTableNames(validNames);

            // This is the only place MainTable is set, so it must run before getSQL for the
            // primary-key based conditions to be built.
            MainTable = validNames.GetTable(Table.Name);
        }

        public override string AffectedTable => Table.Name;

        /// <summary>
        /// Static, so it applies to every CmdDelete and subclass instance at once. When set, a
        /// false timeout skips to the next query instead of using the base handling.
        /// </summary>
        public static bool SkipQueryOnFalseTimeout = false;
        internal override ActionOnException whatToDoOnFalseTimeout(PointDbmsBase point, ref int? lastExecResult, int iAttempt)
        {
            if (SkipQueryOnFalseTimeout)
                return ActionOnException.SkipToNextQuery;
            return base.whatToDoOnFalseTimeout(point, ref lastExecResult, iAttempt);
        }

        /// <summary>
        /// Replaces any existing condition rather than combining with it, and returns this for
        /// chaining.
        /// </summary>
        public CmdDelete where(YaqlCondition yaqlCondition)
        {
            this.Condition = yaqlCondition;
            return this;
        }

        public int? ExpectedRowsToDelete;
	}

    /// <summary>
    /// Delete command whose executor reruns the same statement up to RepeatCount times and stops
    /// early once a run deletes nothing.
    /// </summary>
    public class CmdRepeatableDelete : CmdDelete
    {
        public int RepeatCount { get; set; }

        public CmdRepeatableDelete(YaqlSchemaTable table, List<YaqlJoin> joins = null) : base(table, joins) {}

        public override CommandExecutor CreateExecutor(PointDbmsBase point, ExecutionContext context)
        {
            return new RepeatableExecutor<CmdRepeatableDelete>(point, this, context, RepeatCount);
        }

        private class RepeatableExecutor<TCmd> : DefaultExecutor<TCmd> where TCmd : CommandBase
        {
            private readonly int repeatCount;

            public RepeatableExecutor(PointDbmsBase point, TCmd command, ExecutionContext context, int rc) : base(point, command, context)
            {
                repeatCount = rc;
            }

            /// <summary>
            /// Returns the affected count of the last run and reports the average seconds per run.
            /// With RepeatCount 3 the loop runs with count 2, 1 and 0, so at most three times, and
            /// a run returning 0 ends it. A RepeatCount of 0 or less runs nothing, returns 0 and
            /// reports 0 seconds.
            /// </summary>
            protected override int executeDbCommand(IDbCommand cmd, out double secondsSpent)
            {
                var sw = Stopwatch.StartNew();
                int times = 0;
                var res = 0;
                try
                {
                    var count = repeatCount - 1;
                    // Command preparation is done once, before the loop, since the same command
                    // object is executed on every run.
                    DbAdapterBase.CorrectCommand(cmd);
                    while (count >= 0)
                    {
                        ++times;
                        res = cmd.ExecuteNonQuery();
                        if (res == 0)
                            count = -1;
                        else
                            --count;
                    }
                    return res;
                }
                finally
                {
                    if (sw.IsRunning)
                        sw.Stop();
                    // The finally block sets the out value even when a run throws. times includes
                    // the run in progress, so a failing run counts in the average.
                    secondsSpent = times == 0 ? 0 : ((double)sw.ElapsedTicks / Stopwatch.Frequency) / times;
                }
            }
        }
    }

    /// <summary>
    /// Delete command with a fixed condition and limit whose executor reruns the statement until a
    /// run reports no affected rows. Where the dialect applies the limit, each run removes at most
    /// LimitRows rows.
    /// </summary>
    public class CmdDeleteAll : CmdDelete
    {
        public CmdDeleteAll(YaqlSchemaTable table, YaqlCondition condition, int limitRows, List<YaqlJoin> joins = null) : base(table, joins) { Condition = condition; LimitRows = limitRows; }

        public override CommandExecutor CreateExecutor(PointDbmsBase point, ExecutionContext context)
        {
            return new InfiniteRepeatableExecutor<CmdDeleteAll>(point, this, context);
        }

        private class InfiniteRepeatableExecutor<TCmd> : DefaultExecutor<TCmd> where TCmd : CommandBase
        {
            public InfiniteRepeatableExecutor(PointDbmsBase point, TCmd command, ExecutionContext context) : base(point, command, context)
            { }

            protected override int executeDbCommand(IDbCommand cmd, out double secondsSpent)
            {
                var sw = Stopwatch.StartNew();
                int times = 0;
                // Starting at 1 guarantees at least one run. The loop ends on the first result of
                // 0 or less, which is also the returned value.
                var res = 1;
                try
                {
                    while (res > 0)
                    {
                        ++times;
                        res = cmd.ExecuteNonQuery();
                    }
                    return res;
                }
                finally
                {
                    if (sw.IsRunning)
                        sw.Stop();
                    // times is incremented before each execution, so it is at least 1 here and the
                    // division is defined even if the first run throws.
                    secondsSpent = ((double)sw.ElapsedTicks / Stopwatch.Frequency) / times;
                }
            }
        }
    }
}
