/*
 * Negates a scalar by prefixing a minus sign to its SQL. The expected type is taken unchanged from
 * the operand.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static System.Data.SqlDbType;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

// ReSharper disable InconsistentNaming

namespace JALMEFEN.DbServices.QueryObjectModel
{
	class YaqlNegativeOp : YaqlScalar, YaqlArgument
	{
		public readonly YaqlScalar Operand1;

		public YaqlNegativeOp(YaqlScalar scalar1)
			=> Operand1 = scalar1;

		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			string operandSql = ((YaqlArgument)Operand1).ToSql(scripter, options);
			// A space is inserted when the operand already starts with a minus, so -5 becomes "-
			// -5" rather than "--5", which SQL would read as a line comment.
			return (operandSql != null && operandSql.StartsWith("-") ? "- " : "-") + operandSql;
		}

		public System.TypeCode GetExpectedType()
		{
			return Operand1.GetExpectedType();
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;
	}
}
