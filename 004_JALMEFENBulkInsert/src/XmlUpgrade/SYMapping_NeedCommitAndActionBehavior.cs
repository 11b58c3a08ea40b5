/*
 * Makes the ExecuteActionBehavior of each SYMappingField whose FieldName is exactly "<Save>" agree
 * with its NeedCommit flag. A committing field is forced to "E". A non-committing field with a
 * missing or "E" behavior becomes "L". The return value tells whether any field was written.
 */
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class SYMapping_NeedCommitAndActionBehavior : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "SYMapping";
		public int MaxVersionToUpgradeFrom => 20250408;
		public int OrderNumber => 100;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyUpdated = false;

			// Local function so it can set the captured anyUpdated flag of the enclosing call.
			void TryUpdateActionBehavior(XElement node, bool needCommit, string currentActionBehavior)
			{
				if (needCommit)
				{
					if (currentActionBehavior is null || currentActionBehavior != "E")
					{
						node.SetAttributeValueIgnoreCase("ExecuteActionBehavior", "E");
						anyUpdated = true;
						return;
					}
				}

				if (!needCommit)
				{
					// When NeedCommit is off, only a missing or "E" value is replaced. Any other
					// existing value, such as "X", is left as it is.
					if (currentActionBehavior is null || currentActionBehavior == "E")
					{
						node.SetAttributeValueIgnoreCase("ExecuteActionBehavior", "L");
						anyUpdated = true;
					}
				}
			}
			
			foreach (XElement fieldNode in entity.Data
				.DescendantsIgnoreCase("SYMappingField")
				.Where(x => x.GetAttributeValueIgnoreCase("FieldName") == "<Save>"))
			{
				// A missing NeedCommit, or any value other than "1", counts as no commit.
				bool needCommit = fieldNode.GetAttributeValueIgnoreCase("NeedCommit") == "1";
				string actionBehavior = fieldNode.GetAttributeValueIgnoreCase("ExecuteActionBehavior");
				TryUpdateActionBehavior(fieldNode, needCommit, actionBehavior);
			}

			return anyUpdated;
		}
	}
}
