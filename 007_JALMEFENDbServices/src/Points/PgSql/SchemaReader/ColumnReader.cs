/*
 * Reads column metadata for tables of the current database and schema from information_schema
 * joined to pg_class, keeping ordinary and partitioned tables but not partitions. Read turns each
 * row into a TableColumn: it maps the type through SqlDbTypeFromSystemType and classifies the
 * default by column name and text. The bulk LoadColumns groups rows into tables as they arrive in
 * table-name order. The single-table overload and LoadSingleColumn narrow the same query. getViews
 * supplies the names used to mark entries as views.
 */
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Linq;

namespace JALMEFEN.DbServices.Points.PgSql.SchemaReader
{
    public static class ColumnReader
    {
        /// <summary>
        /// Read takes columns by position: 0 table, 1 column, 2 default, 3 nullable, 4 type name, 5
        /// character length, 6 precision, 7 scale, 8 character set, 9 identity, 10 collation. The
        /// same order holds in all three column queries, so changing one select list means changing
        /// Read.
        /// </summary>
        private const string Query =
           "SELECT c.table_name, column_name, column_default, is_nullable, udt_name, character_maximum_length, numeric_precision, numeric_scale, character_set_name, is_identity, collation_name " +
           "FROM information_schema.columns c join pg_class s on c.table_name = s.relname and s.relkind in ('p', 'r') and s.relispartition = false " +
           "WHERE table_catalog = current_database() AND c.table_schema = current_schema() " +
           "ORDER BY c.table_name, ordinal_position";

        /// <summary>
        /// Same columns for one table matched ignoring case. {0} is filled by String.Format, so
        /// callers double single quotes first.
        /// </summary>
        private const string QueryForSingleTable =
           "SELECT c.table_name, column_name, column_default, is_nullable, udt_name, character_maximum_length, numeric_precision, numeric_scale, character_set_name, is_identity, collation_name " +
           "FROM information_schema.columns c join pg_class s on c.table_name = s.relname and s.relkind in ('p', 'r') and s.relispartition = false " +
           "WHERE table_catalog = current_database() AND c.table_schema = current_schema() AND lower(c.table_name) = lower('{0}') " +
           "ORDER BY ordinal_position";

        /// <summary>
        /// Names of views in the current schema.
        /// </summary>
        private const string QuerySelectViews =
           "SELECT table_name " +
           "FROM information_schema.tables v " +
           "WHERE v.table_schema = current_schema() AND v.table_type = 'VIEW'";

        /// <summary>
        /// Same columns for one table and one column, both matched ignoring case. There is no ORDER
        /// BY, so when several rows match the caller takes whichever comes first.
        /// </summary>
        private const string QueryForSingleColumn =
           "SELECT c.table_name, column_name, column_default, is_nullable, udt_name, character_maximum_length, numeric_precision, numeric_scale, character_set_name, is_identity, collation_name " +
           "FROM information_schema.columns c join pg_class s on c.table_name = s.relname and s.relkind in ('p', 'r') and s.relispartition = false " +
           "WHERE table_catalog = current_database() AND c.table_schema = current_schema() AND lower(c.table_name) = lower('{0}') AND lower(c.column_name) = lower('{1}')";
        
        private static string GetTableName(IDataReader dr)
        {
            return dr.GetString(0);
        }

        private static TableColumn Read(IDataReader dr)
        {
            string name = dr.GetString(1);

            var trimmed = name.Trim();
            if (trimmed != name)
                name = trimmed;

            // Size takes the character length when present, becoming -1 above int.MaxValue.
            // Otherwise it takes the numeric precision, or 0 when both are null. Example:
            // varchar(50) gives 50, numeric(10,2) gives 10, and text gives 0.
            long charMaxLength = dr.IsDBNull(5) ? 0 : dr.GetInt64(5);
            TableColumn col = new TableColumn(name)
            {
                IsNullable = dr.GetString(3).Equals("yes", StringComparison.OrdinalIgnoreCase),
                Size = dr.IsDBNull(5) ? (dr.IsDBNull(6) ? 0 : dr.GetInt32(6)) : (charMaxLength <= int.MaxValue ? (int)charMaxLength : -1),
                Precision = dr.IsDBNull(6) ? 0 : dr.GetInt32(6),
                Scale = dr.IsDBNull(7) ? (int?)null : dr.GetInt32(7),
                Collation = dr.IsDBNull(10) ? null : dr.GetString(10)
            };

            // leave correct size to correct type mapping
            bool isMax;
            // Integer types and bytea always set the flag, and char and varchar set it when Size
            // is 0 or less, so those end with Size -1. Example: an int4 with precision 32 becomes
            // -1, as does varchar with no length.
            col.Type = SqlDbTypeFromSystemType(dr.GetString(4), col.Size, out isMax);
            if (isMax)
                col.Size = -1;

            
            bool identity = dr.GetString(9) == "YES";

            String defExp = dr.IsDBNull(2) ? null : dr.GetString(2);

            // The first matching branch sets the default type. Names come first:
            // DeletedDatabaseRecord and CompanyID get Zero and GroupMask gets BinaryMaskZero,
            // whatever their default. Then the text decides: now() or current_timestamp(...) gives
            // CurrentDateTime, an identity column whose name starts with Company (case-sensitive)
            // gives IdentCurrent, and 0 or false gives Zero. gen_random_uuid() gives NewUuid, an
            // empty bytea literal gives BinaryMaskZero, and 2147483647 gives IdentCurrent. A text
            // starting with 0 is checked further below.
            if (OrdinalIgnoreCaseEquals(col.Name, "DeletedDatabaseRecord") || OrdinalIgnoreCaseEquals(col.Name, "CompanyID"))
                col.Default.Type = DefaultValueType.Zero;
            else if (OrdinalIgnoreCaseEquals(col.Name, "CompanyMask"))
            {
	            // Clearing the text makes RawValue null and IsDefaultExpression false for
	            // CompanyMask, whatever the column's default is.
	            defExp = null;
                col.Default.Type = DefaultValueType.CompanyMaskReadOnly;
            }
			else if (OrdinalIgnoreCaseEquals(col.Name, "GroupMask"))
				col.Default.Type = DefaultValueType.BinaryMaskZero;
			else if (defExp == "now()" || (defExp != null && defExp.StartsWith("current_timestamp(", StringComparison.OrdinalIgnoreCase)))
                col.Default.Type = DefaultValueType.CurrentDateTime;
            else if (identity && col.Name.StartsWith("Company"))
                col.Default.Type = DefaultValueType.IdentCurrent;
            else if (defExp == "0" || defExp == "false")
                col.Default.Type = DefaultValueType.Zero;
            else if(string.Equals(defExp, "gen_random_uuid()", StringComparison.OrdinalIgnoreCase))
                col.Default.Type = DefaultValueType.NewUuid;
			else if (string.Equals(defExp, "'\\x'::bytea", StringComparison.OrdinalIgnoreCase))
				col.Default.Type = DefaultValueType.BinaryMaskZero;
			else if (defExp == int.MaxValue.ToString())
                col.Default.Type = DefaultValueType.IdentCurrent;
            else if (defExp != null && defExp.Length >= 1 && defExp[0] == '0')
            {
                // Zero only when every character is 0 or a dot: 0.00 passes. 0.5 fails and leaves
                // the type as TableColumn set it, since this branch has no else. A null default
                // goes to the final None branch.
                bool isZero = true;
                for (int i = 0; i < defExp.Length; i++)
                {
                    isZero &= defExp[i] == '0' || defExp[i] == '.';
                }
                if (isZero)
                    col.Default.Type = DefaultValueType.Zero;
            }
            else
                col.Default.Type = DefaultValueType.None;

            // RawValue keeps the server's default text, and IsDefaultExpression is true whenever
            // any text was present, even when the type stays None.
            col.Default.RawValue = defExp;
            col.Default.IsDefaultExpression = defExp != null;

            col.Identity = dr.GetString(9) == "YES";

            return col;
        }

        private static bool OrdinalIgnoreCaseEquals(string source, string target)
        {
            return source.Equals(target, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the udt_name to an SqlDbType, and names not listed fall to Udt. isMaxLength tells
        /// Read to set Size -1. Examples: timestamp maps to DateTime and timestamptz to Timestamp,
        /// and both bool and bit map to Bit.
        /// </summary>
        internal static SqlDbType SqlDbTypeFromSystemType(string dataType, int size, out bool isMaxLength)
        {
            isMaxLength = false;

            switch (dataType.ToLowerInvariant())
            {
	            // Exact numeric types
                case "int4":
                    isMaxLength = true;
                    return SqlDbType.Int;
	            case "int2":
		            isMaxLength = true;
		            return SqlDbType.SmallInt;
	            case "int8":
		            isMaxLength = true;
		            return SqlDbType.BigInt;
                case "bool":
                    return SqlDbType.Bit;
	            case "bit":
		            return SqlDbType.Bit;
	            
	            // Unicode character strings
                case "text":
                    return SqlDbType.Text;
                case "uuid": // to be correctly migrated into uniqueidentifier type
                    return SqlDbType.UniqueIdentifier;
                case "char":
                    isMaxLength = size <= 0;
                    return SqlDbType.Char;
	            case "bpchar":
		            return SqlDbType.Char;
                case "varchar":
                    isMaxLength = size <= 0;
                    return SqlDbType.NVarChar;

	            // Binary strings
                case "bytea":
                    isMaxLength = true;
                    return SqlDbType.VarBinary;
	            case "_bit":
		            return SqlDbType.Binary;

	            // Date and time
                case "timestamp":
                    return SqlDbType.DateTime;
                case "timestamptz":
                    return SqlDbType.Timestamp;
	            
	            // Floating-point types
	            case "numeric":
		            return SqlDbType.Decimal;
                case "float8":
		            return SqlDbType.Float;
	            case "float4":
		            return SqlDbType.Real;

                // Date/Time Types
                case "time":
                    return SqlDbType.Time;
                case "date":
                    return SqlDbType.Date;
                default :
                    return SqlDbType.Udt;
            }
        }

        /// <summary>
        /// Entries are keyed ignoring case and come back sorted by name. Because rows arrive
        /// ordered by table name, a lookup happens only when the name changes, and a name that
        /// differs only in case reuses its entry. Within a table, a column whose name repeats an
        /// earlier one, ignoring case, is dropped, so the lowest ordinal wins. Tables with no
        /// column rows never appear.
        /// </summary>
        public static IDictionary<string, Tuple<EntityType, List<TableColumn>>> LoadColumns(Func<DbAdapterBase> adapterSupplier)
        {
            SortedDictionary<string, Tuple<EntityType, List<TableColumn>>> result =
                new SortedDictionary<string, Tuple<EntityType, List<TableColumn>>>(StringComparer.OrdinalIgnoreCase);

            using (DbAdapterBase adapter = adapterSupplier.Invoke())
            {
                // View names are read first through the same adapter; List.Contains later compares
                // them case-sensitively.
                List<string> views = getViews(adapter);
                using (IDbCommand cmd = adapter.createCommand())
                {
                    cmd.CommandTimeout = PgSqlSchemaReader.SchemaReaderTimeout; // we do not mind some extra seconds at startup
                    cmd.CommandText = Query;
                    using (IDataReader dr = cmd.ExecuteReader())
                    {
                        string lastTable = null;
                        Tuple<EntityType, List<TableColumn>> columns = null;
                        while (dr.Read())
                        {
                            string tableName = GetTableName(dr);

                            if (tableName != lastTable)
                            {
                                if (!result.TryGetValue(tableName, out columns))
                                {
                                    columns = Tuple.Create(views.Contains(tableName) ? EntityType.View : EntityType.Table, new List<TableColumn>());
                                    result.Add(tableName, columns);
                                }

                                lastTable = tableName;
                            }

                            TableColumn col = Read(dr);
                            if (!columns.Item2.Any(c => c.Name.Equals(col.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                columns.Item2.Add(col);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// type stays Unknown when the query returns no rows. Otherwise it becomes View when
        /// tableName is in the view list and Table otherwise. Columns are added as read, with no
        /// duplicate-name filter.
        /// </summary>
        public static List<TableColumn> LoadColumns(Func<DbAdapterBase> adapterSupplier, string tableName, out EntityType type)
        {
            List<TableColumn> result = new List<TableColumn>();
            type = EntityType.Unknown;

            using (DbAdapterBase adapter = adapterSupplier.Invoke())
            {
                List<string> views = getViews(adapter);

                using (IDbCommand cmd = adapter.createCommand())
                {
                    cmd.CommandTimeout = PgSqlSchemaReader.SchemaReaderTimeout; // we do not mind some extra seconds at startup
                    // A null tableName formats as an empty string, which matches no table, so the
                    // list comes back empty.
                    cmd.CommandText = String.Format(QueryForSingleTable, tableName?.Replace("'", "''"));
                    using (IDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            type = (views.Contains(tableName) ? EntityType.View : EntityType.Table);
                            result.Add(Read(dr));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first matching row as a column, or null when nothing matches. The adapter is
        /// disposed on both paths.
        /// </summary>
        public static TableColumn LoadSingleColumn(Func<DbAdapterBase> adapterSupplier, string tableName, string columnName)
        {
            using (DbAdapterBase adapter = adapterSupplier.Invoke())
            {
                using (IDbCommand cmd = adapter.createCommand())
                {
                    cmd.CommandTimeout = PgSqlSchemaReader.SchemaReaderTimeout; // we do not mind some extra seconds at startup
                    cmd.CommandText = String.Format(QueryForSingleColumn, tableName?.Replace("'", "''"), columnName?.Replace("'", "''"));
                    using (IDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            return Read(dr);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Each load overload calls this once per adapter before its column query.
        /// </summary>
        private static List<String> getViews(DbAdapterBase adapter)
        {
            List<String> views = new List<string>();
            using (IDbCommand cmd = adapter.createCommand())
            {
                cmd.CommandText = QuerySelectViews;
                cmd.CommandTimeout = PgSqlSchemaReader.SchemaReaderTimeout; // we do not mind some extra seconds at startup
                using (IDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        views.Add(dr.GetString(0));
                    }
                }
            }
            return views;
        }
    }
}
