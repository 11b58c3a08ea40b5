/*
 * Carries one table header and a company id, both set by assignment rather than a constructor, for
 * the scripter to render as a data update.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands.Complex

{
	public class CmdCopyCompanyMasks : CommandBase
	{
		public TableHeader table;
		public int CompanyId;

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
			=> adapter.Script(this);

		public override CommandType CommandType => CommandType.Update | CommandType.Data;
	}
}
