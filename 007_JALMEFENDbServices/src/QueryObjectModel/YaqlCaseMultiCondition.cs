/*
 * Builds a searched SQL CASE expression from condition/value pairs and an optional ELSE value.
 * Builder collects pairs through add or whenThen, wrapping plain values with Yaql.constant, and
 * elseEnd closes the chain by returning a Head, which is the YaqlScalar used in queries.
 * Head.ToSql writes the CASE prefix and lets each pair append its own WHEN clause to a shared
 * StringBuilder, then adds ELSE and END. For PostgreSql, Head rebuilds every pair so that its
 * condition and value carry adjusted types.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// Implements a SQL CASE statement with multiple conditions
	/// </summary>
	public class YaqlCaseMultiCondition
	{
		public class Builder
		{
			public readonly List<YaqlCaseMultiCondition> cases = new List<YaqlCaseMultiCondition>();

			public Builder add(YaqlCaseMultiCondition whenThen)
			{
				cases.Add(whenThen);
				return this;
			}

			public Builder whenThen<U>(YaqlCondition condition, U scalar)
			{
				cases.Add(YaqlCaseMultiCondition.whenThen(condition, scalar));
				return this;
			}

			public YaqlScalar elseEnd<U>(U scalar)
			{
				// A null argument leaves ScalarElse null, so Head omits the ELSE clause, and the
				// SQL CASE then yields NULL when no condition matches.
				return new Head(cases, scalar is null ? null : Yaql.constant(scalar));
			}
		} // end builder

		public class Head : YaqlScalar
		{
			private readonly List<YaqlCaseMultiCondition> cases = new List<YaqlCaseMultiCondition>();
			private readonly YaqlScalar ScalarElse;
			public Head(List<YaqlCaseMultiCondition> conditions, YaqlScalar scalar)
			{
				this.cases = conditions;
				this.ScalarElse = scalar;
			}

			public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			{
				// With two pairs and an else value the output reads CASE WHEN <c1> THEN <v1> WHEN
				// <c2> THEN <v2> ELSE <e> END. Each pair ends with its own trailing space, so no
				// separator is added here.
				StringBuilder sb = new StringBuilder("CASE ");
				foreach (var itCase in cases)
					itCase.ToSql(sb, scripter, options);

				if (ScalarElse != null)
					sb.Append("ELSE ").Append(ScalarElse.ToSql(scripter, options));
				sb.Append(" END");
				return sb.ToString();
			}

			public TypeCode GetExpectedType()
			{
				// The type comes from the first pair only, and cases.First() throws
				// InvalidOperationException when no pair was added.
				var firstCase = cases.First();
				return firstCase.ScalarValue?.GetExpectedType() ?? TypeCode.Empty;
			}

			public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> columns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			{
				if (pointPlatform != DbmsPlatform.PostgreSql)
					return this;
				return new Head(cases.Select(c => new YaqlCaseMultiCondition(c.Condition.EnsureScalarTypes(columns, pointPlatform),c.ScalarValue.EnsureScalarTypes(columns, dbt, pointPlatform))).ToList(), ScalarElse?.EnsureScalarTypes(columns, dbt, pointPlatform));
			}
		}

		public YaqlCondition Condition { get; private set; }
		public YaqlScalar ScalarValue { get; private set; }

		public YaqlCaseMultiCondition(YaqlCondition condition, YaqlScalar scalar)
		{
			this.ScalarValue = scalar;
			this.Condition = condition;
		}

		public static YaqlCaseMultiCondition whenThen<U>(YaqlCondition condition, U scalar)
		{
			return new YaqlCaseMultiCondition(condition, Yaql.constant(scalar));
		}

		public virtual void ToSql(StringBuilder sb, CommandScripter scripter, SqlGenerationOptions options = null)
		{
			sb.AppendFormat("WHEN {0} THEN {1} ", ((YaqlArgument)Condition).ToSql(scripter, options), ((YaqlArgument)ScalarValue).ToSql(scripter, null));
		}
	}
}
