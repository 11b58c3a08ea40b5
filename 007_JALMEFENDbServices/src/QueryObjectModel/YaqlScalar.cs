using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// A value in a query: a column, a constant, an expression or a scalar subquery.
	/// </summary>
	public interface YaqlScalar : YaqlArgument
	{
		/// <summary>
		/// The CLR type the scalar yields, or Empty when it is not known.
		/// </summary>
		TypeCode GetExpectedType();

		/// <summary>
		/// Returns this scalar, or a retyped copy where the platform needs values typed like the column
		/// they meet; shared instances are never changed.
		/// </summary>
		YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, SqlDbType dbt, DbmsPlatform pointPlatform);
	}
}
