/*
 * Builds one UPDATE statement from a target table, column assignments, joins, a condition and a
 * row limit, asking the CommandScripter how its dialect orders joins and SET, allows self joins or
 * FROM aliases, and writes limits. ValidateTableNames should run before getSQL, because only the
 * MainTable it resolves turns on the self-join rewrite, which also replaces Condition.
 * EnsureScalarTypes retypes values and condition for PostgreSQL from gathered schema columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.Commands.Data
{
	[System.Diagnostics.DebuggerDisplay("{ToStringDetailed}")]
	public class CmdUpdate : CommandBase, YaqlRestrictedQuery // we do not use YaqlBulkQuery here
	{
		public YaqlSchemaTable Table;
		/// <summary>
		/// When non-blank and different, ignoring case, from both Table's alias and name, it picks
		/// the table actually updated from the join sources.
		/// </summary>
		public string TargetTableAlias;
		
		public YaqlCondition Condition { get; set; }
		public List<YaqlJoin> Joins => JoinedTables;
		/// <summary>
		/// Passed both to the TOP hook and to the LIMIT hook of the scripter, which decides which
		/// of them writes anything.
		/// </summary>
		public int LimitRows;
		public int? ExpectedRowsToUpdate;

		/// <summary>
		/// Schema header of the target table, filled by ValidateMainTable; while it is null, getSQL
		/// writes no self-join form and AddSelfJoinCondition does nothing.
		/// </summary>
		private TableHeader MainTable;

		// SQL Server public schema has the following structure:
		// UPDATE TableName SET column=value FROM TableName joins WHERE condition; It requires 2 objects with the same table name
		// Postgres public schema doesn't like second definition of the same table, or joins that include updating table, in
		// order to update the table and apply 'joins' to it, it uses the following language structure:
		// UPDATE TableName SET column=value FROM AnotherTableName joins WHERE condition
		// this requires another set of code which would ignore matching (at the time of deserialization) existing tables with the same name
		// so we need to identify Table or TargetTable references
		private YaqlSchemaTable TargetTable => LazyTargetTable.Value;

		/// <summary>
		/// Every constructor path replaces this initializer. PublicationOnly lets racing first
		/// reads each run GetTargetTable but keeps one result, and once read the target stays
		/// cached, so later edits to TargetTableAlias or the joins do not move it.
		/// </summary>
		private Lazy<YaqlSchemaTable> LazyTargetTable = new Lazy<YaqlSchemaTable>();

		/// <summary>
		/// Keyed by column name ignoring case, so set("Qty", 1) followed by set("QTY", 2) leaves
		/// one entry holding 2.
		/// </summary>
		public readonly Dictionary<string, YaqlScalar> AssignValues =
			new Dictionary<string, YaqlScalar>(StringComparer.OrdinalIgnoreCase);

		private readonly List<YaqlJoin> JoinedTables = new List<YaqlJoin>();

		public CmdUpdate(YaqlSchemaTable table, IEnumerable<YaqlJoin> joins = null)
		{
			Table = table;
			if (joins != null)
				JoinedTables.AddRange(joins);
			
			LazyTargetTable = new Lazy<YaqlSchemaTable>(() => GetTargetTable(), System.Threading.LazyThreadSafetyMode.PublicationOnly);
		}
		/// <summary>
		/// Swaps in IgnoreCaseComparer after the chained constructor has run; nothing is lost
		/// because no values have been assigned yet.
		/// </summary>
		public CmdUpdate(YaqlSchemaTable table, bool ignoreCaseComparer, IEnumerable<YaqlJoin> joins = null) : this(table, joins)
		{
			if (ignoreCaseComparer)
				AssignValues =
					new Dictionary<string, YaqlScalar>(new IgnoreCaseComparer());
		}
		public CmdUpdate(string tableName, string alias) : this(new YaqlSchemaTable(tableName, alias))
		{

		}

		public CmdUpdate set(string column, YaqlScalar value)
		{
			AssignValues[column] = value;
			return this;
		}
		public CmdUpdate set<T>(string column, T value)
		{
			// A value that already is a YaqlScalar is stored as is; anything else, null included,
			// is wrapped in a YaqlConstant of T.
			AssignValues[column] = value is YaqlScalar ? value as YaqlScalar : new YaqlConstant<T>(value);
			return this;
		}
		public CmdUpdate innerJoin(string tableName, string alias, YaqlCondition on)
		{
			JoinedTables.Add(new YaqlJoinCommon(new YaqlSchemaTable(tableName, alias)) { Condition = on, Join = YaqlJoinType.INNER });
			return this;
		}

		public CmdUpdate leftJoin(string tableName, string alias, YaqlCondition on)
		{
			JoinedTables.Add(new YaqlJoinCommon(new YaqlSchemaTable(tableName, alias)) {Condition = on, Join = YaqlJoinType.LEFT});
			return this;
		}

		/// <summary>
		/// Chooses the name that SET columns and self-join keys refer to, trying a distinct
		/// TargetTableAlias, then Table.Alias, then Table.Name; aliases are quoted as columns and
		/// names as tables. For Orders aliased o with target c it returns c, and all three blank
		/// give null for both outputs.
		/// </summary>
		private string getUpdateTarget(CommandScripter sql, out string targetQuoted)
		{
			if (TargetTableNotEqualTable)
			{
				targetQuoted = sql.quoteColumn(TargetTableAlias);
				return TargetTableAlias;
			}

			if (!string.IsNullOrWhiteSpace(Table.Alias))
			{
				targetQuoted = sql.quoteColumn(Table.Alias);
				return Table.Alias;
			}

			if (!string.IsNullOrWhiteSpace(Table.Name))
			{
				targetQuoted = sql.quoteTable(Table.Name);
				return Table.Name;
			}

			targetQuoted = null;
			return null;
		}

		private bool TargetTableNotEqualTable => !string.IsNullOrWhiteSpace(TargetTableAlias) &&
		                                         !TargetTableAlias.Equals(Table.Alias,
			                                         StringComparison.OrdinalIgnoreCase) &&
		                                         !TargetTableAlias.Equals(Table.Name,
			                                         StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Table itself unless the distinct alias matches, by alias or by name, a schema table
		/// found anywhere in the joins, nested subqueries included; the first match wins.
		/// </summary>
		private YaqlSchemaTable GetTargetTable()
		{
			if (!TargetTableNotEqualTable)
				return Table;

			// get all tables from joins and see if any of them corresponds to the target alias name
			var matchingTable = Joins.SelectMany(j => GetAllTables(j.Source))
				.FirstOrDefault(t => TargetTableAlias.Equals(t.Alias, StringComparison.OrdinalIgnoreCase) ||
				                     TargetTableAlias.Equals(t.Name, StringComparison.OrdinalIgnoreCase));
			if (matchingTable == null)
				return Table;

			return matchingTable;
		}

		/// <summary>
		/// A schema table yields itself, a subquery yields its main table and its joins' tables
		/// recursively, and any other kind yields nothing.
		/// </summary>
		private IEnumerable<YaqlSchemaTable> GetAllTables(YaqlTable yaqlTable)
		{
			if (yaqlTable is YaqlSchemaTable st)
				yield return st;
			if (yaqlTable is YaqlTableQuery query)
			{
				foreach (var mainTable in GetAllTables(query.MainTable))
					yield return mainTable;

				foreach (var joinedTable in query.Joins.SelectMany(j => GetAllTables(j.Source)))
					yield return joinedTable;
			}
		}

		public override IEnumerable<string> getSQL(CommandScripter sql, SqlGenerationOptions options = null)
		{
			bool useAlias = options == null || !options.IgnoreAlias;
			// True puts the table and joins right after UPDATE, before SET; false writes only the
			// target there and moves the joins into a FROM after SET.
			bool joinBeforeSet = sql.areJoinedUpdateTablesBeforeSetClause();

			StringBuilder sbQuery = new StringBuilder("UPDATE ");

			sbQuery.Append(sql.scriptTopClauseIfApplicable(LimitRows));

			string targetTableQuoted;
			var updateTarget = getUpdateTarget(sql, out targetTableQuoted);

			// The rewrite applies only when the dialect forbids joining the updated table to
			// itself and MainTable was resolved.
			bool hasSelfJoin = !sql.areJoinedUpdateTablesAllowSelfJoin() && MainTable != null;
			string selfjoinFix = "";
			if (hasSelfJoin)
			{
				// With joins, the target is written as its table name aliased by the doubled name,
				// and the primary key ties that alias back to the update target; for Orders keyed
				// by Id this adds OrdersOrders.Id = target.Id.
				if (Joins.Any())
				{
					AddSelfJoinCondition(MainTableAlias(sql), updateTarget);
					selfjoinFix = sql.quoteTable(TargetTable.Name) + " " + sql.quoteTable(MainTableAlias(sql));
				}
				else
				{
					selfjoinFix = sql.quoteTable(TargetTable.Name) + " " + targetTableQuoted;
				}
			}

			if (joinBeforeSet)
			{
				sbQuery.Append(Table.ToSql(sql, options)).Append(" ");
				foreach (var j in JoinedTables)
					sbQuery.Append(j.toSql(sql, options));
				sbQuery.Append(" ");
			}
			else
				sbQuery.Append(hasSelfJoin ? selfjoinFix ?? "" : targetTableQuoted).Append(" ");

			// SET columns are qualified with the update target only when the dialect allows
			// aliases in FROM; otherwise they stay unqualified.
			appendSetClause(sql, sbQuery, joinBeforeSet, sql.AllowedAliasFrom ? updateTarget : "");

			if (!joinBeforeSet)
			{
				// A FROM that repeats Table with its joins is added when joins exist, or when
				// Table has an alias and the dialect accepts one there.
				if (JoinedTables.Any() || (!string.IsNullOrWhiteSpace(Table.Alias) && sql.AllowedAliasFrom))
				{
					sbQuery.Append(" FROM ");
					sbQuery.Append(Table.ToSql(sql, options)).Append(" ");
					foreach (var j in JoinedTables)
						sbQuery.Append(j.toSql(sql, options));
				}
			}

			if (Condition != null)
			{
				var sqlCondition = Condition.ToSql(sql, options);
				if (!string.IsNullOrWhiteSpace(sqlCondition))
					sbQuery.Append(" WHERE ").Append(sqlCondition);
			}

			sbQuery.Append(sql.scriptLimitClauseIfApplicable(LimitRows));

			yield return sbQuery.ToString();
		}

		/// <summary>
		/// Concatenates the target table name with itself, so Orders gives OrdersOrders.
		/// </summary>
		private string MainTableAlias(CommandScripter sql)
		{
			return $"{TargetTable.Name}{TargetTable.Name}";
		}

		/// <summary>
		/// Does nothing without MainTable or a primary key. Otherwise it replaces Condition with an
		/// AND of the old condition, if any, and one equality per key column, so a key (A, B) adds
		/// m.A = t.A and m.B = t.B.
		/// </summary>
		private void AddSelfJoinCondition(string mainTableAlias, string tableAlias)
		{
			if (MainTable == null)
				return;
			var pk = MainTable.GetPrimaryKey();
			if (pk == null)
				return;
			var conditions = new List<YaqlCondition>();
			if (Condition != null)
				conditions.Add(Condition);

			foreach (var col in pk.Columns)
			{
				conditions.Add(new ConditionOnScalars(new YaqlColumn(col.Name, mainTableAlias),
					ConditionOnScalars.OpCode.Equal, new YaqlColumn(col.Name, tableAlias)));
			}

			Condition = new ConditionOnManyConditions(conditions, ConditionOnManyConditions.OpCode.And);
		}

		protected override int? GetExpectedQueryResult(int iStatement)
			=> ExpectedRowsToUpdate;

		/// <summary>
		/// Writes SET, then comma-separated column = value pairs in dictionary order; values are
		/// scripted without options.
		/// </summary>
		void appendSetClause(CommandScripter sql, StringBuilder sbQuery, bool joinBeforeSet, string effectiveAlias)
			=> sbQuery.AppendJoinedByComma(AssignValues, "SET ", (kv, sb) =>
			{
				foreach (var part in new[] { new YaqlColumn(kv.Key, effectiveAlias).ToSql(sql), " = ", kv.Value.ToSql(sql, null) })
					sb.Append(part);
			});

		public override CommandType CommandType => CommandType.Update | CommandType.Data;

		public override string ToString() => "update " + Table;

		/// <summary>
		/// Debugger view scripted with the MySQL scripter whatever the target dialect, with no
		/// joins, limit or target-alias rules; columns are qualified with Table's alias, or with
		/// its name when there is no alias.
		/// </summary>
		public override string ToStringDetailed
		{
			get
			{
				CommandScripter sql = Points.MySql.MySqlScripter.Instance;
				StringBuilder sbQuery = new StringBuilder();

				sbQuery.Append("UPDATE ").Append(sql.quoteTable(Table.Name)).Append(" ");
				appendSetClause(sql, sbQuery, false, Table.Alias ?? Table.Name);
				if (Condition != null)
					sbQuery.Append(" WHERE ").Append(Condition.ToSql(sql, null));
				return sbQuery.ToString();
			}
		}

		public CmdUpdate where(YaqlCondition yaqlCondition)
		{
			this.Condition = yaqlCondition;
			
			return this;
		}

		/// <summary>
		/// ValidateMainTable reads TargetTable, so this call fixes the cached target; set
		/// TargetTableAlias and the joins before it.
		/// </summary>
		public override void ValidateTableNames(IDataSchema validNames)
		{
			// mark names, so that it won't need to do that later
			Table.ValidateTableName(validNames, false);
			foreach (YaqlJoin j in JoinedTables)
				j.ValidateTableNames(validNames);
			Condition?.ValidateTableNames(validNames);

			ValidateMainTable(validNames);
		}

		/// <summary>
		/// A null lookup result leaves MainTable null and the self-join rewrite off.
		/// </summary>
		public void ValidateMainTable(IDataSchema validNames)
		{
			MainTable = validNames.GetTable(TargetTable.Name);
		}

		/// <summary>
		/// The first map entry is the update table's whenever the schema knows it, since GetTables
		/// adds it before any join. Each of its assigned columns hands its declared type to the
		/// assigned value.
		/// </summary>
		public override void EnsureScalarTypes(IDataSchema schema, DbmsPlatform pointPlatform)
		{
			if (pointPlatform != DbmsPlatform.PostgreSql) // other platform don't suffer from scalar types
				return;

			var allTables = GetTables(Table, JoinedTables, schema);
			if (!allTables.Any())
				return;
			foreach (var col in allTables.First().Value.Where(c => AssignValues.ContainsKey(c.Name)))
			{
				if (AssignValues.TryGetValue(col.Name, out var assignedValue))
					AssignValues[col.Name] = assignedValue.EnsureScalarTypes(allTables, col.Type, pointPlatform);
			}

			Condition = Condition?.EnsureScalarTypes(allTables, pointPlatform);
		}

		/// <summary>
		/// A table unknown to the schema is skipped, and join tables are added without overwriting
		/// earlier keys.
		/// </summary>
		static Dictionary<YaqlSchemaTable, List<TableColumn>> GetTables(YaqlSchemaTable schemaTable, List<YaqlJoin> joinedTables, 
			IDataSchema schema)
		{
			var result = new Dictionary<YaqlSchemaTable, List<TableColumn>>();

			var table = schema.GetTable(schemaTable.Name);
			if (table != null && !result.ContainsKey(schemaTable))
				result.Add(schemaTable, table.Columns);

			FillJoins(joinedTables, schema, result);

			return result;
		}

		/// <summary>
		/// Adds a virtual table under the subquery alias that holds the schema columns its plain
		/// column selections point at. Computed selections are skipped, so a subquery x selecting
		/// o.Id and a count gets only Id.
		/// </summary>
		static Dictionary<YaqlSchemaTable, List<TableColumn>> GetTables(YaqlTableQuery queryTable, List<YaqlJoin> joinedTables,
			IDataSchema schema)
		{
			var result = GetTables(queryTable.MainTable, queryTable.Joins, schema);

			FillJoins(joinedTables, schema, result);

			// create new virtual table
			var newCols = new List<TableColumn>();
			foreach (var column in queryTable.Columns.Where(c => c.Scalar is YaqlColumn).Select(c => (YaqlColumn)c.Scalar))
			{
				// The column's qualifier may match a table's name or its alias; with no match the
				// default pair has a null Value, so the column is dropped.
				var tab = result.FirstOrDefault(t => t.Key.Name.Equals(column.TableAlias, StringComparison.OrdinalIgnoreCase) ||
				                                     (t.Key.Alias?.Equals(column.TableAlias, StringComparison.OrdinalIgnoreCase) ?? false));
				var col = tab.Value?.FirstOrDefault(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase));
				if (col != null)
					newCols.Add(col);
			}

			result.Add(new YaqlSchemaTable(queryTable.Alias), newCols);
			return result;
		}

		/// <summary>
		/// A null join list adds nothing; each source is expanded together with its own nested
		/// joins, and the first entry for a key is kept.
		/// </summary>
		private static void FillJoins(List<YaqlJoin> joinedTables, IDataSchema schema, Dictionary<YaqlSchemaTable, List<TableColumn>> result)
		{
			if (joinedTables != null)
				foreach (var table in joinedTables.Select(j => j.Source))
					foreach (var pair in GetTables(table, (table as YaqlTableQuery)?.Joins, schema))
						if (!result.ContainsKey(pair.Key))
							result.Add(pair.Key, pair.Value);
		}

		static Dictionary<YaqlSchemaTable, List<TableColumn>> GetTables(YaqlTable table, List<YaqlJoin> joinedTables,
			IDataSchema schema)
		{
			if (table is YaqlTableQuery queryTable)
				return GetTables(queryTable, joinedTables, schema);

			if (table is YaqlSchemaTable schemaTable)
				return GetTables(schemaTable, joinedTables, schema);

			return new Dictionary<YaqlSchemaTable, List<TableColumn>>();
		}

		/// <summary>
		/// Always the main table's name, even when TargetTableAlias selects a joined table for the
		/// update.
		/// </summary>
		public override string AffectedTable => Table.Name;

		private class IgnoreCaseComparer : IEqualityComparer<string>
		{
			public bool Equals(string x, string y)
			{
				return x.Equals(y, StringComparison.OrdinalIgnoreCase);
			}

			public int GetHashCode(string obj)
			{
				return obj.ToLower().GetHashCode();
			}
		}
	}
}
