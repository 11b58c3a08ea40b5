using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// A boolean expression of a query: a WHERE or ON clause.
	/// </summary>
	public interface YaqlCondition : YaqlArgument
	{
		/// <summary>
		/// Replaces the table names it refers to by the schema's spelling.
		/// </summary>
		void ValidateTableNames(IDataSchema validNames);

		/// <summary>
		/// Returns the condition with its constants typed like the columns they are compared with.
		/// </summary>
		YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform);
	}
}
