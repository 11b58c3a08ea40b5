/*
 * Holds the GIDesign upgraders. Two reuse shared base classes for the GIDesign entity, and one
 * rewrites site map URLs that address a design by name so they address it by DesignID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
    public class GIDesign_UploadFile_ShortName : UploadFile_ShortName
    {
        public override string EntityNameToUpgrade => "GIDesign";
    }

	public sealed class GI_NameInUrl : XmlEntityUpgrader
	{
		/// <summary>
		/// Members are implemented explicitly, so they can be reached only through the
		/// XmlEntityUpgrader interface.
		/// </summary>
		string XmlEntityUpgrader.EntityNameToUpgrade => "GIDesign";

		int XmlEntityUpgrader.MaxVersionToUpgradeFrom => 20240308;

		int XmlEntityUpgrader.OrderNumber => 100;

		bool XmlEntityUpgrader.Upgrade(XmlEntityBeingUpgraded entity)
		{
			IEnumerable<XElement> giDesignElements = this.GetGiDesignElements(entity.Data);
			bool changed = false;
			foreach (XElement giDesignElement in giDesignElements)
			{
				string designId = XmlHelper.AttributeIgnoreCase(giDesignElement, "DesignID")?.Value;
				string name = XmlHelper.AttributeIgnoreCase(giDesignElement, "Name")?.Value;
				if (designId != null && name != null)
				{
					// Only SiteMap rows nested under this design row are searched, so URLs are
					// matched against the name of the design row that contains them.
					foreach (XElement siteMapElement in this.GetSiteMapElements(giDesignElement))
					{
						string url = siteMapElement.GetAttributeValueIgnoreCase("Url");
						if (!string.IsNullOrEmpty(url))
						{
							// The name is used as a case-insensitive regex pattern. For example,
							// Name "Sales" with DesignID "7" turns "...?name=Sales" into
							// "...?id=7".
							string newUrl = Regex.Replace(url, "name=" + name, "id=" + designId, RegexOptions.IgnoreCase);
							// Only a change beyond letter case writes the attribute back and marks
							// the entity as changed.
							if (!url?.Equals(newUrl, System.StringComparison.OrdinalIgnoreCase) ?? true)
							{
								XmlHelper.AttributeIgnoreCase(siteMapElement, "Url").Value = newUrl;
								changed = true;
							}
						}
					}
				}
			}
			return changed;
		}

		private IEnumerable<XElement> GetGiDesignElements(XContainer node)
		{
			// ToArray evaluates the query once, before any attributes are modified.
			return (from dn in (from x in node.Descendants()
			where XmlHelper.HasNameIgnoreCase(x, "GIDesign")
			select x)
			from e in dn.Elements()
			where XmlHelper.HasNameIgnoreCase(e, "row")
			select e).ToArray<XElement>();
		}

		private IEnumerable<XElement> GetSiteMapElements(XContainer node)
		{
			return (from dn in (from x in node.Descendants()
			where XmlHelper.HasNameIgnoreCase(x, "SiteMap")
			select x)
			from e in dn.Elements()
			where XmlHelper.HasNameIgnoreCase(e, "row")
			select e).ToArray<XElement>();
		}
	}

	public sealed class GI_SelectedUi : SiteMapBase_SelectedUi
	{
		public override string EntityNameToUpgrade => "GIDesign";

		public override int OrderNumber => 100;
    }
}
