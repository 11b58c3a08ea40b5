using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	/// <summary>
	/// Produces two procedures: pp_DisableFullText drops the full-text index of every table in
	/// Tables and pp_EnableFullText recreates them, so callers can toggle them with
	/// CmdExecuteStoredProc.
	/// </summary>
	public class CmdAlterFullTextEnableProcs : CommandDbSpecific<MsSqlScripter>
	{
		public const string DisableProcedure = "pp_DisableFullText";
		public const string EnableProcedure = "pp_EnableFullText";

		public List<TableHeader> Tables = new List<TableHeader>();

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			var sbDisable = new StringBuilder();
			var sbEnable = new StringBuilder();

			foreach (var t in Tables)
			{
				// Each statement runs only when the index is there (or missing), so both
				// procedures can be called in any state.
				string hasFullTextIndex = $"EXISTS (SELECT 1 FROM sys.fulltext_indexes WHERE object_id = OBJECT_ID({sql.quoteLiteral(sql.quoteTable(t.Name), true)}))";
				foreach (var ft in t.Indices.Where(i => i.IsFullText))
				{
					// The statements go through sp_executesql, so they are compiled only when they
					// run and the procedures can be created before the tables have the indexes.
					foreach (var s in (new CmdIndexDrop(t.Name, ft) as CommandBase).getSQL(sql))
						sbDisable.Append($"  IF {hasFullTextIndex} {sql.WrapInSpExecuteSql(s)}").Append(Environment.NewLine);

					foreach (var s in (new CmdIndexCreate(ft, t) as CommandBase).getSQL(sql))
						sbEnable.Append($"  IF NOT {hasFullTextIndex} {sql.WrapInSpExecuteSql(s)}").Append(Environment.NewLine);
				}
			}

			// CREATE PROCEDURE must start its batch, so the drop of the old one comes separately.
			yield return dropProcedure(sql, DisableProcedure);
			yield return createProcedure(DisableProcedure, sbDisable);
			yield return dropProcedure(sql, EnableProcedure);
			yield return createProcedure(EnableProcedure, sbEnable);
		}

		private static string dropProcedure(MsSqlScripter sql, string name)
		{
			return $"IF OBJECT_ID({sql.quoteLiteral(name, true)}, 'P') IS NOT NULL DROP PROCEDURE {sql.quoteTable(name)}";
		}

		/// <summary>
		/// With no full-text indexes the procedure still gets created, with SET NOCOUNT ON alone.
		/// </summary>
		private static string createProcedure(string name, StringBuilder body)
		{
			return new StringBuilder("CREATE PROCEDURE ").Append(name).Append(" AS").Append(Environment.NewLine)
				.Append("BEGIN").Append(Environment.NewLine)
				.Append("  SET NOCOUNT ON").Append(Environment.NewLine)
				.Append(body)
				.Append("END").ToString();
		}

		public override CommandType CommandType => CommandType.ServerVariables | CommandType.Special;

		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }

		public override string ToString()
		{
			return "Set up full text index management rountines";
		}
	}
}
