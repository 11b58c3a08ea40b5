/*
 * Provides LINQ to XML extension helpers that find, read and set elements and attributes by local
 * name in any letter case, ignoring namespaces. The upgraders use them to tolerate differently
 * cased exports. UpgradeWidgetsSettings parses widget settings XML stored in a Settings attribute
 * or a "column" element, runs a callback on it, and writes the result back only when the callback
 * reports a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.XmlUpgrade.Utils
{
	internal static class XmlHelper
	{
		private const string SettingsAttributeName = "Settings";
		private const string ColumnElemName = "column";

		/// <summary>
		/// Returns the first matching attribute in document order, or null when none matches.
		/// </summary>
		public static XAttribute AttributeIgnoreCase(this XElement element, string attributeName)
		{
			foreach (XAttribute a in element.Attributes())
			{
				if (string.Equals(a.Name.LocalName, attributeName, StringComparison.OrdinalIgnoreCase))
				{
					return a;
				}
			}

			return null;
		}

		public static XElement ElementIgnoreCase(this XElement element, string elementName)
		{
			foreach (XElement e in element.Elements())
			{
				if (string.Equals(e.Name.LocalName, elementName, StringComparison.OrdinalIgnoreCase))
				{
					return e;
				}
			}

			return null;
		}

		/// <summary>
		/// The result is materialized into an array, so callers can modify or remove matched
		/// elements while looping.
		/// </summary>
		public static IEnumerable<XElement> DescendantsIgnoreCase(this XElement element, string descendantName)
		{
			XElement[] result = element.Descendants().Where(el => string.Equals(el.Name.LocalName, descendantName, StringComparison.OrdinalIgnoreCase)).ToArray();
			if (result.Length == 0)
				return Enumerable.Empty<XElement>();
			return result;
		}

		public static bool HasNameIgnoreCase(this XElement element, string elementName)
		{
			if (string.Equals(element.Name.LocalName, elementName, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Null when the attribute is absent.
		/// </summary>
		public static string GetAttributeValueIgnoreCase(this XElement element, string attributeName)
		{
			return element.AttributeIgnoreCase(attributeName)?.Value;
		}

		/// <summary>
		/// A null value removes the attribute. An existing attribute keeps its original spelling,
		/// while a new one gets attributeName as given. Non-string values are converted by
		/// XAttribute, so 0 is written as "0".
		/// </summary>
		public static void SetAttributeValueIgnoreCase(this XElement element, string attributeName, object value)
		{
			XAttribute attribute = element.AttributeIgnoreCase(attributeName);

			if (value is null)
			{
				attribute?.Remove();
				return;
			}

			if (attribute != null)
			{
				attribute.SetValue(value);
			}
			else
			{
				element.Add(new XAttribute(attributeName, value));
			}
		}

		/// <summary>
		/// The Settings attribute is tried first. The fallback is the first descendant "column"
		/// element whose name attribute, looked up in the widget element's namespace, is
		/// "Settings".
		/// </summary>
		public static bool UpgradeWidgetsSettings(
			XElement widgetElement,
			System.Func<XElement, bool> upgradeFunc)
		{
			if (widgetElement.Attribute(SettingsAttributeName) is { } widgetsSettingsAttribute)
			{
				// XElement.Parse throws on text that is not well-formed XML.
				XElement settingsElement = XElement.Parse(widgetsSettingsAttribute.Value);
				if (upgradeFunc(settingsElement))
				{
					// Written back unformatted, and only when the callback reports a change.
					widgetsSettingsAttribute.Value = settingsElement.ToString(SaveOptions.DisableFormatting);
					return true;
				}
			}
			else if (widgetElement.Descendants().FirstOrDefault(x =>
			                                                       x.Name.LocalName == ColumnElemName
			                                                       && x.Attribute(XName.Get("name", widgetElement.Name.NamespaceName))?.Value == SettingsAttributeName) is { } column
			         && column.Value is { } columnValue)
			{
				XElement settingsElement = XElement.Parse(columnValue);
				if (upgradeFunc(settingsElement))
				{
					// The column's content is replaced by one CDATA node holding the default,
					// indented output.
					column.ReplaceNodes(new XCData(settingsElement.ToString()));
					return true;
				}
			}

			return false;
		}
	}
}
