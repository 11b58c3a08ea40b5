/*
 * Registers the Expanded/IsFolder cleanup for SiteMap entities at version 20190630 with the
 * default table name.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public sealed class SiteMap_v1 : SiteMapBase_v1
	{
		public override string EntityNameToUpgrade => "SiteMap";
		public override int MaxVersionToUpgradeFrom => 20190630;
		public override int OrderNumber => 100;
	}
}
