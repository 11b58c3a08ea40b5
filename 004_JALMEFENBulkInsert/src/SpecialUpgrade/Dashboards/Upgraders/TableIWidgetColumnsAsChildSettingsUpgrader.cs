/*
 * Turns a TableSettings element whose Columns child holds serialized XML text into real child
 * elements, one TableColumn per column, renaming known field elements on the way. Upgrade returns
 * without changes if the entity name is wrong, Columns is missing or not XML-like, or parsing
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JALMEFEN.BulkInsert.SpecialUpgrade.Dashboards.Upgraders
{
    /// <summary>
    /// The upgrade step for 2016-09-02 params for TableIWidget fields.
    /// </summary>
    public class TableIWidgetColumnsAsChildSettingsUpgrader : IWidgetSettingsUpgrader
    {
        /// <summary>
        /// Maps old column field names to new ones, for example FieldName to DataField; names not
        /// listed are copied unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> ColumnDefinitionNameMap = new Dictionary<string, string>() 
        { 
            {"FieldName", "DataField" },
            {"Name", "DisplayName" },
            {"Width", "Width" },
            {"Visible", "Visible" },
            {"Position", "Position" }
        };

        public int OrderNumber => 1;

        public int UpgradeVersion => 20160902;

        public void Upgrade(XElement entity)
        {
            if (entity == null || entity.Name != "TableSettings")
            {
                return;
            }

            var columns = entity.Element("Columns");
            // Only content that starts with '<' after leading whitespace is treated as serialized
            // XML, so empty or plain text content is left as is.
            if (columns == null || string.IsNullOrEmpty(columns.Value) || columns.Value.TrimStart().FirstOrDefault() != '<')
            {
                return;
            }

            var columnsRoot = default(XElement);
            try
            {
                columnsRoot = XDocument.Parse(columns.Value).Root;
            }
            catch
            {
                // Malformed XML leaves the Columns element unchanged.
                return;
            }

            if (columnsRoot == null)
            {
                return;
            }

            // The query is lazy but reads only the parsed copy, so clearing columns before
            // enumerating it does not lose data.
            var childs = columnsRoot.Elements().Select(col =>
            {
                var child = new XElement("TableColumn");
                foreach (var field in col.Elements())
                {
                    string mappedName;
                    // Each field keeps its text value, for example <Name>Total</Name> becomes
                    // <DisplayName>Total</DisplayName>.
                    child.Add(new XElement(ColumnDefinitionNameMap.TryGetValue(field.Name.LocalName, out mappedName) ? mappedName : field.Name.LocalName, field.Value));
                }
                return child;
            });

            columns.RemoveAll();
            foreach (var child in childs)
            {
                columns.Add(child);
            }
        }
    }
}
