/*
 * Builds a SELECT statement from a main table, joins, a condition, grouping, a having restriction
 * and ordering. Subclasses supply the select list and the row limit. ToSql appends clauses in
 * SQL's fixed order and, by default, wraps the whole query in parentheses so it can be embedded.
 * EnsureScalarTypes acts only for PostgreSQL, rewriting the condition against the columns of the
 * tables involved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static System.String;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

// ReSharper disable InconsistentNaming
namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// Standard vector/matrix query. Objects of this type are created whenever a Yaql
	/// query is being readied for execution. The type of query generated depends
	/// on the calling object e.g. Yaql.select() (YaqlVectorQuery) or Yaql.exists()
	/// (YaqlExistsQuery)
	/// </summary>
	public abstract class YaqlQueryBase : YaqlRestrictedQuery
	{
		public readonly YaqlTable MainTable;
		readonly List<YaqlJoin> joins;
		public bool Distinct;

		public List<YaqlJoin> Joins => joins;
		public YaqlCondition Condition { get; set; }

		public readonly List<YaqlScalar> GroupBy = new List<YaqlScalar>();
		public YaqlCondition HavingRestriction { get; set; }

		public readonly List<YaqlOrderByScalar> OrderBy = new List<YaqlOrderByScalar>();

		protected abstract IEnumerable<YaqlScalarAlilased> getColumns();

		protected abstract int getLimitRows();

		protected YaqlQueryBase (YaqlTable mainTable, List<YaqlJoin> yaqlJoins = null)
		{
			MainTable = mainTable;
			// A null join list becomes an empty one, so ToSql and ValidateTableNames can enumerate
			// Joins without a null check.
			joins = yaqlJoins ?? new List<YaqlJoin>();
		}

		protected YaqlQueryBase(YaqlTable mainTable, params YaqlJoin[] yaqlJoins) : this(mainTable, new List<YaqlJoin>(yaqlJoins))
		{
		}

		public virtual string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
		{
			StringBuilder builder = new StringBuilder();

			builder.Append("SELECT ");

			// The same limit goes to the scripter both right after SELECT and at the very end,
			// letting each dialect emit it in the position it supports.
			int limitRows = this.getLimitRows();
			builder.Append(((DialectScripter)sql).scriptTopClauseIfApplicable(limitRows));

			if (Distinct)
				builder.Append("DISTINCT ");

			// If getColumns yields nothing, the builder length is unchanged and * is selected
			// instead.
			int startLength = builder.Length;
			builder.AppendJoinedByComma(getColumns(), col => col.ToSql(sql, options));
			if (startLength == builder.Length)
			{
				builder.Append("*");
			}

			if (MainTable != null)
			{
				builder.Append(" FROM ");
				builder.Append(MainTable.ToSql(sql, options)).Append(" ");
			}
			foreach(YaqlJoin join in Joins)
				builder.Append(join.toSql(sql, options));

			if (Condition != null)
			{
				string where = ((YaqlArgument) Condition).ToSql(sql, options);
				// A condition that renders as blank text adds no WHERE keyword.
				if (!string.IsNullOrWhiteSpace(where))
				{
					builder.Append(" WHERE ")
						   .Append(where);
				}
			}

			if (GroupBy.Any())
			{
				builder.Append(" GROUP BY ")
					   .AppendJoinedByComma(GroupBy, @group => ((YaqlArgument)@group).ToSql(sql, options));
			}

			if (HavingRestriction != null)
			{
				string having = ((YaqlArgument) HavingRestriction).ToSql(sql, options);
				builder.Append(" HAVING ")
					   .Append(having);
			}

			if (OrderBy.Any())
			{
				builder.Append(" ORDER BY ")
					   .AppendJoinedByComma(OrderBy, ob => ((YaqlArgument)ob.Scalar).ToSql(sql, options) + (ob.IsAsc ? Empty : " DESC"));
			}

			builder.Append(((DialectScripter)sql).scriptLimitClauseIfApplicable(limitRows));

			// Null options also add parentheses; for example, an exists query renders as
			// EXISTS(SELECT ...).
			if (options == null || options.ParenthesisAroundQuery)
			{
				//add parenthesis around query
				builder.Insert(0, "(");
				builder.Append(")");
			}
			
			return builder.ToString();
		}

		public void ValidateTableNames(IDataSchema validNames)
		{
			// Checks the main table, then each join, then the condition; grouping, having and
			// ordering are not visited.
			MainTable.ValidateTableName(validNames);
			foreach (YaqlJoin join in joins)
				join.ValidateTableNames(validNames);

			if (Condition != null)
				Condition.ValidateTableNames(validNames);
		}


		public virtual void EnsureScalarTypes(IDataSchema schema, DbmsPlatform pointPlatform)
		{
			if (pointPlatform != PostgreSql)
			{
				return;
			}

			Dictionary<YaqlSchemaTable, List<TableColumn>> tables = YaqlHelpers.GetTables(MainTable, Joins, schema);
			// When no tables resolve from the schema there is nothing to retype against, so the
			// condition is left as it is.
			if (!tables.Any())
			{
				return;
			}

			Condition = Condition?.EnsureScalarTypes(tables, pointPlatform);
		}

		public YaqlQueryBase where(YaqlCondition condition)
		{
			Condition = condition;
			return this;
		}
	}
}
