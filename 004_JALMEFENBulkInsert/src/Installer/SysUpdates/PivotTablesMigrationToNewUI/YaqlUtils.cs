/*
 * Fluent helpers for Yaql queries. AddColumns appends one column reference per name, qualified
 * with the table name. AppendWhereCondition ANDs a condition onto an update command's current
 * condition. Both change and return the object they receive so calls can be chained.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.QueryObjectModel;
using Yaql = JALMEFEN.DbServices.QueryObjectModel.Yaql;

namespace JALMEFEN.BulkInsert.Installer.SysUpdates.PivotTablesMigrationToNewUI
{
	internal static class YaqlUtils
	{
		[NotNull]
		public static YaqlTableQuery AddColumns(this YaqlTableQuery query,
											  [NotNull] YaqlSchemaTable table,
											  [NotNull] IEnumerable<string> columnNames)
		{
			foreach (var column in CreateColumns(table, columnNames))
			{
				query.Columns.Add(column);
			}

			return query;
		}

		/// <summary>
		/// Lazy projection, enumerated once by the AddColumns loop.
		/// </summary>
		private static IEnumerable<YaqlColumn> CreateColumns(YaqlSchemaTable table,
															 IEnumerable<string> columnNames) =>
			columnNames.Select(columnName => Yaql.column(columnName, table.Name));

		public static CmdUpdate AppendWhereCondition(this CmdUpdate updateCommand, YaqlCondition condition)
		{
			// Combines with the existing condition instead of overwriting it, so repeated calls
			// narrow the update further.
			updateCommand.Condition = Yaql.and(updateCommand.Condition, condition);
			return updateCommand;
		}
	}
}
