/*
 * Placeholder for a named value that must be supplied at SQL generation time through
 * options.RequiredValues.
 */
using System;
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
	class YaqlRequired : YaqlScalar, YaqlArgument
	{
		public readonly string nameParameter;

		public YaqlRequired(string nameParameter)
			=> this.nameParameter = nameParameter;

		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			// Without options, a value map, or an entry for the name, a marker such as {Required:
			// id} is emitted instead of failing.
			if (options == null || options.RequiredValues == null || !options.RequiredValues.TryGetValue(nameParameter, out object val))
			{
				return "{Required: " + nameParameter + "}";
			}
			else
			{
				// The supplied value is wrapped as a constant and rendered without the caller's
				// options.
				YaqlScalar ct = Yaql.constant(val);
				return ((YaqlArgument)ct).ToSql(scripter);
			}
		}

		public System.TypeCode GetExpectedType()
		{
			// Reports Empty because the value is known only when rendering.
			return TypeCode.Empty;
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;

		public override string ToString()
		{
			return "Required<" + nameParameter + ">";
		}
	}
}
