/*
 * Sets the key columns that identify an existing GIDesign, and GIFilter when present, for conflict
 * checks during package import. It edits the entity layout rather than its XML data and always
 * reports a change.
 */
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	/// <summary>This upgrade updates uniqueness information 
	/// available for package import conflict resolution.</summary> 
	public class GI_UniqueKeys : DbServices.Model.ImportExport.Upgrade.XmlEntityUpgrader
	{
		public string EntityNameToUpgrade { get; } = "GIDesign";
		public int MaxVersionToUpgradeFrom { get; } = 20240815;
		public int OrderNumber { get; } = 100;
		public bool Upgrade(DbServices.Model.ImportExport.Upgrade.XmlEntityBeingUpgraded entity)
		{
			// Single throws unless the layout has exactly one GIDesign entry, while GIFilter below
			// may be absent.
			var giDesign = entity.Layout.Where(x => string.Equals(x.Name, "GIDesign", System.StringComparison.OrdinalIgnoreCase)).Single();
			giDesign.UniqueKeys = new HashSet<string>{ "Name" };

			var giFilter = entity.Layout.Where(x => string.Equals(x.Name, "GIFilter", System.StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
			if (giFilter != null)
				giFilter.UniqueKeys = new HashSet<string> { "DesignID", "Name", "IsActive" };

			return true;
		}
	}
}
