/*
 * Represents a SELECT over a main table and its joins, with an explicit column list and row limit,
 * and can itself serve as a table. ToSql appends the quoted alias after the base SQL unless the
 * alias is blank or the options say to ignore it. On PostgreSQL, EnsureScalarTypes also retypes
 * selected function calls from the schema type of their first column argument.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	public class YaqlTableQuery : YaqlQueryBase, YaqlTable
	{
		public string Alias { get; protected set; }

		public int LimitRows = 0;

		public readonly List<YaqlScalarAlilased> Columns = new List<YaqlScalarAlilased>();

		public YaqlTableQuery(YaqlTable mainTable, List<YaqlJoin> yaqlJoins = null, string alias = null) : base(mainTable, yaqlJoins)
		{
			this.Alias = alias;
		}

		public YaqlTableQuery(YaqlTable mainTable, YaqlJoin singleJoin, string alias = null) : base(mainTable, new List<YaqlJoin> { singleJoin })
		{
			this.Alias = alias;
		}

		protected override int getLimitRows()
		{
			return LimitRows;
		}

		protected override IEnumerable<YaqlScalarAlilased> getColumns()
		{
			return Columns;
		}

		public override string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
		{
			// options may be null; then a non-blank alias is always appended.
			if (!string.IsNullOrWhiteSpace(Alias)
				&& (options == null || !options.IgnoreAlias))
				return base.ToSql(sql, options) + " " + sql.quoteColumn(Alias);
			else
				return base.ToSql(sql, options);
		}

		public override void EnsureScalarTypes(Model.Schema.IDataSchema schema, DbmsPlatform pointPlatform)
		{
			base.EnsureScalarTypes(schema, pointPlatform);
			// Only PostgreSQL gets this extra pass; for any other platform the base result stands.
			if (pointPlatform != DbmsPlatform.PostgreSql)
				return; //Postgres specific hack
			var tables = YaqlHelpers.GetTables(MainTable, Joins, schema);
			if (!tables.Any())
				return;
			// ensure the scalar types of functions applied to columns
			for (int i = 0; i < Columns.Count; i++)
				if (Columns[i].Scalar is YaqlScalarFunction fn && fn.parameters.OfType<YaqlColumn>().Any())
				{
					// Only the first column argument decides the type; for a function over columns
					// a and b, a's schema type is used. A function whose column isn't found is
					// left as it is, and the rebuilt entry keeps its alias.
					var firstColumn = fn.parameters.OfType<YaqlColumn>().First();
					var col = YaqlHelpers.FindColumn(tables, firstColumn);
					if (col == null)
						continue;
					Columns[i] = new YaqlScalarAlilased(fn.EnsureScalarTypes(tables, col.Type, pointPlatform), Columns[i].Alias);
				}
		}

		void YaqlTable.ValidateTableName(Model.Schema.IDataSchema validNames, bool isMainTable)
		{
			// isMainTable is not used; validation goes to the query's own table names.
			ValidateTableNames(validNames);
		}
	}

	
}
