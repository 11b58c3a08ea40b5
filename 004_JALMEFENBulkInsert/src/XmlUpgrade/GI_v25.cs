/*
 * Rewrites RowStyleFormula attributes on row elements that hold a formula using Substring, passing
 * the whole text through SubstringUpgrader.GetUpdatedFormula.
 */
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.BulkInsert.SpecialUpgrade.Formula;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

using System;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GI_v25 : XmlEntityUpgrader
    {
		public string EntityNameToUpgrade => "GIDesign";
        public int MaxVersionToUpgradeFrom => 20220627;
        public int OrderNumber => 100;

        public bool Upgrade(XmlEntityBeingUpgraded entity)
        {
            bool hasUpgraded = false;

            foreach (XElement element in entity.Data.Descendants().Where(x => x.HasNameIgnoreCase("row")))
            {
                var formula = element.AttributeIgnoreCase("RowStyleFormula");

                // Three conditions must hold: a value exists, it starts with "=" to mark a
                // formula, and "Substring(" appears in any letter case; all other values are left
                // untouched.
                if (formula?.Value != null
                && formula.Value.StartsWith("=")
                && formula.Value.IndexOf("Substring(", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    formula.SetValue(SubstringUpgrader.GetUpdatedFormula(formula.Value));
                    // This counts as an upgrade without comparing the new formula to the old one.
                    hasUpgraded = true;
                }
            }

            return hasUpgraded;
        }
    }
}
