/*
 * Takes its upgrade logic from SiteMapBase_v1 and only supplies the GIDesign entity name, version
 * bound and order number.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public sealed class GI_v14 : SiteMapBase_v1
    {
        public override string EntityNameToUpgrade => "GIDesign";
        public override int MaxVersionToUpgradeFrom { get { return 20190630; } }
        public override int OrderNumber => 100;
    }
}
