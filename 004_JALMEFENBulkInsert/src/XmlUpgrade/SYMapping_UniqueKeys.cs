/*
 * Sets the unique key set of the SYMapping layout entry to just "Name" and always reports a
 * change.
 */
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class SYMapping_UniqueKeys : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "SYMapping";
		public int MaxVersionToUpgradeFrom => 20240815;
		public int OrderNumber => 100;
		
		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			// Single throws if the layout holds no entry named SYMapping or more than one.
			entity.Layout.Where(x => x.Name == "SYMapping").Single().UniqueKeys = new HashSet<string> { "Name" };
			return true;
		}
	}
}
