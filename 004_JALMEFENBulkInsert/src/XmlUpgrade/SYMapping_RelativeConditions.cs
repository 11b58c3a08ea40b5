/*
 * Turns integer day offsets stored in the Value and Value2 attributes of relative
 * SYMappingCondition elements into @Today expressions. Only conditions with IsRelative="1" are
 * visited. Each present attribute is converted on its own, and the call returns true when either
 * attribute of any condition changed.
 */
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.BulkInsert.XmlUpgrade.Utils;
using JALMEFEN.DbServices.Model.ImportExport.Upgrade;

namespace JALMEFEN.BulkInsert.XmlUpgrade
{
	public class SYMapping_RelativeConditions : XmlEntityUpgrader
	{
		public string EntityNameToUpgrade => "SYMapping";
		public int MaxVersionToUpgradeFrom => 20250409;
		public int OrderNumber => 200;

		public bool Upgrade(XmlEntityBeingUpgraded entity)
		{
			bool anyUpgraded = false;

			foreach (XElement conditionElement in entity.Data
				.DescendantsIgnoreCase("SYMappingCondition")
				.Where(d => d.AttributeIgnoreCase("IsRelative")?.Value == "1"))
			{
				// Using |= keeps the result true once any condition has changed.
				anyUpgraded |= UpgradeMappingCondition(conditionElement);
			}

			return anyUpgraded;
		}
		
		private bool UpgradeMappingCondition(XElement conditionElement)
		{
			bool anyUpgraded = false;
			
			XAttribute valueAttribute = conditionElement.AttributeIgnoreCase("Value");
			XAttribute value2Attribute = conditionElement.AttributeIgnoreCase("Value2");
				
			if (valueAttribute != null)
			{
				anyUpgraded |= UpgradeRelativeValue(valueAttribute);
			}

			if (value2Attribute != null) 
			{
				anyUpgraded |= UpgradeRelativeValue(value2Attribute);
			}

			return anyUpgraded;
		}

		/// <summary>
		/// Works on one attribute: it builds the expression from the parsed offset and overwrites
		/// the attribute in place.
		/// </summary>
		private bool UpgradeRelativeValue(XAttribute valueAttribute)
		{
			// Values that are not plain integers, including ones already converted such as
			// "@Today+3", are left alone. Running the upgrade again therefore changes nothing.
			if (false == int.TryParse(valueAttribute.Value, out int relativeValue))
			{
				return false;
			}
			
			string newRelativeValue;
			// The interpolated negative number carries its own minus sign, so -2 becomes
			// "@Today-2", 0 becomes "@Today" and 5 becomes "@Today+5".
			if (relativeValue < 0)
			{
				newRelativeValue = $"@Today{relativeValue}";
			}
			else if (relativeValue == 0)
			{
				newRelativeValue = "@Today";
			}
			else
			{
				newRelativeValue = $"@Today+{relativeValue}";
			}

			valueAttribute.Value = newRelativeValue;
			return true;
		}
	}
}
