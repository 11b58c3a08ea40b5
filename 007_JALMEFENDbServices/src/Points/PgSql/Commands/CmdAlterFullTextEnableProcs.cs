/*
 * Builds two PL/pgSQL procedure definitions: pp_DisableFullText drops every full-text index of the
 * tables in Tables, and pp_EnableFullText recreates them. For each full-text index it asks
 * CmdIndexDrop and CmdIndexCreate for their SQL through the same scripter. It wraps each of those
 * statements in an EXECUTE string inside the matching procedure body. The disable script is
 * yielded first, then the enable script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.PgSql;

namespace JALMEFEN.DbServices.Points.PgSql.Commands
{
	public class CmdAlterFullTextEnableProcs : CommandDbSpecific<PgSqlScripter>
	{
		/// <summary>
		/// Tables whose full-text indices are scripted; the caller fills it before the SQL is
		/// generated.
		/// </summary>
		public List<TableHeader> Tables = new List<TableHeader>();

		protected override IEnumerable<string> getSpecificSql(PgSqlScripter sql)
		{
			var sbDisable = new StringBuilder("create or replace procedure pp_DisableFullText() LANGUAGE plpgsql").Append(Environment.NewLine).Append("AS $$").Append(Environment.NewLine).Append("BEGIN");
			var sbEnable = new StringBuilder("create or replace procedure pp_EnableFullText() LANGUAGE plpgsql").Append(Environment.NewLine).Append("AS $$").Append(Environment.NewLine).Append("BEGIN");

			sbDisable.Append(Environment.NewLine).Append(Environment.NewLine);
			sbEnable.Append(Environment.NewLine).Append(Environment.NewLine);

			foreach (var t in Tables)
			{
				// Only full-text indices are used, so a table without any adds nothing; an empty
				// Tables list still yields both procedures, each with an empty body.
				foreach (var ft in t.Indices.Where(i => i.IsFullText))
				{
					var cmdDrop = new CmdIndexDrop(t.Name, ft);

					foreach (var s in (cmdDrop as CommandBase).getSQL(sql))
					{
						// Single quotes are doubled so the statement stays inside one PL/pgSQL
						// string literal, e.g. a default of 'x' is written as ''x''.
						sbDisable.Append($"EXECUTE '{s.Replace("'", "''")}';").Append(Environment.NewLine);
					}

					var cmdCreate = new CmdIndexCreate(ft, t);
					cmdCreate.CheckBeforeCreate = true;

					foreach (var s in (cmdCreate as CommandBase).getSQL(sql))
					{
						sbEnable.Append($"EXECUTE '{s.Replace("'", "''")}';").Append(Environment.NewLine);
					}
				}
			}

			sbDisable.Append(Environment.NewLine).Append(Environment.NewLine).Append("END;").Append(Environment.NewLine).Append("$$;");
			sbEnable.Append(Environment.NewLine).Append(Environment.NewLine).Append("END;").Append(Environment.NewLine).Append("$$;");

			yield return sbDisable.ToString();
			yield return sbEnable.ToString();
		}

		public override CommandType CommandType => CommandType.ServerVariables | CommandType.Special;

		public override SqlDialect dialect { get { return SqlDialect.PgSql; } }

		public override string ToString()
		{
			return "Set up full text index management rountines";
		}
	}
}
