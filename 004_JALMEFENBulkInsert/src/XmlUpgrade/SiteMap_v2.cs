/*
 * Registers MUIBase_v1 for SiteMap entities, supplying only the entity name, version limit and
 * order number.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class SiteMap_v2 : MUIBase_v1
	{
		public override string EntityNameToUpgrade => "SiteMap";
		public override int MaxVersionToUpgradeFrom => 20190730;
		public override int OrderNumber => 100;
	}
}
