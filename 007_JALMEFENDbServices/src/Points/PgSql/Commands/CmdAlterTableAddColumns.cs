/*
 * Produces one ALTER TABLE statement that adds every column in ColumnsToAdd, each with its quoted
 * name and the scripter's column definition, with raw default values allowed.
 */
using System.Collections.Generic;
using System.Text;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.PgSql;

namespace JALMEFEN.DbServices.Points.PgSql.Commands
{
	public class CmdAlterTableAddColumns : CommandDbSpecific<PgSqlScripter>
	{
		public string TableName;
		public List<TableColumn> ColumnsToAdd;

		public override CommandType CommandType { get { return CommandType.Create | CommandType.Column; } }

		protected override IEnumerable<string> getSpecificSql(PgSqlScripter sql)
		{
			var sb = new StringBuilder("ALTER TABLE ");
			sb.Append(sql.quoteTable(TableName));
			// " ADD " goes before the first column and ", ADD " between the others, so columns a
			// and b give "ALTER TABLE t ADD a ..., ADD b ...".
			sb.AppendJoined(ColumnsToAdd, " ADD ", ", ADD ",
				col => $"{sql.quoteColumn(col.Name)} {sql.getColumnDefinition(col, TableName, DefaultScriptingMethod.AllowRawDefaultValue)}");

			yield return sb.ToString();
		}

		public override string ToString()
		{
			// Built from the columns' own ToString and a plain quoted name, not from the scripter,
			// so it is a readable label rather than the executed SQL.
			return $"ALTER TABLE \"{TableName}\" ADD {string.Join(", ADD ", ColumnsToAdd)}";
		}

		public override SqlDialect dialect { get { return SqlDialect.PgSql; } }
	}
}
