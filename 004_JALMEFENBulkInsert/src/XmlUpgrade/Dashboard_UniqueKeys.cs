/*
 * Sets the unique keys of the Dashboard layout node to the single key "Name", replacing any
 * earlier set, and always reports a change.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class Dashboard_UniqueKeys : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "Dashboard";

		public int MaxVersionToUpgradeFrom => 20240815;

		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			// Single throws unless exactly one layout node is named Dashboard, ignoring case.
			var dashboardNode = entity.Layout.Where(x => string.Equals(x.Name, "Dashboard", StringComparison.OrdinalIgnoreCase)).Single();

			dashboardNode.UniqueKeys = new HashSet<string> { "Name" };

			return true;
		}
	}
}
