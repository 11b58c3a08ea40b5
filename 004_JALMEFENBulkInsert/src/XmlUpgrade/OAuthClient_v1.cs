/*
 * Fills in token-refresh defaults for OAuth clients. Each direct child of an element named
 * OAuthClient, in any case, gets RefreshMode="Absolute" and AbsoluteLifetimeInDays="30" when those
 * attributes are missing.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System.Xml.Linq;
	using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

	public class OAuthClient_v1 : XmlEntityUpgrader
	{
		private const string RefreshModeAttrName = "RefreshMode";
		private const string AbsoluteLifetimeInDaysAttrName = "AbsoluteLifetimeInDays";

		public string EntityNameToUpgrade => "OAuthClient";
		public int MaxVersionToUpgradeFrom => 20240127;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			// EntityNameToUpgrade also serves as the container element name. The two attributes
			// are checked separately, so a client that has only RefreshMode gains just the
			// lifetime.
			foreach (XElement client in XmlHelper.DescendantsIgnoreCase(entity.Data, EntityNameToUpgrade).Elements())
			{
				if (XmlHelper.AttributeIgnoreCase(client, RefreshModeAttrName) == null)
				{
					client.Add(new XAttribute(RefreshModeAttrName, "Absolute"));
					anyChanged = true;
				}

				if (XmlHelper.AttributeIgnoreCase(client, AbsoluteLifetimeInDaysAttrName) == null)
				{
					client.Add(new XAttribute(AbsoluteLifetimeInDaysAttrName, 30));
					anyChanged = true;
				}
			}

			return anyChanged;
		}
	}
}
