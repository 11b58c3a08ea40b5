/*
 * Retargets report relations that join an OwnerID parent field to a UserID child field, for the
 * tables EPEmployee, CREmployee and Contact, and points the child field at that table's contact
 * key instead.
 */
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.UserReports
{
	public class OwnerIDUpgrade : UserReportUpgrader
	{
		public int MaxVersionToUpgradeFrom
		{
			get => 20200608;
		}

		public int OrderNumber
		{
			get => 1;
		}

		public bool Upgrade(XElement entity)
		{
			bool entityUpdated = false;

			// Each table gets its own pass over the report, and |= keeps the flag set once any
			// pass has changed something.
			entityUpdated |= UpgradeForTable(entity, "EPEmployee", "DefContactID");
			entityUpdated |= UpgradeForTable(entity, "CREmployee", "DefContactID");
			entityUpdated |= UpgradeForTable(entity, "Contact", "ContactID");

			return true;
		}

		public bool UpgradeForTable(XElement entity,string tableName, string fieldName)
		{
			bool entityUpdated = false;

			foreach (var element in entity.Descendants().Where(a => a.Name == "ReportRelation"))
			{
				var childName = element.Element("ChildName");

				// A relation whose ChildName is missing or names another table is skipped, and a
				// relation with no Links element yields no rows.
				if (childName?.Value != tableName) { continue; }

				foreach (var relationRow in element.Element("Links")?.Elements("RelationRow") ?? Enumerable.Empty<XElement>())
				{
					var childField = relationRow.Element("ChildField");

					var parentField = relationRow.Element("ParentField");

					// Only rows matching both fields are rewritten, e.g. a Contact relation row
					// with ParentField OwnerID and ChildField UserID ends up with ChildField
					// ContactID.
					if (parentField?.Value == "OwnerID" && childField?.Value == "UserID")
					{
						childField.Value = fieldName;
						entityUpdated = true;
					}

				}
			}

			return entityUpdated;
		}
	}
}
