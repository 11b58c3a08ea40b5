/*
 * Sets the unique keys of the RMReport layout entry named Ledger to LedgerCD alone.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System.Collections.Generic;
	using System.Linq;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class RMReport_UniqueKeys : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "RMReport";
		public int MaxVersionToUpgradeFrom => 20240815;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			// The name must match exactly, letter case included; with no such entry the method
			// returns false, and more than one makes SingleOrDefault throw.
			var node = entity.Layout.Where(x => x.Name == "Ledger").SingleOrDefault();
			if (node != null)
			{
				node.UniqueKeys = new HashSet<string>() { "LedgerCD" };
				return true;
			}
			return false;
		}
	}
}
