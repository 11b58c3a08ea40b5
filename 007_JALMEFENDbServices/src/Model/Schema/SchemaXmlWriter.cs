/*
 * Serializes TableHeader schema objects into the XML shape SchemaXmlReader reads. A table element
 * carries its columns, then its core-status indices and its foreign keys, each sorted by name.
 * Flags, status and defaults are written only when they differ from what the reader assumes for a
 * missing attribute. WriteXmlHeader opens the database root element on an XmlTextWriter and leaves
 * it open for the caller to fill and close.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.Schema
{
    public class SchemaXmlWriter
    {
        private static void nameAndStatusToXml(TableEntityBase entity, XElement result)
        {
            result.Add(new XAttribute("name", entity.Name));
            // A missing status attribute implies CoreObject, so only other statuses are written.
            if (entity.Status != TableEntityStatus.CoreObject)
            {
                result.Add(new XAttribute("status", entity.Status));
            }
        }

        private static XElement TableIndexToXml(TableIndex index)
        {
            XElement res = new XElement("index");
            // Only index columns with core status are written; any other status is left out of the
            // element.
            foreach (TableIndexOnColumn ic in index.Columns.Where(c => c.Status == TableEntityStatus.CoreObject))
            {
                XElement icElement = new XElement("col");
                icElement.Add(new XAttribute("name", ic.Name));
                if (ic.IsDesc)
                {
                    icElement.Add(new XAttribute("desc", ic.IsDesc));
                }
                if (ic.Width > 0)
                {
                    icElement.Add(new XAttribute("width", ic.Width));
                }
                res.Add(icElement);
            }

            if (index.mssqlIncludedColumns != null)
            {
                foreach (string includedColumnName in index.mssqlIncludedColumns)
                {
                    XElement icElement = new XElement("include");
                    icElement.Add(new XAttribute("name", includedColumnName));
                    res.Add(icElement);
                }
            }

            nameAndStatusToXml(index, res);
            if (index.IsClustered)
            {
                res.Add(new XAttribute("clustered", index.IsClustered));
            }
            if (index.IsPrimaryKey)
            {
                res.Add(new XAttribute("primary", index.IsPrimaryKey));
            }
            if (index.IsUnique)
            {
                res.Add(new XAttribute("unique", index.IsUnique));
            }
            if (index.IsFullText)
            {
                res.Add(new XAttribute("fulltext", index.IsFullText));
            }
            if (index.mssqlRelatedIndexName != null)
            {
                res.Add(new XAttribute("mssqlRelatedIndex", index.mssqlRelatedIndexName));
            }
            return res;
        }

        private static XElement TableColumnToXml(TableColumn col)
        {
            XElement res = new XElement("col");
            nameAndStatusToXml(col, res);

            string type = col.Type.ToString();
            // Length-typed columns get their size in parentheses, with negative sizes written as
            // MAX, e.g. NVarChar(50) or VarBinary(MAX); Decimal then gets (precision,scale), e.g.
            // Decimal(19,4).
            if (col.isVariableLengthType() || col.isFixedLengthType())
            {
                type = type + "(" + (col.Size >= 0 ? col.Size.ToString() : "MAX") + ")";
            }

            if (col.Type == System.Data.SqlDbType.Decimal)
            {
                type += $"({col.Precision},{col.Scale})";
            }

            res.Add(new XAttribute("type", type));

            if (col.IsNullable)
            {
                res.Add(new XAttribute("nullable", col.IsNullable));
            }
            if (col.Identity)
            {
                res.Add(new XAttribute("identity", col.Identity));
            }

            // raw-default is written only when the default type is None.
            if (col.Default.Type != DefaultValueType.None)
            {
                res.Add(new XAttribute("default", col.Default.Type));
            }          
            else if(col.Default.RawValue != null)
            {
                res.Add(new XAttribute("raw-default", col.Default.RawValue));
            }
                
            return res;
        }

        public static XElement foreignKeyToXml(TableForeignKey fk)
        {
            XElement result = new XElement("foreign-key");
            nameAndStatusToXml(fk, result);
            result.Add(new XAttribute("table", fk.ReferencedTable));
            // Each column pair becomes a col element with parent from Item1 and referenced from
            // Item2, the mapping the reader uses.
            foreach (System.Tuple<string, string> col in fk.Columns)
            {
                XElement map = new XElement("col");
                map.Add(new XAttribute("parent", col.Item1));
                map.Add(new XAttribute("referenced", col.Item2));
                result.Add(map);
            }
            return result;
        }

        public static XElement TableHeaderToXml(TableHeader table)
        {
            XElement res = new XElement("table");
            nameAndStatusToXml(table, res);
            foreach (TableColumn col in table.Columns)
            {
                res.Add(TableColumnToXml(col));
            }

            var indicesSorted = new List<TableIndex>();

            var fullTextIndexIndex = -1;

            // Only core indices are written, sorted by name; the position of a full-text index is
            // noted during the pass.
            foreach(var index in table.Indices.Where(ix => ix.Status == TableEntityStatus.CoreObject).OrderBy(k => k.Name))
            {
                if (index.IsFullText)
                {
                    fullTextIndexIndex = indicesSorted.Count;
                }
                indicesSorted.Add(index);
            }

            // For SQL Server we must add full-text index after the related table index.
            // There are no strict ordering requirements for other DBMSes.
            if (fullTextIndexIndex >= 0)
            {
                // Moves that full-text index to the end: indices A, B (full-text) and C are
                // written as A, C, B. Only the last full-text index seen is moved.
                indicesSorted.Add(indicesSorted[fullTextIndexIndex]);
                indicesSorted.RemoveAt(fullTextIndexIndex);
            }

            foreach (TableIndex index in indicesSorted)
            {
                res.Add(TableIndexToXml(index));
            }

            // Foreign keys are written in name order, whatever their status.
            foreach (TableForeignKey fk in table.ForeignKeys.OrderBy(fk => fk.Name))
            {
                res.Add(foreignKeyToXml(fk));
            }
            return res;
        }

        public static void WriteXmlHeader(System.Xml.XmlTextWriter xs, DataVersion version)
        {
            // WriteStartDocument(true) marks the document standalone; the database element is left
            // open for the caller.
            xs.WriteStartDocument(true);
            xs.WriteStartElement("database");
            // Without a version the root element gets no attributes, which the reader turns into a
            // null version.
            if(version != null) {
                xs.WriteAttributeString("ComponentName", version.ComponentName);
                xs.WriteAttributeString("ComponentType", version.ComponentType.ToString());
                xs.WriteAttributeString("version", version.Version);
            }
        }
    }
}
