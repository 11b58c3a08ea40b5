/*
 * Emits only an empty statement; its real work is a side effect of CanBeExecutedBy, which sets the
 * point's scripter MaxCompanyID before execution.
 */
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Commands
{
	public class CmdServiceReloadMaxCompany : CommandBase
	{
		public int MaxCompanyBeingCreated;
		public override IEnumerable<string> getSQL(CommandScripter adapter, SqlGenerationOptions options = null)
		{
			yield return string.Empty;
		}

		public override bool CanBeExecutedBy(PointDbmsBase point)
		{
			var companies = point.GetCompanies(false, true);
			// The larger of the highest existing company id and MaxCompanyBeingCreated: ids 3 and
			// 7 with 9 give 9, and no companies with 0 give 1.
			point.Scripter.MaxCompanyID =
				Math.Max(companies.Count > 0 ? companies.Max(c => c.Id) : 1, MaxCompanyBeingCreated);
			// remember actual maximums for current database
			return true;
		}

		public override CommandType CommandType => CommandType.Select | CommandType.ServerVariables | CommandType.Special;
	}
}
