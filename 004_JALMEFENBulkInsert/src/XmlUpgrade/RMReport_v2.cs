/*
 * Rewrites row and column-header formulas that call Substring, passing each one through
 * SubstringUpgrader.GetUpdatedFormula. It reports whether any formula was replaced.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.SpecialUpgrade.Formula;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class RMReport_v2 : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "RMReport";
		public int MaxVersionToUpgradeFrom => 20220627;
		public int OrderNumber => 100;
		
		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyUpgraded = false;
			
			// Unlike the case-insensitive helpers, these names and the Formula attribute must
			// match exactly, for example "RMRow" and not "rmrow".
			foreach (XElement node in entity.Data
				.Descendants()
				.Where(x => x.Name == "RMColumnHeader" || x.Name == "RMRow"))
			{
				XAttribute formulaAttr = node.Attribute("Formula");
				
				// Only formulas that start with "=" and contain "Substring(" in any case are
				// touched. A formula such as "=SUBSTRING(A,1,2)" qualifies, while a literal
				// "Substring(x)" does not.
				if (formulaAttr?.Value is {} value 
				    && value.StartsWith("=") 
				    && value.IndexOf("Substring(", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					formulaAttr.SetValue(SubstringUpgrader.GetUpdatedFormula(value));
					anyUpgraded = true;
				}
			}

			return anyUpgraded;
		}
	}
}
