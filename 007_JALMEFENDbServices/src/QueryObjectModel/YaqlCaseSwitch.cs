/*
 * Builds a simple SQL CASE expression that compares one input scalar against a list of case
 * values, each mapped to a result, with an optional ELSE value. Builder holds the input from its
 * constructor and gathers case/result pairs, and elseEnd hands them to a Head, the YaqlScalar used
 * in queries. Head.ToSql writes the input once after CASE, then lets each pair append its WHEN
 * clause to the same StringBuilder.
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
	/// Implements a basic SQL CASE SWITCH. For case when clauseA then itemA, when clauseB then itemB, else itemC, end
	/// </summary>
	public class YaqlCaseSwitch
	{
		public class Builder
		{
			private readonly YaqlScalar ScalarSwitch;
			public readonly List<YaqlCaseSwitch> cases = new List<YaqlCaseSwitch>();

			public Builder(YaqlScalar scalarSwitch)
			{
				ScalarSwitch = scalarSwitch;
			}

			public Builder add(YaqlCaseSwitch whenThen)
			{
				cases.Add(whenThen);
				return this;
			}

			public Builder whenThen<U>(YaqlScalar @case, U scalar)
			{
				cases.Add(YaqlCaseSwitch.whenThen(@case, scalar));
				return this;
			}

			public YaqlScalar elseEnd<U>(U scalar)
			{
				// A null ELSE argument stores no else scalar, so Head.ToSql leaves out the ELSE
				// clause.
				return new Head(ScalarSwitch, cases,
					scalar is null ? null : Yaql.constant(scalar));
			}
		} // end builder

		public class Head : YaqlScalar
		{
			private readonly List<YaqlCaseSwitch> cases = new List<YaqlCaseSwitch>();
			private readonly YaqlScalar ScalarInput;
			private readonly YaqlScalar ScalarElse;
			public Head(YaqlScalar input, List<YaqlCaseSwitch> conditions, YaqlScalar scalar)
			{
				this.ScalarInput = input;
				this.cases = conditions;
				this.ScalarElse = scalar;
			}

			public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			{
				StringBuilder sb = new StringBuilder("CASE ");
				// The input is rendered with null options, unlike the case values. For input <x>
				// and one pair the result is CASE <x> WHEN <k> THEN <v> ELSE <e> END.
				var scalarInputSql = ((YaqlArgument)ScalarInput).ToSql(scripter, null);
				sb.Append(scalarInputSql).Append(" ");
				foreach (var itCase in cases)
					itCase.ToSql(sb, scripter, options);

				if (ScalarElse != null)
					sb.Append("ELSE ").Append(((YaqlArgument)ScalarElse).ToSql(scripter, options));
				sb.Append(" END");
				return sb.ToString();
			}

			public TypeCode GetExpectedType()
			{
				// Requires at least one pair, since First() throws on an empty list.
				var firstCase = cases.First();
				return firstCase.ScalarValue?.GetExpectedType() ?? TypeCode.Empty;
			}

			/// <summary>
			/// Returns the expression unchanged on every platform, so neither the input nor the
			/// pair values are retyped.
			/// </summary>
			public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, SqlDbType dbt, DbmsPlatform pointPlatform)
			{
				return this;
			}
		}

		public YaqlScalar ScalarCase { get; private set; }
		public YaqlScalar ScalarValue { get; private set; }

		public YaqlCaseSwitch(YaqlScalar scalarCase, YaqlScalar scalarValue)
		{
			this.ScalarValue = scalarValue;
			this.ScalarCase = scalarCase;
		}

		public static YaqlCaseSwitch whenThen<U>(YaqlScalar scalarCase, U scalarValue)
		{
			return new YaqlCaseSwitch(scalarCase, Yaql.constant(scalarValue));
		}

		public virtual void ToSql(StringBuilder sb, CommandScripter scripter, SqlGenerationOptions options = null)
		{
			sb.AppendFormat("WHEN {0} THEN {1} ",
				((YaqlArgument)ScalarCase).ToSql(scripter, options),
				((YaqlArgument)ScalarValue).ToSql(scripter, null));
		}
	}
}
