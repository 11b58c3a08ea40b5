/*
 * Answers T-SQL queries against SQL Server catalog tables such as sys.objects, sys.columns and
 * INFORMATION_SCHEMA.COLUMNS by checking the point's in-memory schema instead of running them, and
 * turns CREATE/DROP TABLE and CREATE/DROP INDEX statements into command objects. For a catalog
 * query, the FROM tables are first registered in tableAliases. The WHERE tree is then flattened
 * into SimpleWhereClause conditions, which resolve their columns through those aliases. The
 * conditions are then consumed one by one against point.Schema or point.SchemaReader. tableAliases
 * is instance state that is only ever appended to, so an unqualified column always resolves
 * against the first table registered on this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Points.MsSql.NativeMetadata;
using SqlDbType = System.Data.SqlDbType;

namespace JALMEFEN.BulkInsert.ScriptExecutor
{
    public class SchemaEvaluator
    {
        #region SchemaQuery

        /// <summary>
        /// Numbering starts at 1, so default(MsSqlSystemTable), which
        /// tryGetSysTableFromSchemaObject leaves on failure, is 0 and matches no member.
        /// </summary>
        public enum MsSqlSystemTable
        {
            Objects=1,
            Tables,
            Columns,
            InfoSchemaColumns,
            Views,
            Indexes,
            ForeignKeys,
            DefaultConstraints
        }
        /// <summary>
        /// Logical column kinds that WHERE conditions are classified into; one kind can map to
        /// differently named physical columns, e.g. TableName is "name" in sys.tables but
        /// "TABLE_NAME" in INFORMATION_SCHEMA.COLUMNS.
        /// </summary>
        public enum MsSqlSystemColumn
        {
            TableName,
            ViewName,
            TableId,
            ColumnName,
            ColumnIsNullable,
            ColumnType,
            IndexName,
            ForeignKeyName,
            ObjectType
        }

        /// <summary>
        /// Each entry is (kind, table name, schema name), matched case-insensitively, so
        /// [SYS].[Columns] resolves to Columns. DefaultConstraints has no entry in
        /// SysTableColumnss, so any WHERE condition on that table throws from First in
        /// createWhereClause.
        /// </summary>
        public static readonly Tuple<MsSqlSystemTable, string, string>[] SysTables = new[]
         {
             Tuple.Create(MsSqlSystemTable.Objects,"objects","sys"),
             Tuple.Create(MsSqlSystemTable.Tables,"tables","sys"),
             Tuple.Create(MsSqlSystemTable.Columns,"columns","sys"),
             Tuple.Create(MsSqlSystemTable.InfoSchemaColumns,"COLUMNS","INFORMATION_SCHEMA"),
             Tuple.Create(MsSqlSystemTable.DefaultConstraints,"default_constraints","sys"),
             Tuple.Create(MsSqlSystemTable.Views,"views","sys"),
             Tuple.Create(MsSqlSystemTable.Indexes,"indexes","sys"),
             Tuple.Create(MsSqlSystemTable.ForeignKeys,"foreign_keys","sys"),
         };
        /// <summary>
        /// Each entry is (logical kind, table kind, physical column name). A WHERE column not
        /// listed for its table, such as max_length, has no match, and createWhereClause's First
        /// throws.
        /// </summary>
        public static readonly Tuple<MsSqlSystemColumn, MsSqlSystemTable, string>[] SysTableColumnss =
        {
            Tuple.Create(MsSqlSystemColumn.ObjectType,MsSqlSystemTable.Objects,"type"),
            Tuple.Create(MsSqlSystemColumn.TableName,MsSqlSystemTable.Objects,"name"),
            Tuple.Create(MsSqlSystemColumn.TableId,MsSqlSystemTable.Objects,"object_id"),
            Tuple.Create(MsSqlSystemColumn.ViewName,MsSqlSystemTable.Views,"name"),
            Tuple.Create(MsSqlSystemColumn.ObjectType,MsSqlSystemTable.Tables,"type"),
            Tuple.Create(MsSqlSystemColumn.TableName,MsSqlSystemTable.Tables,"name"),
            Tuple.Create(MsSqlSystemColumn.TableId,MsSqlSystemTable.Tables,"object_id"),
            Tuple.Create(MsSqlSystemColumn.TableId,MsSqlSystemTable.Columns,"object_id"),
            Tuple.Create(MsSqlSystemColumn.ColumnName,MsSqlSystemTable.Columns,"name"),
            Tuple.Create(MsSqlSystemColumn.ColumnIsNullable,MsSqlSystemTable.Columns,"is_nullable"),
            Tuple.Create(MsSqlSystemColumn.ColumnType,MsSqlSystemTable.Columns,"system_type_id"),
            Tuple.Create(MsSqlSystemColumn.TableName,MsSqlSystemTable.InfoSchemaColumns,"TABLE_NAME"),
            Tuple.Create(MsSqlSystemColumn.ColumnName,MsSqlSystemTable.InfoSchemaColumns,"COLUMN_NAME"),
            Tuple.Create(MsSqlSystemColumn.TableId,MsSqlSystemTable.Indexes,"object_id"),
            Tuple.Create(MsSqlSystemColumn.IndexName,MsSqlSystemTable.Indexes,"name"),
            Tuple.Create(MsSqlSystemColumn.ForeignKeyName,MsSqlSystemTable.ForeignKeys,"name")

        };
        public const string BatchInCode = "VMP";
        /// <summary>
        /// Pairs each FROM alias (null when absent) with its table kind; it must be filled before
        /// the WHERE clause is parsed, because createWhereClause reads it.
        /// </summary>
        readonly List<KeyValuePair<string, MsSqlSystemTable>> tableAliases = new List<KeyValuePair<string, MsSqlSystemTable>>();
        /// <summary>
        /// Returns true only if every FROM reference is a plain named reference to a recognized
        /// catalog table; joins, derived tables or user tables give false. A FROM clause with zero
        /// references leaves the loop unrun and yields true.
        /// </summary>
        public static bool isSchemaQuery( QuerySpecification qs)
        {
            foreach (var tableReference in qs.FromClause?.TableReferences)
            {
                var ntr = tableReference as NamedTableReference;
                if (ntr == null)
                    return false;
                MsSqlSystemTable sysTable;
                // Only whether the name is recognized matters here; the resolved kind is
                // discarded.
                if (!tryGetSysTableFromSchemaObject(ntr.SchemaObject, out sysTable))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Example: "SELECT 1" has no FROM clause and returns true; "SELECT * FROM T" returns
        /// false.
        /// </summary>
        public static bool isSelectWithoutFrom(QuerySpecification qs)
        {
            if (qs == null)
                throw new ArgumentNullException(nameof(qs));
            return qs.FromClause == null || (qs.FromClause.TableReferences.Count == 0 && qs.SelectElements.Count > 0);
        }
        
        /// <summary>
        /// getExpressionValue unwraps calls to these functions and keeps their first argument's
        /// text, so OBJECT_ID('T') compares as the name T. This is why getReferencedTable treats
        /// TableId and TableName alike.
        /// </summary>
        static readonly string[] TransparentFunctions = new[]
        {
            "Object_ID", "Type_ID"
        };
        /// <summary>
        /// Supplies the table schema, view existence checks and the DBMS version passed to created
        /// tables.
        /// </summary>
        readonly PointDbmsBase point;
        public SchemaEvaluator(PointDbmsBase point)
        {
            this.point = point;
        }
        /// <summary>
        /// One flattened WHERE condition: the table kind, the logical column, the literal value as
        /// text, and HasToBeEqual, which is true for = and single-value IN and false for &lt;&gt;
        /// and !=.
        /// </summary>
        class SimpleWhereClause
        {
            public MsSqlSystemTable Table;
            public MsSqlSystemColumn Column;
            public string Value;
            public bool HasToBeEqual=true;

            public override string ToString()
            {
                return $"{Table}.{Column} = {Value}";
            }
        }        
        /// <summary>
        /// Decides whether the catalog query would return any row. Unknown FROM tables are still
        /// registered, with kind 0. Cast throws if a reference is not a named table, and
        /// WhereClause must be present.
        /// </summary>
        public bool evaluateExistsSchemaQuery(QuerySpecification qs)
        {
            if (qs.FromClause!=null)
            foreach (var tableReference in qs.FromClause.TableReferences.Cast<NamedTableReference>())
            {
                MsSqlSystemTable sysTable;
                tryGetSysTableFromSchemaObject(tableReference.SchemaObject,out sysTable);
                string alias = tableReference.Alias != null ? tableReference.Alias.Value : null;
                tableAliases.Add(new KeyValuePair<string, MsSqlSystemTable>(alias,sysTable));
            }
            // The parser is a lazy iterator that reads tableAliases, so the aliases are registered
            // first. Copying into a List forces every parse error to surface now and gives
            // evaluateCondition a list it can remove from.
            var derivedLwc = new List<SimpleWhereClause>(parseWhereFromSchemaQuery(qs.WhereClause.SearchCondition));
            return evaluateCondition(derivedLwc, qs);
        }

        /// <summary>
        /// Returns one value per select element, and only max_length is supported, taken as the
        /// Size of the column named in WHERE. Example: SELECT max_length FROM sys.columns WHERE
        /// object_id = OBJECT_ID('T') AND name = 'C' gives [Size of T.C]. A missing table or column
        /// yields an empty array, and conditions other than table and column are not checked.
        /// </summary>
        public object[] evaluateSchemaSubquery(QuerySpecification qs)
        {
            if (qs.FromClause != null)
                foreach (var tableReference in qs.FromClause.TableReferences.Cast<NamedTableReference>())
                {
                    MsSqlSystemTable sysTable;
                    tryGetSysTableFromSchemaObject(tableReference.SchemaObject, out sysTable);
                    string alias = tableReference.Alias != null ? tableReference.Alias.Value : null;
                    tableAliases.Add(new KeyValuePair<string, MsSqlSystemTable>(alias, sysTable));
                }
            var derivedLwc = new List<SimpleWhereClause>(parseWhereFromSchemaQuery(qs.WhereClause.SearchCondition));
            var table = getReferencedTable(derivedLwc);
            if (table == null)
                return new object[] { };

            var column = getReferencedColumn(table, derivedLwc);
            if (column == null)
                return new object[] { };

            var rv = new List<object>();
            foreach (var fragment in qs.SelectElements)
            {
                var sse = fragment as SelectScalarExpression;
                if (sse == null)
                    throw new CantEvaluateNodeException(fragment,
                        "Element from schema subquery is " + fragment.GetType() + ", not a SelectScalarExpression");
                var crx = sse.Expression as ColumnReferenceExpression;
                if (crx == null)
                    throw new CantEvaluateNodeException(fragment,
                        "Expression in schema subquery is a " + sse.Expression.GetType());
                // Only the last name part is compared, lower-cased, so c.max_length and MAX_LENGTH
                // both match.
                if (crx.MultiPartIdentifier.Identifiers.Last().Value.ToLowerInvariant() == "max_length")
                    rv.Add(column.Size);
                else
                    throw new CantEvaluateNodeException(qs,
                        "Unknown column requested from IS " + crx.MultiPartIdentifier.Identifiers.Last().Value);
            }
            return rv.ToArray();
        }

        /// <summary>
        /// Takes the first TableName or TableId condition, removes it so later count checks see
        /// only what remains, and looks the table up by its text. First throws when the list holds
        /// no such condition.
        /// </summary>
        TableHeader getReferencedTable(List<SimpleWhereClause> lwc)
        {
            var swcTable = lwc.First(c =>(c.Column == MsSqlSystemColumn.TableName) || c.Column == MsSqlSystemColumn.TableId);
            lwc.Remove(swcTable);
            return point.Schema.GetTable(swcTable.Value);
        }
        /// <summary>
        /// Same pattern for the ColumnName condition; First throws if none exists, and a null
        /// result is treated by callers as "column not found".
        /// </summary>
        TableColumn getReferencedColumn(TableHeader table,List<SimpleWhereClause> lwc)
        {
            var swc = lwc.First(c => c.Column==MsSqlSystemColumn.ColumnName);
            lwc.Remove(swc);
            return table.getColumnByName(swc.Value);
        }
        /// <summary>
        /// Checks run in a fixed order, and each check removes the conditions it consumes.
        /// Object-type conditions are dropped. Any foreign-key name gives false. A view name is
        /// decided by ViewExists. Otherwise the table, then an index or a column with its type and
        /// nullability, are checked. A condition left over at the end throws, so each new condition
        /// kind needs its own branch here.
        /// </summary>
        bool evaluateCondition(List<SimpleWhereClause> lwc,TSqlFragment fragment)
        {
            // Conditions such as type = 'U' are discarded unchecked; the table lookup alone
            // decides whether the object exists.
            lwc.RemoveAll(c=>c.Column==MsSqlSystemColumn.ObjectType);
            if (lwc.Any(c => c.Column == MsSqlSystemColumn.ForeignKeyName))
                return false;
            var swcView = lwc.FirstOrDefault(c => c.Column == MsSqlSystemColumn.ViewName);
            if (swcView != null)
            {
                return point.SchemaReader.ViewExists(swcView.Value);
            }

            var table = getReferencedTable(lwc);
            if (table == null)
                return false;

            // Only a table condition was given, so existence of the table answers the query, e.g.
            // WHERE name = 'T' on sys.tables.
            if (lwc.Count == 0)
                return true;

            var swcIndex=lwc.FirstOrDefault(c => c.Column == MsSqlSystemColumn.IndexName);
            if (swcIndex != null)
            {
                lwc.Remove(swcIndex);
                // Index names compare case-insensitively. This branch returns directly, so any
                // conditions still in the list are not checked.
                return table.Indices.Any(ix => ix.Name.Equals(swcIndex.Value,StringComparison.OrdinalIgnoreCase));
            }

            var column = getReferencedColumn(table,lwc);
            // Returns false for a missing column and true when the column name was the last
            // condition. Otherwise type and nullability follow, and both dereference column, hence
            // this null check first.
            if (lwc.Count == 0 || column == null)
                return column != null;
            // A value that parses as a byte is a native system type id mapped through
            // ColumnReader.fromNativeType. Text starting with type_id( has its quoted name parsed
            // case-insensitively into SqlDbType. Any other value cannot be decided and makes the
            // result false.
            var swcType = lwc.FirstOrDefault(c => c.Column == MsSqlSystemColumn.ColumnType);
            if (swcType != null)
            {
                lwc.Remove(swcType);
                SqlDbType queryType;
                byte nativeQueryType;
                if (byte.TryParse(swcType.Value, out nativeQueryType))
                {
                    queryType = ColumnReader.fromNativeType(nativeQueryType);
                }
                else if (swcType.Value.StartsWith("type_id(",StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "type_id('nvarchar')" has openQuote 8 and closeQuote 17, so
                    // Substring(9, 8) yields "nvarchar".
                    int openQuote = swcType.Value.IndexOf('\'');
                    int closeQuote = swcType.Value.LastIndexOf('\'');

                    // No quote, or a single quote (first and last index equal), leaves no argument
                    // to extract.
                    if ((closeQuote <= openQuote) || openQuote < 0)
                        throw new CantEvaluateNodeException(fragment,
                            "Cannot extract argument of type_id function from this text: " + swcType.Value);
                    var typeName = swcType.Value.Substring(openQuote + 1, closeQuote - openQuote - 1);
                    if (!Enum.TryParse(typeName, true, out queryType))
                        throw new CantEvaluateNodeException(fragment, "Unknown data type: " + typeName);

                }
                else
                    return false; // some function, unknown outcome

                // The match is compared with HasToBeEqual. Example: an Int column with "<>
                // type_id('int')" gives match true against HasToBeEqual false, so the method
                // returns false.
                if ((column.Type == queryType) != swcType.HasToBeEqual)
                    return false;
            }

            var swcNullabilty = lwc.FirstOrDefault(c => c.Column == MsSqlSystemColumn.ColumnIsNullable);
            if (swcNullabilty != null)
            {
                lwc.Remove(swcNullabilty);
                // "1" after trimming, or "true" in any case, means nullable; anything else,
                // including "0", means not nullable.
                var queryNullable = swcNullabilty.Value.Trim()=="1" || swcNullabilty.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if ((column.IsNullable == queryNullable) != swcNullabilty.HasToBeEqual)
                    return false;
            }

            // Example: a second ColumnName condition is never consumed above and ends here as an
            // exception instead of being ignored.
            if (lwc.Count > 0)
                throw new InvalidOperationException("Unparsed conditions remain");

            return true;
        }
        /// <summary>
        /// Recursively flattens a WHERE tree. Only AND combines conditions, and OR throws.
        /// Comparisons =, &lt;&gt; and != with a column on either side are accepted, as is IN with
        /// exactly one value. Anything else, including a parenthesized boolean expression, throws.
        /// Because this is an iterator, the exceptions appear only when it is enumerated.
        /// </summary>
        IEnumerable<SimpleWhereClause> parseWhereFromSchemaQuery(BooleanExpression whereClause)
        {
            var bx = whereClause as BooleanBinaryExpression;
            if (bx != null)
            {
                if (bx.BinaryExpressionType == BooleanBinaryExpressionType.And)
                {
                    foreach(var expr in parseWhereFromSchemaQuery(bx.FirstExpression))
                        yield return expr;
                    foreach (var expr in parseWhereFromSchemaQuery(bx.SecondExpression))
                        yield return expr;
                    yield break;
                }
                throw new InvalidOperationException("Unexpected boolean binary operation " + bx.BinaryExpressionType + " in schema query");
            }
            
            var bcx = whereClause as BooleanComparisonExpression;
            if(bcx!=null)
            {
                bool isEqual;
                switch (bcx.ComparisonType)
                {
                    case BooleanComparisonType.Equals:
                    case BooleanComparisonType.NotEqualToExclamation:
                    case BooleanComparisonType.NotEqualToBrackets:
                        var op1 = bcx.FirstExpression;
                        var op2 = bcx.SecondExpression;
                        isEqual = bcx.ComparisonType == BooleanComparisonType.Equals;
                        ColumnReferenceExpression col;
                        // With the column on the left, op1 is reassigned to the right side, so
                        // afterwards op1 always holds the value expression. Example: 'T' = name
                        // gives column name and value 'T'.
                        var crx1 = op1 as ColumnReferenceExpression;
                        if (crx1 != null)
                        {
                            col = crx1;
                            op1 = op2;
                        }

                        else
                        {
                            var crx2 = op2 as ColumnReferenceExpression;
                            if (crx2 != null)
                            {
                                col = crx2;
                            }
                            else
                            {
                                // Both sides being non-columns leaves nothing to classify. A
                                // column compared with a column, as in c.object_id = t.object_id,
                                // passes the second column as the value, and getExpressionValue
                                // throws on it.
                                throw new InvalidOperationException("No column is found in comparison");
                            }
                        }
                        yield return createWhereClause(col,op1,isEqual);
                        yield break;
                    default:
                        throw new InvalidOperationException("Unexpected comparison operation " + bcx.ComparisonType + " in schema query"); ;
                }
            }

            var ipx = whereClause as InPredicate;

            if (ipx != null)
            {
                // A one-value IN is equivalent to equality; more values cannot be held by a single
                // SimpleWhereClause.
                if (ipx.Values.Count != 1)
                    throw new CantEvaluateNodeException(ipx,
                        "InPredicate has " + ipx.Values.Count + "values in where of schema query");
                var crx = ipx.Expression as ColumnReferenceExpression;
                if (crx == null)
                    throw new CantEvaluateNodeException(ipx.Expression, "InPredicate's expression is not a Column");
                yield return createWhereClause(crx, ipx.Values[0]);
                yield break;
            }
            throw new CantEvaluateNodeException(
                whereClause, whereClause.GetType().Name + " is unexpected in where of schema query");
        }

        /// <summary>
        /// An unqualified column takes the first registered table. A qualifier must match exactly
        /// one alias case-insensitively, or Single throws, so sys.columns.name without an alias
        /// finds no match. Example: c.is_nullable with c aliasing sys.columns yields Columns and
        /// ColumnIsNullable.
        /// </summary>
        SimpleWhereClause createWhereClause(ColumnReferenceExpression col, ScalarExpression valueExpression, bool equals = true)
        {


            var result = new SimpleWhereClause();
            var colName = col.MultiPartIdentifier.Identifiers[col.MultiPartIdentifier.Identifiers.Count - 1].Value;
            var tableAlias = col.MultiPartIdentifier.Identifiers.Count == 1
                ? null
                : col.MultiPartIdentifier.Identifiers[col.MultiPartIdentifier.Identifiers.Count - 2].Value;
            result.Table = tableAlias == null
                ? tableAliases.First().Value
                : tableAliases.Single(a => string.Equals(a.Key, tableAlias, StringComparison.OrdinalIgnoreCase)).Value;
            result.Column =
                SysTableColumnss.First(c => c.Item2 == result.Table && c.Item3.Equals(colName, StringComparison.OrdinalIgnoreCase))
                    .Item1;

            result.Value = getExpressionValue(valueExpression);
            result.HasToBeEqual = equals;

            return result;
        }

        /// <summary>
        /// Parentheses are unwrapped recursively, and a literal yields its value with any leading
        /// or trailing brackets trimmed. Example: (OBJECT_ID(N'[T]')) becomes "T". Variables and
        /// other function calls throw.
        /// </summary>
        string getExpressionValue(ScalarExpression valueExpression)
        {
            var paren = valueExpression as ParenthesisExpression;
            if (paren != null)
                return getExpressionValue(paren.Expression);

            var lit = valueExpression as Literal;
            if (lit != null)
                return lit.Value.Trim(']', '[');

            var fc = valueExpression as FunctionCall;
            if (fc != null)
            {
                if (TransparentFunctions.Contains(fc.FunctionName.Value, StringComparer.OrdinalIgnoreCase))
                {
                    return getExpressionValue(fc.Parameters[0]);
                }
            }

            throw new InvalidOperationException(valueExpression.ToString());
        }

        /// <summary>
        /// A one-part name matches only "sysobjects", compared case-sensitively, and maps to
        /// Objects. A two-part schema.name is looked up case-insensitively in SysTables. Three- or
        /// four-part names such as db.sys.tables return false.
        /// </summary>
        static bool tryGetSysTableFromSchemaObject(SchemaObjectName son, out MsSqlSystemTable sysTable)
        {
            sysTable = default(MsSqlSystemTable);
            var ids = son.Identifiers;
            if (ids.Count == 1 && ids[0].Value == "sysobjects")
            {
                sysTable = MsSqlSystemTable.Objects;
                return true;
            }
            if (son.Identifiers.Count == 2)
            {
                var foundData =
                    SysTables.FirstOrDefault(s => s.Item2.Equals(ids[1].Value, StringComparison.OrdinalIgnoreCase) && s.Item3.Equals(ids[0].Value,StringComparison.OrdinalIgnoreCase));
                if (foundData == null)
                    return false;
                sysTable = foundData.Item1;
                return true;
            }


            return false;
        }

        #endregion

        #region Schema management from scripts

        /// <summary>
        /// One drop command per listed table, using only the last name part, so schema and database
        /// prefixes are ignored. Any name starting with # (which covers ##) is flagged temporary.
        /// </summary>
        internal List<CommandBase> buildDropTableCommand(DropTableStatement node)
        {
            var rv = new List<CommandBase>();

            foreach (var t in node.Objects)
            {
                var tableName = t.Identifiers.Last().Value;

                var cmd = new CmdTableDrop(tableName);
                if (tableName.StartsWith("#"))
                    cmd.IsTemporary = true;
                rv.Add(cmd);
            }


            return rv;
        }

        /// <summary>
        /// Builds the table from its column definitions and table constraints. A type's option name
        /// must parse case-sensitively as SqlDbType, e.g. NVARCHAR(50) gives NVarChar with Size 50.
        /// DECIMAL(18,2), with two parameters, and VARCHAR(MAX), whose parameter is not an integer
        /// literal, both throw.
        /// </summary>
        internal CmdTableCreate buildCreateTableCommand(CreateTableStatement node)
        {
            var tableName = node.SchemaObjectName.Identifiers.Last().Value;

            var cmd = new CmdTableCreate(tableName, point.DbmsVersion);
            if (tableName.StartsWith("#"))
                cmd.IsTemporary = true;

            foreach (var cdef in node.Definition.ColumnDefinitions)
            {
                var colName = cdef.ColumnIdentifier.Value;
                var dtr = cdef.DataType as SqlDataTypeReference;
                if (dtr == null)
                    throw new CantEvaluateNodeException(cdef, "Column data type is not SqlDataType");
                SqlDbType colType;
                if (!Enum.TryParse(dtr.SqlDataTypeOption.ToString(), out colType))
                    throw new CantEvaluateNodeException(cdef,
                        "Column data type " + dtr.SqlDataTypeOption + "cannot be reflected into System.Data.SqlDbType");
                // int.MinValue marks "no size given"; only positive sizes are stored, so a
                // declared size of 0 leaves Size unset.
                var size = int.MinValue;
                if (dtr.Parameters.Count == 1 && dtr.Parameters.First().LiteralType == LiteralType.Integer)
                    size = int.Parse(dtr.Parameters.First().Value);
                else if (dtr.Parameters.Any())
                    throw new CantEvaluateNodeException(cdef, "Column parameters cannot be evaluated");

                // A column is nullable unless it has a NOT NULL constraint; with no nullability
                // constraint, All over an empty set is true. Example: "c INT" gives nullable, "c
                // INT NOT NULL" gives not nullable.
                var nullable = cdef.Constraints.OfType<NullableConstraintDefinition>()
                    .All(c => c.Nullable);
                var column = new TableColumn(colName)
                {
                    Type = colType,
                    IsNullable = nullable,
                    Identity = cdef.IdentityOptions != null
                };
                if (size > 0)
                    column.Size = size;

                cmd.Columns.Add(column);
                // A column-level PRIMARY KEY or UNIQUE becomes an index on just that column.
                foreach (var constraint in cdef.Constraints.OfType<UniqueConstraintDefinition>())
                {
                    cmd.Indices.Add(buildIndexFromConstraint(constraint, tableName, new List<TableIndexOnColumn>()
                    {new TableIndexOnColumn(colName)}));
                }

            }

            // Table-level constraints must be PRIMARY KEY or UNIQUE; any other kind throws.
            foreach (var constraint in node.Definition.TableConstraints)
            {
                var unique=constraint as UniqueConstraintDefinition;
                if (unique == null)
                    throw new CantEvaluateNodeException(constraint,"Only PRIMARY KEY and UNIQUE table constraints are supported in CREATE TABLE, got "+constraint.GetType().Name);
                cmd.Indices.Add(buildIndexFromConstraint(unique,tableName, buildIndexColumns(unique.Columns, unique)));
            }

            // Inline INDEX definitions are refused rather than ignored.
            if (node.Definition.Indexes.Any())
                throw new CantEvaluateNodeException(node,"Indexes declared inside CREATE TABLE are not supported - use a separate CREATE INDEX statement");

            return cmd;
        }

        /// <summary>
        /// The ON table is looked up by the last name part and must already be in point.Schema. The
        /// Unique flag chooses between a unique index and a plain key, and the columns keep their
        /// sort order.
        /// </summary>
        internal CmdIndexCreate buildCreateIndexCommand(CreateIndexStatement node)
        {
            var table = point.Schema.GetTable(node.OnName.Identifiers.Last().Value)
                ?? throw new CantEvaluateNodeException(node, "Index is created on an unknown table");
            var columns = buildIndexColumns(node.Columns, node);
            var index = node.Unique ? TableIndex.unique(node.Name.Value, columns) : TableIndex.key(node.Name.Value, columns);
            return new CmdIndexCreate(index, table);
        }

        /// <summary>
        /// Each clause is resolved to a table and an index name, and the index must already exist
        /// on that table (matched case-insensitively) or the statement throws. The command receives
        /// the existing TableIndex object. A clause that is not a DropIndexClause is cast to the
        /// older form, where BaseIdentifier is the table and ChildIdentifier the index.
        /// </summary>
        internal List<CommandBase> buildDropIndexCommand(DropIndexStatement node)
        {
            var rv = new List<CommandBase>();
            foreach (var clause in node.DropIndexClauses)
            {
                // Both "DROP INDEX ix ON t" and the older "DROP INDEX t.ix" are accepted.
                var (tableName, indexName) = clause is DropIndexClause dic
                    ? (dic.Object.Identifiers.Last().Value, dic.Index.Value)
                    : (((BackwardsCompatibleDropIndexClause)clause).Index.BaseIdentifier.Value, ((BackwardsCompatibleDropIndexClause)clause).Index.ChildIdentifier.Value);
                var index = point.Schema.GetTable(tableName)?.Indices.FirstOrDefault(ix => indexName.Equals(ix.Name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new CantEvaluateNodeException(node, "Index to drop is not found: " + tableName + "." + indexName);
                rv.Add(new CmdIndexDrop(tableName, index));
            }
            return rv;
        }

        /// <summary>
        /// A PRIMARY KEY keeps its name, which may be null. An unnamed UNIQUE gets "UQ_" plus the
        /// table and column names joined by underscores, e.g. UQ_Orders_CustomerId_Code.
        /// IsUniqueConstraint marks indexes built from constraints.
        /// </summary>
        static TableIndex buildIndexFromConstraint(UniqueConstraintDefinition constraint, string tableName, List<TableIndexOnColumn> columns)
        {
            var constraintName = constraint.ConstraintIdentifier != null ? constraint.ConstraintIdentifier.Value : null;
            if (constraint.IsPrimaryKey)
                return TableIndex.primaryKey(constraintName, columns);
            var ix= TableIndex.unique(constraintName ?? ("UQ_" + tableName +"_" + string.Join("_", columns.Select(c => c.Name))), columns);
            ix.IsUniqueConstraint = true;
            return ix;
        }

        /// <summary>
        /// Keeps the last name part of each column and sets IsDesc only for an explicit DESC, so an
        /// unspecified order is ascending. relatedNode is passed so the exception points at the
        /// statement.
        /// </summary>
        static List<TableIndexOnColumn> buildIndexColumns(IList<ColumnWithSortOrder> columns,TSqlFragment relatedNode)
        {
            var rv = new List<TableIndexOnColumn>();
            foreach (var c in columns)
            {
                var ids = c.Column?.MultiPartIdentifier?.Identifiers;
                if (ids == null || ids.Count == 0)
                    throw new CantEvaluateNodeException(relatedNode, "Index column reference cannot be evaluated");
                rv.Add(new TableIndexOnColumn(ids.Last().Value) {IsDesc = c.SortOrder == SortOrder.Descending});
            }
            return rv;
        }

        #endregion
    }
}
