/*
 * Adds Type="AE" to each element named by RowElement, matched in any case, that has no Type
 * attribute yet, and leaves existing Type values alone. Notification_v1 applies this to the row
 * elements of the Notification entity.
 */
namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	using System;
	using System.Xml.Linq;
	using JALMEFEN.DbServices.Model.ImportExport.Upgrade;
	using JALMEFEN.BulkInsert.XmlUpgrade.Utils;

	public abstract class NotificationBase : XmlEntityUpgrader
	{
		public abstract string EntityNameToUpgrade { get; }
		public abstract string RowElement { get; }
		/// <summary>
		/// Version bound and order number are fixed here, so derived classes choose only the entity
		/// and row element names.
		/// </summary>
		public int MaxVersionToUpgradeFrom => 20240401;
		public int OrderNumber => 1;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyChanged = false;

			foreach (XElement item in XmlHelper.DescendantsIgnoreCase(entity.Data, RowElement))
			{
				if (XmlHelper.AttributeIgnoreCase(item, "Type") == null)
				{
					item.Add(new XAttribute("Type", "AE"));
					anyChanged = true;
				}
			}

			return anyChanged;
		}
	}

	public class Notification_v1 : NotificationBase
	{
		public override string EntityNameToUpgrade => "Notification";
		public override string RowElement => "row";
	}
}
