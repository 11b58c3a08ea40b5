/*
 * Stamps an element with created and last-modified audit attributes, using a fixed user ID and
 * screen ID. The attributes are added only when none of the six exists.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade.Utils
{
    internal static class AuditFieldsHelper
    {
	    private static readonly Guid CreatedBy = Guid.Parse("B5344897-037E-4D58-B5C3-1BDFD0F47BF9");

	    private const string CreatedByScreenId = "00000000";

		public static bool TryAddFields(XElement element)
		{
			// If even one audit attribute is present, nothing is added and false is returned, so
			// partial sets stay as they are.
			if (element.AttributeIgnoreCase("CreatedByID") == null &&
			    element.AttributeIgnoreCase("CreatedDateTime") == null &&
			    element.AttributeIgnoreCase("CreatedByScreenID") == null &&
			    element.AttributeIgnoreCase("LastModifiedByID") == null &&
			    element.AttributeIgnoreCase("LastModifiedDateTime") == null &&
			    element.AttributeIgnoreCase("LastModifiedByScreenID") == null)
			{
				// One timestamp is shared so created and modified times are equal. FFF drops
				// trailing zero digits, so 120 ms prints as ".12".
				string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);

				element.Add(new XAttribute("CreatedByID", CreatedBy));
				element.Add(new XAttribute("CreatedDateTime", timestamp));
				element.Add(new XAttribute("CreatedByScreenID", CreatedByScreenId));

				element.Add(new XAttribute("LastModifiedByID", CreatedBy));
				element.Add(new XAttribute("LastModifiedDateTime", timestamp));
				element.Add(new XAttribute("LastModifiedByScreenID", CreatedByScreenId));
				return true;
			}
			return false;
		}
    }
}
