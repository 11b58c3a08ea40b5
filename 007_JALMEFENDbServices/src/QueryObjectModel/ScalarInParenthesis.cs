/*
 * Wraps one scalar expression so that its SQL is emitted inside parentheses. Type inference passes
 * straight through to the wrapped scalar.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static System.Data.SqlDbType;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	class ScalarInParenthesis : YaqlScalar, YaqlArgument
	{
		public readonly YaqlScalar First;

		public ScalarInParenthesis(YaqlScalar op1)
			=> First = op1;

		/// <summary>
		/// Casts the inner scalar to YaqlArgument to render it; the cast throws if the wrapped
		/// scalar does not implement that interface.
		/// </summary>
		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			=> "(" + ((YaqlArgument)First).ToSql(scripter, options) + ")";

		public System.TypeCode GetExpectedType()
		{
			return First.GetExpectedType();
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;
	}
}
