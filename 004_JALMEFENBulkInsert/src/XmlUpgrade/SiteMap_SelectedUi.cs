/*
 * Registers the SelectedUI upgrade for SiteMap entities with order number 101 and the default
 * table name.
 */
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public sealed class SiteMap_SelectedUi : SiteMapBase_SelectedUi
	{
		public override string EntityNameToUpgrade => "SiteMap";
		public override int OrderNumber => 101;
	}
}
