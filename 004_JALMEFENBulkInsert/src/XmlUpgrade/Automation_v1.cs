/*
 * Rewrites namespace prefixes in automation definitions. It walks each AUDefinitionDetail element
 * and its AUStep and AUStepField descendants, and replaces "JAMS.AM" or "JAMS.MRP" with
 * "PX.Objects.AM" in the named attributes. The element overload finds the attribute, and the
 * string overload works out the new text. The result is true if any attribute was rewritten.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class Automation_v1 : XmlEntityUpgrader
	{
		public int MaxVersionToUpgradeFrom => 20201027;
		public string EntityNameToUpgrade => "AUDefinition";
		public int OrderNumber => 101;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool isChanged = false;

			if (entity == null)
				return isChanged;

			foreach(var auDefinitionDetailElem in entity.Data.Descendants().Where(a => XmlHelper.HasNameIgnoreCase(a,"AUDefinitionDetail")))
			{
				if (auDefinitionDetailElem == null)
					continue;

				// `|=` does not short-circuit, so every attribute is still checked after an
				// earlier one has changed.
				isChanged |= TryReplaceNamespaceValue(auDefinitionDetailElem, "TableName");

				foreach (var auStepElem in auDefinitionDetailElem.Descendants().Where(a => XmlHelper.HasNameIgnoreCase(a, "AUStep")))
				{
					if (auStepElem == null)
						continue;

					isChanged |= TryReplaceNamespaceValue(auStepElem, "GraphName");
					isChanged |= TryReplaceNamespaceValue(auStepElem, "TableName");
					isChanged |= TryReplaceNamespaceValue(auStepElem, "BqlTableName");

					// This searches the whole detail element, not the current step, so each
					// AUStepField is visited once per AUStep. On a repeat visit the prefix is
					// already gone and the call returns false.
					foreach (var auStepFieldElem in auDefinitionDetailElem.Descendants().Where(a => XmlHelper.HasNameIgnoreCase(a, "AUStepField")))
					{
						if (auStepFieldElem == null)
							continue;

						isChanged |= TryReplaceNamespaceValue(auStepFieldElem, "TableName");
					}
				}
			}

			return isChanged;
		}

		public bool TryReplaceNamespaceValue(XElement element, string attributeName)
		{
			if (element == null)
				return false;

			// A missing attribute gives null here, and the string overload rejects a null value,
			// so `attr.Value` is only written when the attribute exists.
			var attr = element?.AttributeIgnoreCase(attributeName);

			if (TryReplaceNamespaceValue(attr?.Value, out string newValue))
			{
				attr.Value = newValue;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Only one branch runs: a value holding both prefixes has just its "JAMS.AM" occurrences
		/// replaced.
		/// </summary>
		public bool TryReplaceNamespaceValue(string value, out string replacedValue)
		{
			replacedValue = null;

			if (string.IsNullOrWhiteSpace(value))
				return false;

			if (value.Contains("JAMS.AM"))
			{
				// For example, "JAMS.AM.BOMMaint" becomes "PX.Objects.AM.BOMMaint".
				replacedValue = value.Replace("JAMS.AM", "PX.Objects.AM");
				return true;
			}

			if (value.Contains("JAMS.MRP"))
			{
				// "JAMS.MRP" folds into the same target, so "JAMS.MRP.X" becomes
				// "PX.Objects.AM.X".
				replacedValue = value.Replace("JAMS.MRP", "PX.Objects.AM");
				return true;
			}

			return false;
		}
	}
}
