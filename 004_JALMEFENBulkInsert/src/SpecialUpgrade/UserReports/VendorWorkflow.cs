/*
 * Upgrades report XML for the listed vendor and employee tables. In each matching ReportTable, a
 * field named Status is renamed to VStatus, or removed when a VStatus field already exists.
 * UpgradeHelper runs it only for reports below version 20201103.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	public class VendorWorkflow : UserReportUpgrader
	{
		public int MaxVersionToUpgradeFrom => 20201103;

		public int OrderNumber => 1;

		public bool Upgrade(XElement entity)
		{
			return UpgradeForTable(entity, new List<string>() { "PX.Objects.FS.EPEmployeeFSRouteEmployee", "PX.Objects.PR.PREmployee", "PX.Objects.AP.APRegisterAccess", "PX.Objects.AP.Vendor", "PX.Objects.AP.VendorMaint.SuppliedByVendor", "PX.Objects.AP.VendorR", "PX.Objects.CA.PXVendorCustomerSelectorAttribute.VendorR", "PX.Objects.EP.ApprovedByEmployee", "PX.Objects.EP.ApproverEmployee", "PX.Objects.EP.EPEmployee", "PX.Objects.EP.EPEmployeeSimple", "PX.Objects.EP.EPEmployeeEx", "PX.Objects.EP.Standalone.EPEmployee", "PX.Objects.CR.CREmployee" });
		}
		public bool UpgradeForTable(XElement entity, List<string> tableNames)
		{
			bool entityUpgraded = false;
			// Descendants finds tables at any depth; a table without a FullName yields null, which
			// matches no list entry.
			var tables = entity.Descendants().Where(a => a.Name == "ReportTable").Where(a => tableNames.Contains(a.Element("FullName")?.Value));
			foreach (var table in tables)
			{
				var fields = table?.Element("Fields")?.Elements("ReportField");
				// Computed once per table before the loop, so a rename inside the loop does not
				// change the branch taken for later Status fields.
				var vStatusExisting = fields?.Any(a => a.Attribute("Name")?.Value == "VStatus") ?? false;
				foreach (var field in fields?.Where(a => a.Attribute("Name")?.Value == "Status") ?? Enumerable.Empty<XElement>())
				{
					if (!vStatusExisting)
						field.Attribute("Name").Value = "VStatus";
					else
					{
						field.Remove();
					}
					entityUpgraded = true;
				}
			}
			return entityUpgraded;
		}
	}
}
