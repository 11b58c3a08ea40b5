using System.Collections.Generic;
using System.Text;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	/// <summary>
	/// Adds several columns to a table in one statement.
	/// </summary>
	public class CmdAlterTableAddColumns : CommandDbSpecific<MsSqlScripter>
	{
		public string TableName;
		public List<TableColumn> ColumnsToAdd;

		public override CommandType CommandType { get { return CommandType.Create | CommandType.Column; } }

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			var sb = new StringBuilder("ALTER TABLE ");
			sb.Append(sql.quoteTable(TableName));
			// T-SQL takes one ADD with a comma-separated list, e.g. ALTER TABLE [t] ADD [a] INT
			// NULL, [b] BIT NOT NULL DEFAULT 0.
			sb.AppendJoined(ColumnsToAdd, " ADD ", ", ",
				col => $"{sql.quoteColumn(col.Name)} {sql.getColumnDefinition(col, TableName, DefaultScriptingMethod.AllowRawDefaultValue)}");

			yield return sb.ToString();
		}

		public override string ToString()
		{
			// Display text only, built from the columns' ToString.
			return $"ALTER TABLE [{TableName}] ADD {string.Join(", ", ColumnsToAdd)}";
		}

		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }
	}
}
