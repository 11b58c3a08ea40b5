/*
 * Sets Source="L" on each direct child of an OAuthClient element that has no Source attribute in
 * any case, and returns true when at least one client received the default.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System.Xml.Linq;
	using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class OAuthClient_v2 : XmlEntityUpgrader
	{
		private const string Source = "Source";

		public string EntityNameToUpgrade => "OAuthClient";
		public int MaxVersionToUpgradeFrom => 20240523;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			foreach (XElement client in XmlHelper.DescendantsIgnoreCase(entity.Data, EntityNameToUpgrade).Elements())
			{
				if (XmlHelper.AttributeIgnoreCase(client, Source) == null)
				{
					client.Add(new XAttribute(Source, "L"));
					anyChanged = true;
				}
			}

			return anyChanged;
		}
	}
}
