/*
 * Lets a table alias string build a column reference: "t".column("c") calls Yaql.column("c", "t"),
 * and because an alias is given, no dot splitting happens.
 */
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	public static class YaqlExtensionsForTableNames
	{
		public static YaqlScalar column(this string tableAlias, TableColumn column)
		{
			return Yaql.column(column.Name, tableAlias);
		}

		public static YaqlScalar column(this string tableAlias, string columnName)
		{
			return Yaql.column(columnName, tableAlias);
		}
	}
}
