/*
 * Produces the single MS SQL statement that creates a full-text catalog named ft and makes it the
 * database default.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Native;

using JALMEFEN.DbServices.Commands;

namespace JALMEFEN.DbServices.Points.MsSql.Commands
{
	public class CmdCreateFulltextCatalog : CommandDbSpecific<MsSqlScripter>
	{
		/// <summary>
		/// getSpecificSql never reads this field, so the generated statement carries no size.
		/// </summary>
		public int sizeKb;

		protected override IEnumerable<string> getSpecificSql(MsSqlScripter sql)
		{
			// Currently JALMEFEN uses a default catalog, we don't alter its size
			yield return "create fulltext catalog ft as default";
			yield break;
		}

		/// <summary>
		/// Always true, regardless of any field value.
		/// </summary>
		public override bool isDatabaseInvariant()
		{
			return true;
		}

		public override CommandType CommandType { get { return CommandType.ServerVariables | CommandType.Special; } }
		public override SqlDialect dialect { get { return SqlDialect.MicrosoftSqlServer; } }
	}
}
