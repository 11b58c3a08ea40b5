/*
 * Holds table headers and an optional company id for a scripter to turn into SQL through its
 * matching Script overload. It is classed as an Update and requests a timeout value of 100.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Commands.Complex
{
	public class CmdAdjustMasksOnParents : CommandBase
	{
		public readonly int? companyId;
		public readonly IEnumerable<TableHeader> Tables;

		public CmdAdjustMasksOnParents(IEnumerable<TableHeader> tables, int? company = null)
		{
			companyId = company;
			Tables = tables;
		}

		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
			=> adapter.Script(this);

		public override CommandType CommandType => CommandType.Update;
		public override int TimeOutRequested => 100;
	}
}
