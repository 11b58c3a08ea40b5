/*
 * Builds TableHeader objects from a schema XML document. The root element's attributes fill an
 * optional DataVersion, and each child element becomes one table whose col, index and foreign-key
 * children become columns, indices and foreign keys. Children are read in document order, so an
 * index finds its column types only among columns that appear before it. Booleans and optional
 * strings parse tolerantly, but a missing required attribute or an unknown column type throws, and
 * errors are wrapped with the table and file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.Schema
{
    public class SchemaXmlReader
    {
        private static TableIndex indexFromXml(XElement elt, int n, List<TableColumn> tableColumns)
        {
            // Flags are read with readBoolAttribute, so a missing flag means false.
            TableIndex result = new TableIndex(elt.Attribute("name").Value, readBoolAttribute(elt, "primary"), readBoolAttribute(elt, "unique"))
            {
                IsClustered = readBoolAttribute(elt, "clustered"),
                IsFullText = readBoolAttribute(elt, "fulltext")
            };
            string relatedIndex = readStringAttribute(elt, "mssqlRelatedIndex");

            if (relatedIndex != null)
            {
                result.mssqlRelatedIndexName = relatedIndex;
            }

            foreach (XElement child in elt.Elements())
            {
                string columnName = child.Attribute("name").Value;
                // A name attribute is read from each child before its kind is checked, so any
                // child without one throws.
                if ("col".Equals(child.Name.LocalName, StringComparison.OrdinalIgnoreCase))
                {
                    // The column type comes from already-read table columns, matched by
                    // case-insensitive name; a column not found gets SqlDbType.Udt.
                    TableColumn tableColumn = tableColumns.FirstOrDefault(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                    TableIndexOnColumn tableIndexOnColumn = new TableIndexOnColumn(columnName)
                    {
                        IsDesc = readBoolAttribute(child, "desc"),
                        DbType = tableColumn?.Type ?? System.Data.SqlDbType.Udt
                    };
                    result.Columns.Add(tableIndexOnColumn);
                }
                else if ("include".Equals(child.Name.LocalName, StringComparison.OrdinalIgnoreCase))
                {
                    // mssqlIncludedColumns stays null when the index has no include children.
                    if (result.mssqlIncludedColumns == null)
                    {
                        result.mssqlIncludedColumns = new List<string>();
                    }

                    result.mssqlIncludedColumns.Add(columnName);
                }
            }

            return result;
        }

        private static bool readBoolAttribute(XElement elt, string attributeName)
        {
            // Only a present attribute whose value is True in any letter case gives true; absent,
            // empty or other values give false.
            return elt.Attribute(attributeName) != null && "True".Equals(elt.Attribute(attributeName).Value, StringComparison.OrdinalIgnoreCase);
        }

        private static string readStringAttribute(XElement elt, string attributeName)
        {
            if (elt.Attribute(attributeName) != null)
            {
                return elt.Attribute(attributeName).Value;
            }
            else
            {
                return null;
            }
        }

        private static TableColumn columnFromXml(XElement elt, int n)
        {
            TableColumn tableColumn = new TableColumn(elt.Attribute("name").Value)
            {
                IsNullable = readBoolAttribute(elt, "nullable"),
                Identity = readBoolAttribute(elt, "identity")
            };

            parseColumnType(elt.Attribute("type").Value, tableColumn);

            XAttribute defaultValue = elt.Attribute("default");
            // A missing default, or one not naming a DefaultValueType member (case-insensitive),
            // results in DefaultValueType.None.
            if (defaultValue == null || !Enum.TryParse(defaultValue.Value, true, out tableColumn.Default.Type))
            {
                tableColumn.Default.Type = DefaultValueType.None;
            }

            XAttribute rawDefaultValue = elt.Attribute("raw-default");
            // raw-default is read independently of default, so both can be set after reading.
            if(rawDefaultValue != null)
            {
                tableColumn.Default.RawValue = rawDefaultValue.Value;
            }

            return tableColumn;
        }

        private static void parseColumnType(string value, TableColumn col)
        {
            // The type string is a SqlDbType name, optionally followed by parameters in
            // parentheses, for example NVarChar(50), NVarChar(MAX) or Decimal(19,4).
            int parenthesis = value.IndexOf('(');
            string typeName = parenthesis < 0 ? value : value.Substring(0, parenthesis);
            if (!Enum.TryParse(typeName, true, out col.Type))
            {
                throw new InvalidOperationException(typeName + " not recognized as a member of System.Data.SqlDbType enum");
            }

            // Takes the text between the opening parenthesis and the last character: for
            // Decimal(19,4) this is 19,4.
            string paramStr = parenthesis < 0 ? null : value.Substring(parenthesis + 1, value.Length - parenthesis - 2);

            if (col.Type == System.Data.SqlDbType.Decimal)
            {
                // Decimal needs both parts: 19,4 sets Precision 19 and Scale 4.
                int comma = paramStr.IndexOf(',');
                col.Precision = Int32.Parse(paramStr.Substring(0, comma));
                col.Scale = Int32.Parse(paramStr.Substring(comma + 1));
            }
            else
            {
                // No parameters give Size 0, MAX gives -1, and a number gives that size, so
                // NVarChar(50) yields 50.
                col.Size = paramStr == null ? 0 : paramStr.Equals("MAX", StringComparison.OrdinalIgnoreCase) ? -1 : Int32.Parse(paramStr);

            }
        }

        public static TableForeignKey foreignKeyFromXml(XElement elt, string parentTable, string fkName = null)
        {
            // An explicit fkName takes precedence over the element's name attribute.
            TableForeignKey fk = new TableForeignKey(fkName ?? elt.Attribute("name").Value, null)
            {
                ReferencedTable = elt.Attribute("table").Value,
                ParentTable = parentTable
            };
            foreach (XElement map in elt.Elements())
            {
                string referencedColumn = map.Attribute("referenced").Value;
                string parentColumn = map.Attribute("parent").Value;
                // Each child maps one parent column to one referenced column, stored in document
                // order as (parent, referenced).
                fk.Columns.Add(Tuple.Create(parentColumn, referencedColumn));
            }
            return fk;
        }

        public IEnumerable<TableHeader> ReadSchemaXml(string fileName, out DataVersion version)
        {
            try
            {
                using (Stream inputStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return ReadSchemaXml(inputStream, out version);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the file, is rethrown with the file name and the
                // original exception as inner.
                throw new Exception($"Can't read {fileName}", ex);
            }
        }

        public static List<TableHeader> ReadSchemaXml(Stream stream, out DataVersion version)
        {
            XDocument doc = XDocument.Load(stream);
            XAttribute versionAttr = doc.Root.Attribute("version");
            XAttribute typeAttr = doc.Root.Attribute("type");
            XAttribute componentName = doc.Root.Attribute("ComponentName");
            XAttribute componentType = doc.Root.Attribute("ComponentType");
            version = new DataVersion();

            if (versionAttr != null)
                version.Version = versionAttr.Value;

            // A type attribute fills ComponentName; a ComponentName attribute, checked afterwards,
            // overrides it.
            if (typeAttr != null)
                version.ComponentName = typeAttr.Value;

            if (componentName != null)
                version.ComponentName = componentName.Value;

            if (componentType != null)
                version.ComponentType = (ComponentType)componentType.Value[0];
            else
                version.ComponentType = ComponentType.Primary;


            // Without both a version and a component name, the out version is null, but the tables
            // are still read.
            if (string.IsNullOrEmpty(version.Version) || string.IsNullOrEmpty(version.ComponentName))
                version = null;


            // Every child of the root is read as a table, whatever its element name.
            return doc.Root.Elements().Select(ReadTableFromXml).ToList();
        }

        public static TableHeader ReadTableFromXml(XElement node)
        {
            int fkId = 0;
            int indexId = 0;
            int columnId = 0;
            if (node.Attribute("name") == null)
            {
                throw new Exception("Can't find attribute name");
            }
            string tableName = node.Attribute("name").Value;
            TableHeader result = new TableHeader(tableName, false);
            try
            {
                foreach (XElement elt in node.Elements())
                {
                    // Element names are matched exactly and case-sensitively; other children are
                    // ignored.
                    switch (elt.Name.ToString())
                    {
                        case "col":
                            result.Columns.Add(columnFromXml(elt, columnId++));
                            break;
                        case "index":
                            result.Indices.Add(indexFromXml(elt, indexId++, result.Columns));
                            break;
                        case "foreign-key":
                            // Foreign keys without a name attribute are numbered FK_<table>_0,
                            // FK_<table>_1 and so on, counting only the unnamed ones.
                            string fkName = elt.Attribute("name")?.Value ?? "FK_" + tableName + "_" + fkId++;
                            result.ForeignKeys.Add(foreignKeyFromXml(elt, tableName, fkName));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure with the table name, so a file-level error shows the file
                // first and then the table.
                throw new Exception($"Can't read table {tableName}", ex);
            }
            return result;
        }
    }
}
