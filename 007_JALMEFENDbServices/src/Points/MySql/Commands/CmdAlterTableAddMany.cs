/*
 * Builds MySQL SQL that adds several columns and indexes to one table, and when needed a follow-up
 * statement that sets column defaults. getSpecificSql yields one ALTER TABLE with comma-joined ADD
 * COLUMN and ADD index clauses, and a second ALTER TABLE of MODIFY COLUMN clauses when some column
 * needs its default applied afterwards. Nullable added columns are first scripted with the Nulled
 * default method. Those that carry a default, plus every entry of ColumnsToAlter, are then
 * rewritten with AllowRawDefaultValue. ColumnsToAdd must be non-null because it is enumerated
 * without a check.
 */
using System.Collections.Generic;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MySql.Commands
{
	public class CmdAlterTableAddMany : CommandDbSpecific<MySqlScripter>
	{
		public override CommandType CommandType => CommandType.Create | CommandType.Column | CommandType.Index;
        public  string TableName;
		public List<TableColumn> ColumnsToAdd;
		public List<TableColumn> ColumnsToAlter;
		public bool supressDefault = false;
		public List<TableIndex> IndicesToAdd;

		protected override IEnumerable<string> getSpecificSql(MySqlScripter sql)
		{
			// Collects columns whose full default must be applied by the second MODIFY COLUMN
			// statement.
			var colsToAddDefaults = new List<TableColumn>();
			var sb = new StringBuilder("ALTER TABLE ");
			sb.Append(sql.quoteTable(TableName));

			// Shared by the column loop and the index loop, so index clauses continue the same
			// comma list after the columns.
			bool first = true;
			foreach (var c in ColumnsToAdd)
			{
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(",");
                }
                sb.Append(" ADD COLUMN ").Append(sql.quoteColumn(c.Name)).Append(' ')
					.Append(sql.getColumnDefinition(c, TableName, c.IsNullable ? DefaultScriptingMethod.Nulled : DefaultScriptingMethod.None));
				// A default counts as present when its Type is not None or a raw value is set.
				if (c.IsNullable && (c.Default.Type != DefaultValueType.None || c.Default.RawValue != null))
					colsToAddDefaults.Add(c);
            }

			// Columns to alter have no ADD clause here. They only take part in the MODIFY
			// statement.
			if (ColumnsToAlter != null && ColumnsToAlter.Count > 0)
                colsToAddDefaults.AddRange(ColumnsToAlter);

			if (IndicesToAdd != null)
			{
				foreach (var i in IndicesToAdd)
				{
					if (first)
					{
						first = false;
					}
					else
					{
						sb.Append(",");
					}
					sb.Append(" ADD ");
					// Each index is written by the scripter straight into the shared builder after
					// " ADD ".
					sql.scriptSingleIndex(sb, i, null, TableName);
				}
			}

			// The method is an iterator, so the second statement is built only after the caller
			// has consumed the first.
			yield return sb.ToString();

			//fill default values for added columns
			if (colsToAddDefaults.Count > 0)
			{
				sb = new StringBuilder("ALTER TABLE ");
				sb.Append(sql.quoteTable(TableName));

				// The MODIFY clauses are comma-joined and scripted with AllowRawDefaultValue, so
				// the deferred defaults are applied here.
				sb.AppendJoinedByComma(colsToAddDefaults, col => $" MODIFY COLUMN {sql.quoteColumn(col.Name)} {sql.getColumnDefinition(col, TableName, DefaultScriptingMethod.AllowRawDefaultValue)}");
				yield return sb.ToString();
			}
		}

		public override SqlDialect dialect => SqlDialect.MySql;
		/// <summary>
		/// IndicesToAdd may be null and is then reported as 0. ColumnsToAdd is read without a null
		/// check.
		/// </summary>
		public override string ToString()
			=> $"ALTER TABLE `{TableName}` ADD {ColumnsToAdd.Count} column(s), ADD {(IndicesToAdd == null ? 0 : IndicesToAdd.Count)} indices";
	}
}
