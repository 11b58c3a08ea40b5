/*
 * Works out which tables and columns a YAQL query can see. GetTables walks the main table and its
 * joins, mapping each schema table to its column list from IDataSchema. For a subquery it adds a
 * table named after the subquery's alias, holding the select-list columns that could be resolved.
 * FindColumn then looks up a column reference in that map by table name or alias. GetTablesNames
 * separately gathers the distinct table names, recursing through subqueries and their joins.
 */
namespace JALMEFEN.DbServices.QueryObjectModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JALMEFEN.DbServices.Model.Entities;
    using JALMEFEN.DbServices.Model.Schema;

    public static class YaqlHelpers
    {
        public static TableColumn FindColumn(
            Dictionary<YaqlSchemaTable, List<TableColumn>> tables,
            YaqlColumn yaqlColumn)
        {
            // An unqualified column is resolved only when exactly one table is in scope. Otherwise
            // the qualifier must match a table's Name or Alias, ignoring case. An unqualified
            // column with two tables matches neither, so the default entry's null Value makes the
            // method return null.
            List<TableColumn> table = tables.Count() == 1 && string.IsNullOrEmpty(yaqlColumn.TableAlias)
                ? tables.Single().Value
                : tables.FirstOrDefault(t => t.Key.Name.Equals(yaqlColumn.TableAlias, StringComparison.OrdinalIgnoreCase) || (t.Key.Alias?.Equals(yaqlColumn.TableAlias, StringComparison.OrdinalIgnoreCase) ?? false))
                    .Value;
            if (table == null) return null;
            // Column names are compared ignoring case, and the first match wins. Null means the
            // table has no such column.
            return table.FirstOrDefault(c => c.Name.Equals(yaqlColumn.Name, StringComparison.OrdinalIgnoreCase));
        }

        public static Dictionary<YaqlSchemaTable, List<TableColumn>> GetTables(
            YaqlTable table,
            List<YaqlJoin> joinedTables,
            IDataSchema schema)
        {
            // Any other table kind contributes no tables or columns.
            switch (table)
            {
                case YaqlTableQuery queryTable: return GetTables(queryTable, joinedTables, schema);
                case YaqlSchemaTable schemaTable: return GetTables(schemaTable, joinedTables, schema);
                default: return new Dictionary<YaqlSchemaTable, List<TableColumn>>();
            }
        }

        public static IReadOnlyCollection<string> GetTablesNames(IEnumerable<YaqlJoin> joins)
        {
            // Names are compared ignoring case, so "Users" and "users" are collected once.
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            GetTablesNames(joins, tables);

            return tables;
        }

        private static void GetTablesNames(IEnumerable<YaqlJoin> joins, ICollection<string> tables)
        {
            if (joins == null) return;
            foreach (var join in joins)
            {
                GetTablesNames(join, tables);
            }
        }

        private static void GetTablesNames(YaqlJoin join, ICollection<string> tables)
        {
            if (join == null) return;

            // Schema tables add their name; subqueries are walked through their main table and
            // joins. Other sources add nothing.
            switch (join.Source)
            {
                case YaqlSchemaTable table:
                    tables.Add(table.Name);
                    break;
                case YaqlTableQuery queryTable:
                    GetTablesNames(queryTable.MainTable, tables);
                    GetTablesNames(queryTable.Joins, tables);
                    break;
                default: return;
            }
        }

        private static void GetTablesNames(YaqlTable table, ICollection<string> tables)
        {
            if (table == null) return;

            if (table is YaqlSchemaTable schemaTable)
            {
                tables.Add(schemaTable.Name);
            }

            // Both checks run independently, so a type matching both patterns would be handled by
            // both branches.
            if (table is YaqlTableQuery queryTable)
            {
                GetTablesNames(queryTable.MainTable, tables);
                GetTablesNames(queryTable.Joins, tables);
            }
        }

        private static Dictionary<YaqlSchemaTable, List<TableColumn>> GetTables(
            YaqlSchemaTable schemaTable,
            List<YaqlJoin> joinedTables,
            IDataSchema schema)
        {
            Dictionary<YaqlSchemaTable, List<TableColumn>> result = new Dictionary<YaqlSchemaTable, List<TableColumn>>();
            // A table the schema does not know is left out, but its joins are still collected.
            var header = schema.GetTable(schemaTable.Name);
            if (header != null && !result.ContainsKey(schemaTable))
            {
                result.Add(schemaTable, header.Columns);
            }

            FillJoins(joinedTables, schema, result);

            return result;
        }

        private static Dictionary<YaqlSchemaTable, List<TableColumn>> GetTables(
            YaqlTableQuery queryTable,
            List<YaqlJoin> joinedTables,
            IDataSchema schema)
        {
            // Only plain column references from the select list are kept; computed expressions get
            // no column in the derived table.
            var columns = queryTable.Columns
                .Where(c => c.Scalar is YaqlColumn)
                .Select(c => (YaqlColumn)c.Scalar);

            // Builds the subquery's own tables first, then adds the tables from the outer joins.
            var result = GetTables(queryTable.MainTable, queryTable.Joins, schema);
            FillJoins(joinedTables, schema, result);

            var newColumns = new List<TableColumn>();
            foreach (var column in columns)
            {
                // Select-list columns that cannot be resolved are dropped from the derived table's
                // column list.
                var c = FindColumn(result, column);
                if (c != null)
                {
                    newColumns.Add(c);
                }
            }

            // The derived table is keyed by the subquery alias as its Name, so references
            // qualified with that alias resolve in FindColumn.
            result.Add(new YaqlSchemaTable(queryTable.Alias), newColumns);
            return result;
        }

        private static void FillJoins(List<YaqlJoin> joinedTables, IDataSchema schema, Dictionary<YaqlSchemaTable, List<TableColumn>> result)
        {
            if (joinedTables == null) return;

            foreach (YaqlTable table in joinedTables.Select(j => j.Source))
            {
                // A joined subquery is expanded with its own joins.
                foreach (var schemaTable in GetTables(table, (table as YaqlTableQuery)?.Joins, schema))
                {
                    // When a key is already present, the first list stored for it is kept and
                    // later ones are skipped.
                    if (!result.ContainsKey(schemaTable.Key))
                    {
                        result.Add(schemaTable.Key, schemaTable.Value);
                    }
                }
            }
        }
    }
}
