/*
 * Recomputes ShortName for every UploadFile element at any depth from its Name attribute using
 * Str.GetShortName. ShortName is added when absent and overwritten when present, and any element
 * found counts as a change.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using JALMEFEN.Common;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class UploadFile_ShortName : XmlEntityUpgrader
	{
		public virtual string EntityNameToUpgrade => "UploadFile";
		public int MaxVersionToUpgradeFrom => 20250301;
		public int OrderNumber => 130;
		/// <summary>
		/// This property is not virtual, so subclasses that only override EntityNameToUpgrade still
		/// select UploadFile elements.
		/// </summary>
		public string RealEntityNameToUpgrade => "UploadFile";

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyUpdated = false;

			// XPath element names are case-sensitive here, unlike the IgnoreCase helpers.
			foreach (XElement uploadFile in entity.Data.XPathSelectElements($"//{RealEntityNameToUpgrade}"))
			{
				XAttribute shortNameAttribute = uploadFile.Attribute("ShortName");
				if (shortNameAttribute == null)
				{
					XAttribute nameAttribute = uploadFile.Attribute("Name");
					uploadFile.Add(new XAttribute("ShortName", Str.GetShortName(nameAttribute?.Value)));
					anyUpdated = true;
				}
				else
				{
					XAttribute nameAttribute = uploadFile.Attribute("Name");
					shortNameAttribute.Value = Str.GetShortName(nameAttribute?.Value);
					anyUpdated = true;
				}
			}

			return anyUpdated;
		}
	}
}
