/*
 * Applies the NotificationBase upgrade to BPEvent entities, with Notification as the row element.
 */
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade;

public class BPEvent_v5 : NotificationBase
{
	public override string EntityNameToUpgrade => "BPEvent";

	public override string RowElement => "Notification";
}
