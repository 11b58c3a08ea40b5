/*
 * Takes its upgrade logic from MUIBase_v1 and only supplies the GIDesign entity name, version
 * bound and order number.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public sealed class GI_v15 : MUIBase_v1
    {
        public override string EntityNameToUpgrade => "GIDesign";
        public override int MaxVersionToUpgradeFrom { get { return 20190730; } }
        public override int OrderNumber => 100;
	}
}
