/*
 * Runs parsed T-SQL batches against a database point by walking the ScriptDom syntax tree.
 * Expressions are mostly evaluated in process on VmState.DataStack: each expression node pushes
 * one value and its parent pops the operands. DDL statements become schema commands, and DML
 * statements become YAQL commands that the point executes. Variables, cursors and @@ values live
 * in VmState, which is reset at the start of each batch, and progress, skips and failures go to an
 * optional observer as ExecutionEvent records. Dynamic SQL from EXEC, sp_ExecuteSql and
 * pp_SmartExecuteSql is parsed by the supplied delegate and visited by this same instance. In
 * smart mode, UPDATE, DELETE, INSERT ... SELECT and cursors get company filters and run once per
 * company, parents first.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.QueryObjectModel;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Commands.Ddl;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.BulkInsert.ScriptExecutor.VmState;
using JALMEFEN.DbServices.Scripting;
using Db = JALMEFEN.DbServices.QueryObjectModel.Yaql;

namespace JALMEFEN.BulkInsert.ScriptExecutor
{
    /// <summary>
    /// Execute series of TSQL commands, staying as much as possible platform-agnostic
    /// followed a usual DB flow - DDL is straightened with DataSchema, DML leverages DataAccess; TSQL is transformed to YAQL.
    /// </summary>
    public class SqlExecutor : TSqlFragmentVisitor
    {
        /// <summary>
        /// An observer record: where in the script a step happened (line, column, offset and
        /// length), what kind of step it was, and a message.
        /// </summary>
        public class ExecutionEvent
        {
            public readonly ExecutionStatus Status;
            /// <summary>
            /// Position is the only field left writable; status and message are fixed when the
            /// record is built.
            /// </summary>
            public TextPosition Position;
            public readonly string Message;

            public ExecutionEvent(TextPosition pos, ExecutionStatus status, string message)
            {
                Position = pos;
                Status = status;
                Message = message;
            }
            /// <summary>
            /// Converts a syntax node to its TextPosition through FragmentPosition, so callers can
            /// pass the node directly.
            /// </summary>
            public ExecutionEvent(TSqlFragment pos, ExecutionStatus status, string message) : this(FragmentPosition(pos), status, message)
            {
            }

            public override string ToString() => $"{Status}: {Message} @{Position}";
        }

        /// <summary>
        /// Holds the running batch's variables, cursors, evaluation stack and scope depth. It is
        /// built for the point's platform and reset at every batch start and after each nested
        /// dynamic-SQL run.
        /// </summary>
        public readonly VmSqlState VmState;
        /// <summary>
        /// Passed into every command the point executes. Its SqlOptions.RequiredValues carry the
        /// per-company values that smart mode pushes for one execution and pops afterwards.
        /// </summary>
        public readonly ExecutionContext ExecObserver;

        /// <summary>
        /// Translator from ScriptDom expressions to YAQL, built over VmState; used here for
        /// RAISERROR arguments and PRINT, and handed to DataEvaluator.
        /// </summary>
        private readonly ToYaql yaql;
        protected readonly PointDbmsBase point;
        /// <summary>
        /// Queried from the point only the first time an ALTER COLUMN outside simulation reads it,
        /// then reused for the rest of this executor's life.
        /// </summary>
        protected readonly Lazy<int?> maxCompanyId;
        public readonly DataEvaluator dataEvaluator;
        /// <summary>
        /// Parser for dynamic SQL text; when null, EXEC of a string, sp_ExecuteSql and
        /// pp_SmartExecuteSql are only traced as not implemented.
        /// </summary>
        private readonly Func<ScriptBatch, TSqlBatch> parseSqlMethod;
        /// <summary>
        /// When true, DML and cursor declarations get company conditions and run once per company.
        /// pp_SmartExecuteSql switches it on only while its nested batch runs.
        /// </summary>
        public bool SmartExecuteSqlMode = false;
        /// <summary>
        /// Schema used to validate table names and scalar types of DML commands; ReloadSchema
        /// replaces it after the reader cache is cleared.
        /// </summary>
        private IDataSchema pointSchema;
        /// <summary>
        /// Key of the required value holding a company's ancestor chain plus the company itself,
        /// read by the IN condition that AddCompanyJoins builds.
        /// </summary>
        private const string SmartExecRequiredParentsList = "CompanyList";
        /// <summary>
        /// Key of the required value passed to the company mask test in AddCompanyJoins.
        /// GetRequiredsForSmartExecute fills it with the company id, or with a value derived from a
        /// very negative id.
        /// </summary>
        private const string SmartExecRequiredCurrentCompany = "CompanyForMaskTest";

        //
        // CCC cursor community
        //
        public override void ExplicitVisit(DeclareCursorStatement node)
        {
            var r = node.CursorDefinition.Select.QueryExpression;
            var order = node.CursorDefinition.Select.QueryExpression.OrderByClause;

            // Only a plain SELECT query is accepted; a UNION or other set expression is not a
            // QuerySpecification and is rejected.
            if (!(r is QuerySpecification qs))
                throw new CantEvaluateNodeException(r, "Query is not a QuerySpecification, but a " + r.GetType().Name);
            // ORDER BY is passed separately so the cursor's query keeps the script's row order. No
            // variable list is collected, since a cursor's columns reach variables through FETCH
            // INTO.
            var table = dataEvaluator.buildTableQuery(qs, this, null, order);
            var name = node.Name.Value;

            List<List<KeyValuePair<string, object>>> requiredValues = null;
            if (SmartExecuteSqlMode)
            {
                // The company value sets are built once here and stored with the cursor. With no
                // companies, the cursor stays unfiltered and requiredValues goes back to null.
                requiredValues = GetRequiredsForSmartExecute().ToList();
                if (requiredValues.Count > 0)
                {
                    var iTable = table.MainTable as YaqlSchemaTable;
                    // The alias is preferred over the table name so the CompanyID column is
                    // qualified the way the FROM clause names the source.
                    string tableNameOrAlias = table.MainTable.Alias ?? iTable?.Name;

                    AddCompanyJoins(table, tableNameOrAlias);
                }
                else
                {
                    requiredValues = null;
                }
            }

            // The cursor is only registered here; no query runs until OPEN.
            VmState.Cursors.Add(name, new YaqlCursor(table, requiredValues));
        }

        public override void ExplicitVisit(DeallocateCursorStatement node)
        {
            // Only a plain identifier name is supported; a cursor named through a variable leaves
            // Identifier null and is rejected.
            var name = node.Cursor.Name.Identifier;

            if (name is null)
            {
                throw new CantEvaluateNodeException(node.Cursor, "Cursor Id declared as " + node.Cursor.Name?.GetType());
            }

            if (!VmState.Cursors.TryGetValue(name.Value, out YaqlCursor cursor))
            {
                throw new CantEvaluateNodeException(name, "This cursor does not exist in VmState");
            }

            // Deallocation requires an earlier CLOSE; removing the entry lets the same name be
            // declared again.
            if (cursor.isOpen())
            {
                throw new CantEvaluateNodeException(name, "This cursor is not closed. You cannot deallocate it before closing");
            }

            VmState.Cursors.Remove(name.Value);
            TraceObserver(node, ExecutionStatus.Execute, "Deallocate cursor " + name.Value);
        }

        public override void ExplicitVisit(OpenCursorStatement node)
        {
            var name = node.Cursor.Name.Identifier;

            if (name is null)
            {
                throw new CantEvaluateNodeException(node.Cursor, "Cursor Id declared as " + node.Cursor.Name?.GetType());
            }

            if (!VmState.Cursors.TryGetValue(name.Value, out YaqlCursor cursor))
            {
                throw new CantEvaluateNodeException(name, "This cursor does not exist in VmState");
            }

            if (cursor.isOpen())
            {
                throw new CantEvaluateNodeException(name, "This cursor is already open. You cannot open a cursor twice.");
            }

            // Snapshot of every variable as it stands when the cursor opens.
            IEnumerable<KeyValuePair<string, VmSqlVariables.VariableState>> VmVars = VmState.Variables.EnumAllVariables().ToList() as IEnumerable<KeyValuePair<string, VmSqlVariables.VariableState>>;

            // Each time the cursor raises OnNextCompany, every variable is set back to its value
            // from the snapshot taken at OPEN.
            cursor.OnNextCompany += () =>
            {
                // We use this function to restore variables assigned in the cursor
                foreach (KeyValuePair<string, VmSqlVariables.VariableState> restoreValue in VmVars)
                {
                    VmState.Variables[restoreValue.Key] = restoreValue.Value;
                }
            };

            string query;
            try
            {
                // Open runs the query on the point and returns the SQL text it used, which is
                // traced below.
                cursor.Open(this.point, out query);
            }
            catch (DbException e)
            {
                // On a database error the cursor is closed before the error is rethrown as a
                // script error tagged "~ open cursor ~".
                cursor.Close();
                throw new CantExecuteScriptException(node, e.Message, " ~ open cursor ~");
            }
            TraceObserver(node, ExecutionStatus.Execute, $"Open cursor: {query}");
        }

        public override void ExplicitVisit(CloseCursorStatement node)
        {
            var name = node.Cursor.Name.Identifier;

            if (name is null)
            {
                throw new CantEvaluateNodeException(node.Cursor, "Cursor Id declared as " + node.Cursor.Name?.GetType());
            }

            if (!VmState.Cursors.TryGetValue(name.Value, out YaqlCursor cursor))
            {
                throw new CantEvaluateNodeException(name, "This cursor does not exist in VmState");
            }

            // Closing a cursor that is not open is accepted silently and still traced.
            if (cursor.isOpen())
            {
                cursor.Close();
            }

            TraceObserver(node, ExecutionStatus.Execute, "Closed cursor " + name.Value);
        }

        public override void ExplicitVisit(FetchCursorStatement node)
        {
            var name = node.Cursor.Name.Identifier;

            if (name is null)
            {
                throw new CantEvaluateNodeException(node.Cursor, "Cursor Id declared as " + node.Cursor.Name?.GetType());
            }

            if (!VmState.Cursors.TryGetValue(name.Value, out YaqlCursor cursor))
            {
                throw new CantEvaluateNodeException(name, "This cursor does not exist in VmState");
            }

            var line = cursor.Fetch(out string testQuery);

            // Follows T-SQL: 0 after a row was read and -1 once the cursor is exhausted, so a
            // WHILE @@FETCH_STATUS = 0 loop ends.
            VmState.Variables.Assign("@@FETCH_STATUS", line != null ? 0 : -1);
            if (line != null)
            {
                int len = node.IntoVariables.Count;
                // INTO variables are filled by position, so FETCH c INTO @a, @b assigns column 0
                // to @a and column 1 to @b. After an empty fetch the variables keep their previous
                // values.
                for (int i = 0; i < len; ++i)
                {
                    string varName = node.IntoVariables[i].Name;
                    VmState.Variables.Assign(varName, line[i]);
                }
            }

            TraceObserver(node, ExecutionStatus.CursorFetch, line != null ? ("Fetched: " + string.Join(", ", line)) : " = no more rows to fetch = ");
        }

        //
        // end of CCC
        //

        public override void ExplicitVisit(ParenthesisExpression node)
        {
            // Parentheses only group; the inner expression leaves its value on the stack for the
            // parent.
            node.Expression.Accept(this);
        }

        public override void ExplicitVisit(ConvertCall node)
        {
            // Only the converted expression is evaluated, and its value stays on the stack with
            // its own runtime type; the CONVERT target type is not applied here.
            node.Parameter.Accept(this);
        }

        public override void ExplicitVisit(BinaryExpression node)
        {
            // The second operand is pushed first, so the first operand ends on top and is popped
            // into a, keeping a as the left side. For 7 - 2: push 2, push 7, pop a = 7, pop b = 2,
            // push 5L.
            node.SecondExpression.Accept(this);
            node.FirstExpression.Accept(this);

            if (VmState.DataStack.Count < 2)
            {
                throw new CantEvaluateNodeException(node, "Binary expr - Stack underflow");
            }

            object a = VmState.DataStack.Pop();
            object b = VmState.DataStack.Pop();
            // A null reference is classed as DBNull, the same type code that DBNull.Value has, so
            // both forms of SQL NULL are handled alike.
            Type aType = (a == null ? null : a.GetType());
            Type bType = (b == null ? null : b.GetType());
            TypeCode aTypeCode = (a == null ? TypeCode.DBNull : Type.GetTypeCode(aType));
            TypeCode bTypeCode = (b == null ? TypeCode.DBNull : Type.GetTypeCode(bType));

            // Any float, double or decimal operand moves the whole operation to double, so 1 +
            // 2.5m pushes 3.5 as a double, not as a decimal.
            bool hasFloatingPoint = aTypeCode == TypeCode.Double ||
                          bTypeCode == TypeCode.Double ||
                          aTypeCode == TypeCode.Single ||
                          bTypeCode == TypeCode.Single ||
                          aTypeCode == TypeCode.Decimal ||
                          bTypeCode == TypeCode.Decimal;

            bool hasString = aTypeCode == TypeCode.String ||
                          bTypeCode == TypeCode.String;

            switch (node.BinaryExpressionType)
            {
                case BinaryExpressionType.Add:
                    // NULL on either side yields DBNull.Value, as NULL + x is NULL in SQL.
                    if (TypeCode.DBNull == aTypeCode || TypeCode.DBNull == bTypeCode)
                    {
                        VmState.DataStack.Push(DBNull.Value);
                        break;
                    }
                    // The numeric check comes before the string check, so a string added to a real
                    // number is converted to a number. Only when no operand is floating point does
                    // + concatenate; for example, 'A' + 1 gives "A1".
                    if (hasFloatingPoint)
                    {
                        VmState.DataStack.Push(Convert.ToDouble(a) + Convert.ToDouble(b));
                        break;
                    }
                    if (hasString)
                    {
                        VmState.DataStack.Push(Convert.ToString(a) + Convert.ToString(b));
                        break;
                    }
                    // Remaining operands, such as int, short or byte, are added as 64-bit
                    // integers, so 2 + 3 pushes 5L rather than an int.
                    VmState.DataStack.Push(Convert.ToInt64(a) + Convert.ToInt64(b));
                    break;

                case BinaryExpressionType.Subtract:
                    if (TypeCode.DBNull == aTypeCode || TypeCode.DBNull == bTypeCode)
                    {
                        VmState.DataStack.Push(DBNull.Value);
                        break;
                    }
                    if (hasFloatingPoint)
                    {
                        VmState.DataStack.Push(Convert.ToDouble(a) - Convert.ToDouble(b));
                        break;
                    }
                    // Subtraction has no string case; non-floating operands go through
                    // Convert.ToInt64, so a string operand must hold an integer.
                    VmState.DataStack.Push(Convert.ToInt64(a) - Convert.ToInt64(b));
                    break;
                default:
                    {
                        throw new CantEvaluateNodeException(node, "Binary op " + node.BinaryExpressionType.ToString() + " not implemented");
                    }
            }
        }


        public override void ExplicitVisit(BooleanBinaryExpression node)
        {
            // Both operands are evaluated before either is tested, so AND and OR here do not
            // short-circuit: a subquery on the right still runs when the left side already decides
            // the result.
            node.SecondExpression.Accept(this);
            node.FirstExpression.Accept(this);

            if (VmState.DataStack.Count < 2)
            {
                throw new CantEvaluateNodeException(node, "Binary expr - Stack underflow");
            }
            object a = VmState.DataStack.Pop();
            object b = VmState.DataStack.Pop();
            Type aType = (a == null ? null : a.GetType());
            Type bType = (b == null ? null : b.GetType());
            TypeCode aTypeCode = (a == null ? TypeCode.DBNull : Type.GetTypeCode(aType));
            TypeCode bTypeCode = (b == null ? TypeCode.DBNull : Type.GetTypeCode(bType));

            bool hasFloatingPoint = aTypeCode == TypeCode.Double ||
                          bTypeCode == TypeCode.Double ||
                          aTypeCode == TypeCode.Single ||
                          bTypeCode == TypeCode.Single;

            bool hasString = aTypeCode == TypeCode.String ||
                          bTypeCode == TypeCode.String;

            bool hasGuid = aType == typeof(System.Guid) ||
                          bType == typeof(System.Guid);

            switch (node.BinaryExpressionType)
            {
                case BooleanBinaryExpressionType.And:
                    // Convert.ToBoolean turns a null operand into false, so NULL AND x is false
                    // and NULL OR x equals x.
                    VmState.DataStack.Push(Convert.ToBoolean(a) && Convert.ToBoolean(b));
                    break;
                case BooleanBinaryExpressionType.Or:
                    VmState.DataStack.Push(Convert.ToBoolean(a) || Convert.ToBoolean(b));
                    break;
                default:
                    throw new CantEvaluateNodeException(node, "Binary op " + node.BinaryExpressionType.ToString() + " not implemented");
            };
        }

        /// <summary>
        /// The platform is compared for equality, so only a point whose platform is exactly
        /// PostgreSql reports a case-sensitive database.
        /// </summary>
        internal bool CaseSensitiveDb { get { return point.Platform == DbmsPlatform.PostgreSql; } }

        public override void ExplicitVisit(BooleanComparisonExpression node)
        {
            // As in the arithmetic visit, the second operand is pushed first so that a pops as the
            // left-hand operand.
            node.SecondExpression.Accept(this);
            node.FirstExpression.Accept(this);

            if (VmState.DataStack.Count < 2)
            {
                throw new CantEvaluateNodeException(node, "Binary expr - Stack underflow");
            }
            object a = VmState.DataStack.Pop();
            object b = VmState.DataStack.Pop();
            Type aType = (a == null ? null : a.GetType());
            Type bType = (b == null ? null : b.GetType());
            TypeCode aTypeCode = (a == null ? TypeCode.DBNull : Type.GetTypeCode(aType));
            TypeCode bTypeCode = (b == null ? TypeCode.DBNull : Type.GetTypeCode(bType));
            // Unlike the AND/OR visit, decimal counts as floating point here, so decimal values
            // are compared after conversion to double.
            bool hasFloatingPoint = aTypeCode == TypeCode.Double ||
                          bTypeCode == TypeCode.Double ||
                          aTypeCode == TypeCode.Single ||
                          bTypeCode == TypeCode.Single ||
                          aTypeCode == TypeCode.Decimal ||
                          bTypeCode == TypeCode.Decimal;

            bool hasString = aTypeCode == TypeCode.String ||
                          bTypeCode == TypeCode.String;

            bool hasGuid = (aType == typeof(Guid) ||
                           bType == typeof(Guid));

            switch (node.ComparisonType)
            {
                case BooleanComparisonType.Equals:
                case BooleanComparisonType.GreaterThan:
                case BooleanComparisonType.LessThan:
                case BooleanComparisonType.GreaterThanOrEqualTo:
                case BooleanComparisonType.LessThanOrEqualTo:
                case BooleanComparisonType.NotEqualToBrackets:
                case BooleanComparisonType.NotEqualToExclamation:
                    int result = 0;
                    // Any NULL operand makes every comparison false, including <> and !=, as SQL's
                    // unknown result is not true in a predicate.
                    if (TypeCode.DBNull == aTypeCode || TypeCode.DBNull == bTypeCode)
                    {
                        VmState.DataStack.Push(false);
                        break;
                    }
                    if (hasFloatingPoint)
                    {
                        // The difference is compared against double.Epsilon, the smallest positive
                        // double, so practically any nonzero difference counts as unequal.
                        double diff = Convert.ToDouble(a) - Convert.ToDouble(b);
                        if (diff > double.Epsilon)
                        {
                            result = 1;
                        }
                        else if (diff < -double.Epsilon)
                        {
                            result = -1;
                        }
                        else
                        {
                            result = 0;
                        }
                    }
                    else if (hasString)
                    {
                        // Strings are compared ordinally by UTF-16 code units, so 'a' = 'A' is
                        // false and 'B' < 'a' is true.
                        result = string.CompareOrdinal(Convert.ToString(a), Convert.ToString(b));
                    }
                    else if (hasGuid)
                    {
                        // Guid values are ordered by Guid.CompareTo, which follows the Guid's
                        // internal field layout rather than its text form.
                        result = a == null ? -((Guid)b).CompareTo(null) : ((Guid)a).CompareTo(b);
                    }
                    else if (aTypeCode == TypeCode.DateTime && bTypeCode == TypeCode.DateTime)
                    {
                        // Dates are compared as dates only when both sides are DateTime; a date
                        // against a string falls into the string branch above and compares text.
                        result = ((DateTime)a).CompareTo((DateTime)b);
                    }
                    else
                    {
                        // All other operands are compared as 64-bit integers by the sign of their
                        // difference: 3 against 5 gives -2, so result = -1 and < is true.
                        var longDiff = (Convert.ToInt64(a) - Convert.ToInt64(b));
                        if (longDiff > 0)
                        {
                            result = 1;
                        }
                        else if (longDiff < 0)
                        {
                            result = -1;
                        }
                        else
                        {
                            result = 0;
                        }
                    }
                    var comparison = node.ComparisonType;
                    // Maps the three-way result to the operator: with result = -1, the <, <= and
                    // both not-equal forms push true, and all others push false.
                    VmState.DataStack.Push(((comparison == BooleanComparisonType.NotEqualToExclamation ||
                                             comparison == BooleanComparisonType.NotEqualToBrackets) && result != 0) ||
                                           (comparison == BooleanComparisonType.Equals && result == 0) ||
                                           (comparison == BooleanComparisonType.GreaterThan && result > 0) ||
                                           (comparison == BooleanComparisonType.GreaterThanOrEqualTo && result >= 0) ||
                                           (comparison == BooleanComparisonType.LessThan && result < 0) ||
                                           (comparison == BooleanComparisonType.LessThanOrEqualTo && result <= 0));
                    break;
                default:
                    {
                        throw new CantEvaluateNodeException(node, "Binary op " + node.ComparisonType.ToString() + " not implemented");
                    }
            }
        }


        public override void ExplicitVisit(SearchedCaseExpression node)
        {
            object val;
            // WHEN clauses are tried in order, and only a boolean true counts as a match, so a
            // WHEN that yields NULL or 1 moves on. Only the matching THEN is evaluated.
            foreach (var clause in node.WhenClauses)
            {
                clause.WhenExpression.Accept(this);
                val = VmState.DataStack.Pop();
                if (true.Equals(val))
                {
                    clause.ThenExpression.Accept(this);
                    return;
                }
            }
            // A CASE with no ELSE gives NULL when no WHEN matches.
            if (node.ElseExpression == null)
                VmState.DataStack.Push(null);
            else
                node.ElseExpression.Accept(this);
        }

        public override void ExplicitVisit(SimpleCaseExpression node)
        {
            // Only the form without an input value is evaluated, the same way as a searched CASE;
            // CASE x WHEN ... is rejected.
            if (node.InputExpression == null)
            {
                object val;
                foreach (var clause in node.WhenClauses)
                {
                    clause.WhenExpression.Accept(this);
                    val = VmState.DataStack.Pop();
                    if (true.Equals(val))
                    {
                        clause.ThenExpression.Accept(this);
                        return;
                    }
                }
                if (node.ElseExpression == null)
                    VmState.DataStack.Push(null);
                else
                    node.ElseExpression.Accept(this);
                return;
            }

            throw new CantEvaluateNodeException(node, "Case expression with non-empty inputexpression is not implemented");
        }

        public override void ExplicitVisit(CoalesceExpression node)
        {
            object res = null;
            // Arguments are evaluated left to right, and evaluation stops at the first value that
            // is neither null nor DBNull.Value. COALESCE(NULL, 5, @x) pushes 5 without reading @x.
            foreach (ScalarExpression expr in node.Expressions)
            {
                expr.Accept(this);
                res = VmState.DataStack.Pop();
                if (res != null && res != DBNull.Value)
                {
                    break;
                }
            }
            // When every argument is NULL, the last popped value is kept; it is turned into null,
            // so the result does not depend on which NULL form came last.
            if (res == DBNull.Value)
            {
                res = null;
            }
            VmState.DataStack.Push(res);
        }

        public override void ExplicitVisit(FunctionCall node)
        {
            object result;
            int paramCount = node.Parameters.Count;
            // Function names are matched case-insensitively and unknown names throw. Each case
            // pops exactly the arguments it has pushed.
            switch (node.FunctionName.Value.ToLowerInvariant())
            {
                case "getdate":
                    // GETDATE and GETUTCDATE read the clock of the machine running this code, not
                    // the database server's.
                    result = DateTime.Now; break;
                case "getutcdate":
                    result = DateTime.UtcNow; break;
                case "newid":
                    result = Guid.NewGuid(); break;

                case "concat":
                    {
                        List<string> args = new List<string>();
                        for (int i = 0; i < paramCount; ++i)
                        {
                            node.Parameters[i].Accept(this);
                            var o = VmState.DataStack.Pop();
                            // Each argument is turned into text with ToString on its runtime type.
                            args.Add(o == null ? null : o.ToString());
                        }
                        // As in T-SQL, a null argument counts as an empty string.
                        result = String.Concat(args);
                        break;
                    }
                case "lower":
                    node.Parameters[0].Accept(this);
                    // A NULL argument yields null; otherwise the text is lower-cased with
                    // invariant culture rules.
                    result = VmState.DataStack.Pop()?.ToString().ToLowerInvariant();
                    break;
                case "upper":
                    node.Parameters[0].Accept(this);
                    result = VmState.DataStack.Pop()?.ToString().ToUpperInvariant();
                    break;
                case "replace":
                    node.Parameters[0].Accept(this);
                    node.Parameters[1].Accept(this);
                    node.Parameters[2].Accept(this);
                    // Arguments were pushed in the order value, pattern, replacement, so they pop
                    // in reverse. REPLACE('abc', 'b', 'x') pops "x", then "b", then "abc", and
                    // pushes "axc". Any null argument gives null, and the match is an ordinal
                    // String.Replace.
                    string toReplace = VmState.DataStack.Pop()?.ToString();
                    string pattern = VmState.DataStack.Pop()?.ToString();
                    object value = VmState.DataStack.Pop();
                    result = value == null || pattern == null || toReplace == null ? null : value.ToString().Replace(pattern, toReplace);
                    break;
                case "iif":
                    // Only the chosen branch is evaluated, and it leaves its own value on the
                    // stack, so this case returns before the shared push. A NULL condition picks
                    // the third argument.
                    node.Parameters[0].Accept(this);
                    if (Equals(VmState.DataStack.Pop(), true))
                    {
                        node.Parameters[1].Accept(this);
                    }
                    else
                    {
                        node.Parameters[2].Accept(this);
                    }
                    return;
                case "abs":
                    {
                        node.Parameters[0].Accept(this);
                        object par = VmState.DataStack.Pop();
                        // The runtime type selects the Math.Abs overload, so the result keeps the
                        // argument's type where one exists. Other convertible values, such as byte
                        // or a numeric string, become decimal.
                        if (par == null) { result = null; break; }
                        else if (par is decimal) { result = Math.Abs((decimal)par); break; }
                        else if (par is double) { result = Math.Abs((double)par); break; }
                        else if (par is float) { result = Math.Abs((float)par); break; }
                        else if (par is int) { result = Math.Abs((int)par); break; }
                        else if (par is long) { result = Math.Abs((long)par); break; }
                        else if (par is short) { result = Math.Abs((short)par); break; }
                        else if (par is sbyte) { result = Math.Abs((sbyte)par); break; }
                        else if (par is IConvertible) { result = Math.Abs(((IConvertible)par).ToDecimal(CultureInfo.InvariantCulture)); break; }
                        else
                        {
                            throw new CantEvaluateNodeException(node, "Function call for " + node.FunctionName.Value + " uses unsupported argument type");
                        }
                    }
                case "ident_current":
                    node.Parameters[0].Accept(this);
                    object tableName = VmState.DataStack.Pop();

                    // The table name is inserted as raw SQL, and the identity value is fetched
                    // from the database as an int.
                    YaqlScalar yaqlQuery = Db.identCurrent(Db.raw(tableName.ToString()));
                    result = point.selectScalar<int>(yaqlQuery.ToSql(point.Scripter), false);
                    break;
                default:
                    {
                        throw new CantEvaluateNodeException(node, "Function call for " + node.FunctionName.Value + " not implemented");
                    }
            }
            VmState.DataStack.Push(result);

        }

        public override void ExplicitVisit(DbccStatement node)
        {
            const string TableNotSpecifiedMsg = "Table name is not provided";
            const string InvalidSeedMsg = "Seed option '{0}' is not supported";
            const string NoSeedValueMsg = "New seed value cannot be evaluated";

            // Only DBCC CHECKIDENT with exactly three arguments (table, RESEED and a value) is
            // acted on; any other DBCC is skipped without a trace.
            if (node.Command != DbccCommand.CheckIdent || node.Literals.Count != 3)
            {
                return;
            }

            var vmStack = new List<object>();
            // Each argument is evaluated through the visitor, so DBCC CHECKIDENT ('T', RESEED, 10)
            // yields "T", the identifier's text "RESEED" and the int 10.
            foreach (var literal in node.Literals)
            {
                literal.Accept(this);
                object fragmentResult = VmState.DataStack.Pop();
                vmStack.Add(fragmentResult);
            }

            if (!(vmStack[0] is string tableName) || string.IsNullOrEmpty(tableName))
            {
                throw new CantEvaluateNodeException(node.Literals[0], TableNotSpecifiedMsg);
            }

            var seedKeyWord = vmStack[1] as string;
            // The keyword is lower-cased with current-culture rules and then compared ordinally
            // with "reseed".
            if (string.IsNullOrEmpty(seedKeyWord) || !seedKeyWord.ToLower().Equals("reseed", StringComparison.Ordinal))
            {
                throw new CantEvaluateNodeException(node.Literals[1], string.Format(InvalidSeedMsg, seedKeyWord));
            }

            // The new seed must be an int, which an integer literal gives; a decimal or string
            // value fails this cast and is rejected.
            var newSeedValue = vmStack[2] as int?;
            if (!newSeedValue.HasValue)
            {
                throw new CantEvaluateNodeException(node.Literals[1], NoSeedValueMsg);
            }

            // The reseed statement is written in the point's own SQL dialect and run as native SQL
            // with a fresh ExecutionContext rather than ExecObserver.
            YaqlScalar yaqlQuery = Db.identReseed(Db.raw(tableName), Db.constant(newSeedValue));
            var commands = new List<string> { yaqlQuery.ToSql(point.Scripter) };
            point.executeNativeSql(commands, new ExecutionContext(null));
        }

        public override void ExplicitVisit(UnaryExpression node)
        {
            // Only unary minus is evaluated. Floating values become double and others become
            // 64-bit integers, so -5 pushes -5L and -2.5 (a decimal literal) pushes -2.5 as a
            // double.
            node.Expression.Accept(this);
            object op = VmState.DataStack.Pop();
            TypeCode opTypeCode = (op == null ? TypeCode.DBNull : Type.GetTypeCode(op.GetType()));
            bool isFloatingPoint = opTypeCode == TypeCode.Double || opTypeCode == TypeCode.Single || opTypeCode == TypeCode.Decimal;
            switch (node.UnaryExpressionType)
            {
                case UnaryExpressionType.Negative:
                    if (isFloatingPoint)
                        VmState.DataStack.Push(-1 * Convert.ToDouble(op));
                    else
                        VmState.DataStack.Push(-1L * Convert.ToInt64(op));
                    break;
                default:
                    {
                        throw new CantEvaluateNodeException(node, "Unary op " + node.UnaryExpressionType.ToString() + " not implemented");
                    }
            }

        }

        public override void ExplicitVisit(BooleanIsNullExpression node)
        {
            // Both a null reference and DBNull.Value count as NULL.
            node.Expression.Accept(this);
            object l = VmState.DataStack.Pop();
            if (node.IsNot)
                VmState.DataStack.Push(l != null && l != DBNull.Value);
            else
                VmState.DataStack.Push(l == null || l == DBNull.Value);
        }

        public override void ExplicitVisit(BooleanNotExpression node)
        {
            // Convert.ToBoolean turns null into false, so NOT applied to NULL pushes true.
            node.Expression.Accept(this);
            object l = VmState.DataStack.Pop();
            VmState.DataStack.Push(!Convert.ToBoolean(l));
        }

        public override void ExplicitVisit(VariableReference node)
        {
            // Local variables are read from VmState by their full name, including the @ prefix,
            // and pushed as they are.
            object v = VmState.Variables[node.Name];
            VmState.DataStack.Push(v);
        }
        public override void ExplicitVisit(GlobalVariableExpression node)
        {
            // System values such as @@ROWCOUNT, @@IDENTITY and @@FETCH_STATUS live in the same
            // variable store; executeCommand and FETCH set them.
            object v = VmState.Variables[node.Name];
            VmState.DataStack.Push(v);
        }


        public override void ExplicitVisit(NullLiteral node)
        {
            // SQL NULL is pushed as a null reference; the operators here treat it the same as
            // DBNull.Value.
            VmState.DataStack.Push(null);
        }
        public override void ExplicitVisit(IntegerLiteral node)
        {
            // Integer literals become int; the arithmetic visits later widen them to long.
            VmState.DataStack.Push(int.Parse(node.Value));
        }
        public override void ExplicitVisit(StringLiteral node)
        {
            VmState.DataStack.Push(node.Value);
        }
        public override void ExplicitVisit(BinaryLiteral node)
        {
            // Other literals push the parser's text unchanged; numeric and real literals push
            // decimal and double.
            VmState.DataStack.Push(node.Value);
        }
        public override void ExplicitVisit(DefaultLiteral node)
        {
            VmState.DataStack.Push(node.Value);
        }
        public override void ExplicitVisit(IdentifierLiteral node)
        {
            VmState.DataStack.Push(node.Value);
        }
        public override void ExplicitVisit(MaxLiteral node)
        {
            VmState.DataStack.Push(node.Value);
        }
        public override void ExplicitVisit(MoneyLiteral node)
        {
            VmState.DataStack.Push(node.Value);
        }
        public override void ExplicitVisit(NumericLiteral node)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the machine's regional
            // settings.
            VmState.DataStack.Push(decimal.Parse(node.Value, CultureInfo.InvariantCulture));
        }
        public override void ExplicitVisit(OdbcLiteral node)
        {
            VmState.DataStack.Push(node.Value);
        }
        public override void ExplicitVisit(RealLiteral node)
        {
            // Parsed with invariant culture, as for numeric literals, so "1.5E3" reads the same on
            // every machine.
            VmState.DataStack.Push(double.Parse(node.Value, CultureInfo.InvariantCulture));
        }

        public override void ExplicitVisit(ExistsPredicate node)
        {
            bool exists;
            var query = node.Subquery.QueryExpression as QuerySpecification;
            // Queries that SchemaEvaluator recognises as schema queries are answered by it from
            // the point; all others go to DataEvaluator.
            if (SchemaEvaluator.isSchemaQuery(query))
            {
                exists = new SchemaEvaluator(point).evaluateExistsSchemaQuery(query);
            }
            else
            {
                exists = dataEvaluator.evaluateExistsQuery(query);
            }
            VmState.DataStack.Push(exists);
        }

        public override void ExplicitVisit(ScalarSubquery node)
        {
            var query = node.QueryExpression as QuerySpecification;
            if (query == null)
            {
                throw new CantEvaluateNodeException(node.QueryExpression, "Not a QuerySpecifiation SubQuery Expression");
            }
            // SELECT without FROM, such as (SELECT @x + 1), is evaluated in process by visiting
            // only its first select element.
            if (SchemaEvaluator.isSelectWithoutFrom(query))
            {
                query.SelectElements.First().Accept(this);
                return;
            }
            else if (SchemaEvaluator.isSchemaQuery(query))
            {
                var res = new SchemaEvaluator(point).evaluateSchemaSubquery(query);
                // A schema subquery yields its first value, or null when it returns nothing.
                VmState.DataStack.Push(res.Length > 0 ? res[0] : null);
                return;
            }
            var scalar = dataEvaluator.buildScalarQuery(query);

            var versionColumn = scalar.Column.Scalar as YaqlColumn;
            var versionTable = scalar.MainTable as YaqlSchemaTable;
            // A subquery on a column of the table named Version is answered from the point's data
            // versions: the priority version's Version value is pushed, or null if there is none.
            if (versionColumn != null && versionTable != null && versionTable.Name == "Version")
            {
                var versions = point.getDataVersions(true);
                VmState.DataStack.Push(versions.GetPriorityVersion()?.Version);
                return;
            }

            // On MySQL with MySqlMarkers.UseBinary16ForGuid off, uniqueidentifier values are read
            // back as text and parsed here.
            bool useMySqlGuidHack = (point.Platform & DbmsPlatform.MySql) != 0
                                    && !JALMEFEN.DbServices.Points.MySql.MySqlMarkers.UseBinary16ForGuid;
            try
            {
                // The read method is chosen from the schema column behind the selected column:
                // uniqueidentifier, text-capable or other. Any exception in this block is rethrown
                // as CantEvaluateNodeException with the original message.
                var table = point.Schema.GetTable(versionTable.Name);
                var tableColumn = table == null || versionColumn == null ? null : table.getColumnByName(versionColumn.Name);
                object value = null;
                if (tableColumn?.Type == SqlDbType.UniqueIdentifier)
                {
                    if (useMySqlGuidHack)
                    {
                        var res = point.selectScalar(scalar.ToSql(point.Scripter), false);
                        // An empty string becomes Guid.Empty; text that does not parse as a Guid
                        // leaves value null.
                        if (res == "")
                        {
                            value = Guid.Empty;
                        }
                        else if (Guid.TryParse(res, out var parsed))
                        {
                            value = parsed;
                        }
                    }
                    else
                    {
                        var sc = new CmdScalar<Guid> { Query = scalar };
                        value = point.executeScalar(sc);
                    }
                }
                else if (tableColumn?.canHoldText() == true)
                {
                    // Text-capable columns are read as strings through selectScalar.
                    value = point.selectScalar(scalar);
                }
                else
                {
                    // Every other column type is read as an untyped object.
                    var sc = new CmdScalar<object> { Query = scalar };
                    value = point.executeScalar(sc);
                }
                VmState.DataStack.Push(value);
            }
            catch (Exception e)
            {
                throw new CantEvaluateNodeException(node, e.Message);
            }
        }

        public override void ExplicitVisit(LikePredicate node)
        {
            node.FirstExpression.Accept(this);
            // The text is evaluated before the pattern, and each is turned into a string.
            var text = VmState.DataStack.Pop()?.ToString();
            node.SecondExpression.Accept(this);
            var pattern = VmState.DataStack.Pop()?.ToString();
            // As in SQL, LIKE or NOT LIKE with a NULL side is not true.
            if (text == null || pattern == null)
            {
                VmState.DataStack.Push(false);
                return;
            }
            var len = pattern.Length;
            var firstPercent = len > 0 && pattern[0] == '%';
            var lastPercent = len > 0 && pattern[len - 1] == '%';
            var result = false;

            // Only a leading or trailing % acts as a wildcard, and matching ignores case. 'Hello'
            // LIKE '%ELL%' searches for "ELL" inside and is true, and 'Hello' LIKE 'He%' is a
            // prefix test. Other characters, including _ and a % in the middle, are compared
            // literally.
            if (firstPercent & lastPercent)
            {
                // A pattern of "%" alone is tested first because Substring(1, len - 2) would get a
                // negative length for it.
                result = pattern.Equals("%") || (text.IndexOf(pattern.Substring(1, len - 2), StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else if (!firstPercent && !lastPercent)
            {
                // With no % at either end the test is whole-string equality ignoring case, so an
                // empty pattern matches only empty text.
                result = text.Equals(pattern, StringComparison.OrdinalIgnoreCase);
            }
            else if (firstPercent && !lastPercent)
            {
                result = text.EndsWith(pattern.Substring(1), StringComparison.OrdinalIgnoreCase);
            }
            else if (!firstPercent & lastPercent)
            {
                result = text.StartsWith(pattern.Substring(0, len - 1), StringComparison.OrdinalIgnoreCase);
            }
            // NOT LIKE inverts the computed match.
            VmState.DataStack.Push(node.NotDefined ? !result : result);
        }

        /// <summary>
        /// Captures a node's start line, start column, character offset and fragment length.
        /// </summary>
        public static TextPosition FragmentPosition(TSqlFragment pos)
            => new TextPosition(pos.StartLine, pos.StartColumn, pos.StartOffset, pos.FragmentLength);

        public delegate void ObserverDelegate(TSqlFragment pos, ExecutionStatus status, string message);

        /// <summary>
        /// Trace sink used throughout; it discards everything by default, and the constructor
        /// replaces it when an observer is given. Being protected, it can also be replaced by a
        /// derived executor.
        /// </summary>
        protected ObserverDelegate TraceObserver = new ObserverDelegate((TSqlFragment a, ExecutionStatus b, string c) => { });
        /// <summary>
        /// Receives VmState's warnings at the end of each batch; a no-op by default.
        /// </summary>
        private readonly Action<ExecutionEvent> observeEvents = new Action<ExecutionEvent>((ExecutionEvent a) => { });
        /// <summary>
        /// When true, an evaluation or SQL error is rethrown after being traced. When false, the
        /// batch's remaining statements are skipped and the error is only reported to the observer.
        /// </summary>
        public bool RethrowExecutionExceptions = true;

        /// <summary>
        /// Execution of the batch correct if there is no 'ExecutionStatus.CantEvaluate' messages in the @observer output
        /// </summary>
        /// <param name="point">Target point</param>
        /// <param name="context">ExecutionContext of the Bulk Insert execution</param>
        /// <param name="observer">Optional state tracer</param>
        public SqlExecutor(PointDbmsBase point, ExecutionContext context, Action<ExecutionEvent> observer = null, Func<ScriptBatch, TSqlBatch> parseSql = null)
        {
            // All collaborators are built over the same point. parseSql may be null, which turns
            // dynamic SQL into a traced no-op.
            this.point = point;
            this.VmState = new VmSqlState(point.Platform);
            // Deferred so that the point's maximum company id is fetched only when an ALTER COLUMN
            // needs it.
            this.maxCompanyId = new Lazy<int?>(() => point.getMaxCompanyId());
            this.parseSqlMethod = parseSql;
            this.yaql = new ToYaql(VmState);

            if (observer != null)
            {
                observeEvents = observer;
                // Each trace call is wrapped into an ExecutionEvent carrying the fragment's
                // position before it reaches the observer.
                TraceObserver = new ObserverDelegate((TSqlFragment pos, ExecutionStatus status, string msg) =>
                {
                    observer(new ExecutionEvent(pos, status, msg));
                });
            }
            this.ExecObserver = context;

            // DataEvaluator is given the point's schema as read at construction, together with the
            // shared translator.
            this.dataEvaluator = new DataEvaluator(this.yaql, point, point.Schema);
            this.pointSchema = point.Schema;
        }

        public override void ExplicitVisit(TSqlBatch node)
        {
            TraceObserver(node, ExecutionStatus.BeginBatch, "Started batch");
            // VmState is reset before the batch runs, since variables in T-SQL are scoped to a
            // batch.
            VmState.Clear();
            try
            {
                base.ExplicitVisit(node);
            }
            catch (CantEvaluateNodeException e)
            {
                TraceObserver(e.Fragment, ExecutionStatus.CantEvaluate, e.Message);
                if (RethrowExecutionExceptions)
                {
                    throw;
                }
            }
            catch (CantExecuteScriptException e)
            {
                TraceObserver(e.Fragment, ExecutionStatus.SqlError, e.Message);
                if (RethrowExecutionExceptions)
                {
                    throw;
                }
            }
            // Warnings are flushed only when the batch completes or its error was not rethrown; a
            // rethrow leaves this call unreached.
            VmState.FlushWarnings(observeEvents);
        }

        public override void ExplicitVisit(BeginEndBlockStatement node)
        {
            TraceObserver(node, ExecutionStatus.Enter, "Started block");
            // ScopeDepth counts the nesting of BEGIN ... END blocks while their statements run.
            VmState.ScopeDepth++;
            base.ExplicitVisit(node);
            VmState.ScopeDepth--;
            TraceObserver(node, ExecutionStatus.Leave, "Finished block");
        }

        public override void ExplicitVisit(IfStatement node)
        {
            node.Predicate.Accept(this);
            // Convert.ToBoolean maps a NULL predicate to false, so IF NULL takes the ELSE branch.
            bool pred = Convert.ToBoolean(VmState.DataStack.Pop());
            TraceObserver(node.Predicate, pred ? ExecutionStatus.BranchTrue : ExecutionStatus.BranchFalse, "Predicate evaluates to " + pred.ToString());
            if (pred == true && node.ThenStatement != null)
            {
                node.ThenStatement.Accept(this);
                return;
            }
            if (pred == false && node.ElseStatement != null)
            {
                node.ElseStatement.Accept(this);
                return;
            }
        }

        public override void ExplicitVisit(WhileStatement node)
        {
            try
            {
                // The predicate is evaluated before every iteration, including the first. BREAK
                // throws SqlVmBreakWhileException, which this try catches, so only the innermost
                // WHILE ends, because each nested loop catches it first.
                node.Predicate.Accept(this);

                bool pred = Convert.ToBoolean(VmState.DataStack.Pop());
                int it = 0;

                while (pred)
                {
                    TraceObserver(node, ExecutionStatus.BranchTrue, "Entering while, iteration " + (it++).ToString());
                    node.Statement.Accept(this);
                    node.Predicate.Accept(this);
                    pred = Convert.ToBoolean(VmState.DataStack.Pop());
                }

            }
            catch (SqlVmBreakWhileException e)
            {
                TraceObserver(e.Node, ExecutionStatus.Pass, "Break from while");
            }
        }

        public override void ExplicitVisit(BreakStatement node)
        {
            // The exception unwinds any nested IF or BEGIN ... END up to the nearest WHILE visit.
            throw new SqlVmBreakWhileException(node, null);
        }

        public override void ExplicitVisit(DeclareVariableStatement node)
        {
            foreach (DeclareVariableElement decl in node.Declarations)
            {
                var id = decl.VariableName.Value;
                // Only the base type name is kept, such as "NVARCHAR" from NVARCHAR(50); length
                // and precision are dropped.
                var type = decl.DataType.Name.BaseIdentifier.Value;
                var valueExpr = decl.Value;
                object val = null;
                // An initializer is evaluated before Declare; without one the variable starts as
                // null.
                if (valueExpr != null)
                {
                    valueExpr.Accept(this);
                    val = VmState.DataStack.Pop();
                    VmState.Variables.Declare(id, type, val);
                }
                else
                {
                    VmState.Variables.Declare(id, type, null);
                }
                TraceObserver(node, ExecutionStatus.Pass, "Declared " + id);
            }
        }

        public override void ExplicitVisit(SetVariableStatement setVar)
        {
            // The right-hand side is evaluated first, and its value then replaces the variable's
            // current value.
            setVar.Expression.Accept(this);
            object val = VmState.DataStack.Pop();

            string name = setVar.Variable.Name;
            VmState.Variables.Assign(name, val);
            TraceObserver(setVar, ExecutionStatus.Pass, "Assigned " + name + " " + val?.ToString());
        }


        public override void ExplicitVisit(RaiseErrorStatement raiserror)
        {
            // The message must be a literal; severity and state are read as integers by the YAQL
            // translator, and the command is sent to the point as a CmdSignal.
            var messageText = ((Literal)raiserror.FirstParameter).Value;
            var severity = yaql.NumberFromExpression<int>(raiserror.SecondParameter);
            var state = yaql.NumberFromExpression<int>(raiserror.ThirdParameter);

            var cmd = new CmdSignal(messageText, severity, state);
            executeCommand(cmd, raiserror);
        }

        private void executeCommand(CommandBase cmd, TSqlFragment relatedNode, IEnumerable<KeyValuePair<string, object>> requiredValues = null)
        {
            string sql = null;
            try
            {
                int nAffected;
                if (requiredValues != null)
                {
                    ExecObserver.SqlOptions.PushRequireds();
                    foreach (var kv in requiredValues)
                    {
                        ExecObserver.SqlOptions.RequiredValues.Add(kv.Key, kv.Value);
                    }
                }
                // Commands flagged WithIdentity run in their own session, so the last insert id is
                // read in the same session that inserted the row and then stored in @@IDENTITY.
                if (cmd.CommandType.HasFlag(JALMEFEN.DbServices.Commands.CommandType.WithIdentity))
                {
                    using (var s = point.createSession(false))
                    {
                        nAffected = s.Point.executeSingleCommand(cmd, ExecObserver, false);
                        VmState.Variables.Assign("@@IDENTITY", s.Point.getLastInsertId(cmd.AffectedTable));
                    }
                }
                else
                {
                    nAffected = point.executeSingleCommand(cmd, ExecObserver, false);
                }
                // @@ROWCOUNT is set only after success; a failing command leaves the previous
                // value.
                VmState.Variables.Assign("@@ROWCOUNT", nAffected);
                return;
            }

            catch (DbException e)
            {
                // Database errors become CantExecuteScriptException tied to the statement's node,
                // which the batch visit traces as SqlError.
                throw new CantExecuteScriptException(relatedNode, e.Message, sql);
            }
            finally
            {
                if (requiredValues != null)
                {
                    ExecObserver.SqlOptions.PopRequireds();
                }
            }
        }

        private void executeCommands(List<CommandBase> cmd, TSqlFragment relatedNode)
        {
            string sql = null;
            try
            {
                point.executeCommands(cmd, ExecObserver, false);
            }
            catch (DbException e)
            {
                throw new CantExecuteScriptException(relatedNode, e.Message, sql);
            }
        }

        /// <summary>
        /// Clears the schema reader's cache so the next point.Schema read reflects DDL run since,
        /// and keeps that schema for DML validation.
        /// </summary>
        public void ReloadSchema()
        {
            this.point.SchemaReader.ClearCache();
            this.pointSchema = this.point.Schema;
        }

        /// <summary>
        /// Produces one set of required values per company, lazily: companies are read from the
        /// point when enumeration starts, and each new foreach reads them again. Companies come
        /// parents first, in the order GetCompanyIdsByTreeDepth gives.
        /// </summary>
        private IEnumerable<List<KeyValuePair<string, object>>> GetRequiredsForSmartExecute()
        {
            var allCompanies = point.GetCompanies(true, true);

            var sortedCompanies = GetCompanyIdsByTreeDepth(allCompanies);

            foreach (var companyId in sortedCompanies)
            {
                var parentList = CompanyHeader.getParentsChain(companyId, allCompanies);
                // The parent chain plus the company itself feeds the CompanyList IN condition.
                parentList.Add(companyId);

                int currentCompany = companyId;
                // Ids at or below -100000000 are remapped by integer arithmetic: -100050000 /
                // 10000 = -10005, Abs gives 10005, and minus 10000 gives 5. Other ids are used
                // unchanged.
                if (currentCompany <= -100000000)
                {
                    currentCompany = Math.Abs(companyId / 10000) - 10000;
                }

                var kv = new List<KeyValuePair<string, object>>();
                // Three keys: CompanyID for the equality conditions, CompanyList for the ancestor
                // list and CompanyForMaskTest for the mask test.
                kv.Add(new KeyValuePair<string, object>("CompanyID", companyId));
                kv.Add(new KeyValuePair<string, object>(SmartExecRequiredParentsList, parentList));
                kv.Add(new KeyValuePair<string, object>(SmartExecRequiredCurrentCompany, currentCompany));
                yield return kv;
            }
        }

        private void AddCompanyJoins(YaqlRestrictedQuery query, string mainTableAlias = null)
        {
            // Rewrites the query's conditions in place, adding company filters written with
            // Db.required placeholders named by the same keys that GetRequiredsForSmartExecute
            // yields. The query is built once, and each per-company execution supplies different
            // values. A main source that is itself a restricted query is rewritten first, and its
            // own name is worked out in that call.
            var subQuery = query as YaqlTableQuery;
            if (subQuery?.MainTable is YaqlRestrictedQuery mainTableRestricted)
            {
                AddCompanyJoins(mainTableRestricted);
            }

            // Without a given alias, the name comes from the main source: its alias, or else its
            // table name. For a non-table source with no alias it stays null, and the main
            // condition is left unchanged.
            if (subQuery != null && mainTableAlias == null)
            {
                mainTableAlias = subQuery.MainTable.Alias;
                if (mainTableAlias == null && subQuery.MainTable is YaqlSchemaTable mainTable)
                {
                    mainTableAlias = mainTable.Name;
                }
            }


            // Prepare mask condition and pure-equal-condition
            YaqlCondition maskedTable = null;
            YaqlCondition pureTableWithMask = null;

            if (mainTableAlias != null)
            {
                // Default main filter: the row's CompanyID equals the current company, ANDed with
                // the existing condition. For example, a DELETE on T becomes T.CompanyID =
                // required CompanyID AND the original WHERE.
                maskedTable = Db.and(Db.eq<YaqlScalar>(Db.column("CompanyID", mainTableAlias), Db.required("CompanyID")), query.Condition);

                // An UPDATE whose target table has a company mask also gets a wider alternative:
                // rows of an ancestor company that pass the mask test, or rows of the company
                // itself. This alternative is used only if a join to a mask-less table is found
                // below.
                if (query is CmdUpdate && (query as CmdUpdate).Table != null && !string.IsNullOrWhiteSpace((query as CmdUpdate).Table.Name) &&
                    point.Schema.GetTable((query as CmdUpdate).Table.Name).HasCompanyMask())
                {
                    var auxCondMask = Db.and(
                                                Db.isInRequired<int>(Db.column("CompanyID", mainTableAlias), SmartExecRequiredParentsList),
                                                Db.ne(YaqlCompanyMask.test(Db.required(SmartExecRequiredCurrentCompany), 2, mainTableAlias), 0)
                                            );
                    var auxCondPureEquals = Db.eq<YaqlScalar>(Db.column("CompanyID", mainTableAlias), Db.required("CompanyID"));

                    pureTableWithMask = Db.and(Db.or(auxCondMask, auxCondPureEquals), query.Condition);
                }
            }

            foreach (var join in query.Joins)
            {
                // Only joins to plain schema tables get filters and joins to subqueries are
                // rewritten recursively; other sources are left as they are.
                var tSpec = join.Source as YaqlSchemaTable;

                if (tSpec != null)
                {
                    var auxCondMask = Db.and(
                            Db.isInRequired<int>(Db.column("CompanyID", tSpec.Alias ?? tSpec.Name), SmartExecRequiredParentsList),
                            Db.ne(YaqlCompanyMask.test(Db.required(SmartExecRequiredCurrentCompany), 2, tSpec.Alias ?? tSpec.Name), 0));
                    var auxCondPureEquals = Db.eq<YaqlScalar>(Db.column("CompanyID", tSpec.Alias ?? tSpec.Name), Db.required("CompanyID"));

                    // Own-company rows count through the equality only while the current CompanyID
                    // is negative. For other ids, rows match through the parent list, which
                    // includes the company itself, and the mask test.
                    var auxInvisibleMaskExclude = Db.and(Db.lt(Db.required("CompanyID"), 0), auxCondPureEquals);

                    var testAp = Db.@or(auxCondMask, auxInvisibleMaskExclude);

                    // A masked joined table gets the combined test, and any other table needs an
                    // exact CompanyID match; either filter is ANDed in front of the existing join
                    // condition.
                    if (point.Schema.GetTable(tSpec.Name).HasCompanyMask())
                        join.Condition = Db.and(testAp, join.Condition);
                    else
                    {
                        join.Condition = Db.and(auxCondPureEquals, join.Condition);

                        // A join to a mask-less table switches the main condition of a
                        // masked-table UPDATE to the wider form prepared above.
                        if (pureTableWithMask != null)
                        {
                            maskedTable = pureTableWithMask;
                        }
                    }
                }
                else if (join.Source is YaqlTableQuery)
                {
                    var subTableQuery = join.Source as YaqlTableQuery;
                    AddCompanyJoins(subTableQuery, subTableQuery.MainTable.Alias);
                }
            }

            // The main condition is replaced only when a filter was built; with no usable name the
            // WHERE stays as it was, even if joins were changed.
            if (maskedTable != null)
            {
                query.Condition = maskedTable;
            }
        }

        /// <summary>
        /// from parent to child
        /// </summary>
        private static IEnumerable<int> GetCompanyIdsByTreeDepth(List<CompanyHeader> companies)
        {
            // Breadth-first by level: roots (null ParentId) come first, then their children, and
            // so on. With 1 as the root, 2 and 3 under 1, and 4 under 2, the result is 1, 2, 3, 4.
            // The loop ends at the first empty level, and companies not reachable from a root are
            // not listed.
            var companyids = new List<int>();
            int[] thisLevel = companies.Where(c => c.ParentId == null).Select(c => c.Id).ToArray();
            while (thisLevel.Length > 0)
            {
                companyids.AddRange(thisLevel);
                // The next level holds every company whose parent is in the current level.
                thisLevel = companies.Where(c => thisLevel.Contains(c.ParentId ?? default)).Select(c => c.Id).ToArray();
            }
            return companyids;
        }

        public override void ExplicitVisit(TruncateTableStatement node)
        {
            // Table names are checked against pointSchema before anything runs.
            var cmd = dataEvaluator.buildTruncateCommand(node);
            cmd.ValidateTableNames(pointSchema);
            executeCommand(cmd, node);
        }

        public override void ExplicitVisit(UpdateStatement node)
        {
            // The name check and the scalar type alignment run before the smart-mode rewrite, so
            // they see the statement as written.
            var cmd = dataEvaluator.buildUpdateCommand(node, this);
            cmd.ValidateTableNames(pointSchema);
            cmd.EnsureScalarTypes(pointSchema, this.point.Platform);

            if (!SmartExecuteSqlMode)
            {
                executeCommand(cmd, node);
                return;
            }

            // Filters are added once; then the same command runs once per company with that
            // company's values pushed. An empty company list runs it zero times.
            AddCompanyJoins(cmd, cmd.Table.Alias ?? cmd.Table.Name);


            foreach (var requiredValues in GetRequiredsForSmartExecute())
            {
                this.executeCommand(cmd, node, requiredValues);
            }
        }

        public override void ExplicitVisit(DeleteStatement node)
        {
            // DELETE has no scalar type step; otherwise it follows UPDATE, with one rewrite and
            // one execution per company.
            var cmd = dataEvaluator.buildDeleteCommand(node, this);
            cmd.ValidateTableNames(pointSchema);

            if (!SmartExecuteSqlMode)
            {
                executeCommand(cmd, node);
                return;
            }

            AddCompanyJoins(cmd, cmd.Table.Alias ?? cmd.Table.Name);

            foreach (var requiredValues in GetRequiredsForSmartExecute())
            {
                this.executeCommand(cmd, node, requiredValues);
            }
        }

        public override void ExplicitVisit(InsertStatement node)
        {
            var cmd = dataEvaluator.buildInsertCommand(node);
            cmd.ValidateTableNames(pointSchema);
            cmd.EnsureScalarTypes(pointSchema, this.point.Platform);

            // INSERT ... VALUES always runs once, even in smart mode.
            if (!SmartExecuteSqlMode || (node.InsertSpecification.InsertSource is ValuesInsertSource))
            {
                executeCommand(cmd, node);
                return;
            }
            
            // Only a table-query source gets company filters; a different source is still executed
            // once per company, without filters.
            if (cmd.Source is YaqlTableQuery)
            {
                AddCompanyJoins((YaqlTableQuery)cmd.Source);
            }

            foreach (var requiredValues in GetRequiredsForSmartExecute())
            {
                this.executeCommand(cmd, node, requiredValues);
            }
        }

        public override void ExplicitVisit(CreateTableStatement node)
        {
            // Each DDL statement gets a new SchemaEvaluator over the point; DROP statements yield
            // several commands and go through executeCommands.
            var schemaEvaluator = new SchemaEvaluator(point);
            var cmd = schemaEvaluator.buildCreateTableCommand(node);
            executeCommand(cmd, node);
        }

        public override void ExplicitVisit(DropTableStatement node)
        {
            var schemaEvaluator = new SchemaEvaluator(point);
            var cmd = schemaEvaluator.buildDropTableCommand(node);
            executeCommands(cmd, node);
        }

        public override void ExplicitVisit(CreateIndexStatement node)
        {
            var schemaEvaluator = new SchemaEvaluator(point);
            executeCommand(schemaEvaluator.buildCreateIndexCommand(node), node);
        }

        public override void ExplicitVisit(DropIndexStatement node)
        {
            var schemaEvaluator = new SchemaEvaluator(point);
            executeCommands(schemaEvaluator.buildDropIndexCommand(node), node);
        }

        public override void ExplicitVisit(PrintStatement node)
        {
            // PRINT's expression is translated to YAQL and evaluated by the database rather than
            // on the VM stack, and the returned text is traced as Print.
            var expr = yaql.ToYaqlScalar(node.Expression);
            string messageText = point.selectScalar(expr.ToSql(point.Scripter), false);
            TraceObserver(node, ExecutionStatus.Print, "Message: " + messageText);
        }

        public override void ExplicitVisit(AlterTableAlterColumnStatement node)
        {
            var tableName = ToYaql.getSchemaObjectName(node.SchemaObjectName);
            // Nullability is true only for an explicit NULL option; NOT NULL gives false.
            var nullable = node.AlterTableAlterColumnOption == AlterTableAlterColumnOption.Null;
            var columnName = node.ColumnIdentifier.Value;
            var ndt = node.DataType as SqlDataTypeReference;

            // A non-SQL data type is traced as not implemented, and the statement is skipped.
            if (ndt == null)
            {
                TraceObserver(node, ExecutionStatus.NotImplemented, node.GetType().Name + " statement -> non-SqlDataType target data type");
                return;
            }

            var type = ToYaql.SqlDtOptionToSystemDataDbType(ndt.SqlDataTypeOption, ndt);

            // The column definition is taken from the point's schema, and its type and nullability
            // are set to the new values before the command is built.
            TableColumn t = point.Schema.GetTable(tableName).getColumnByName(columnName);
            t.Type = type;
            t.IsNullable = nullable;

            // MaxCompanyId is the point's maximum company id, or 4 in simulation or when the point
            // returns none; in simulation no query is made.
            CmdColumnAlter cmd = new CmdColumnAlter { ColumnName = columnName, definition = t, MaxCompanyId = !point.IsSimulation && maxCompanyId.Value.HasValue ? maxCompanyId.Value.Value : 4, TableName = tableName };
            executeCommand(cmd, node);
        }

        public override void ExplicitVisit(AlterTableDropTableElementStatement node)
        {
            // Non-column elements are only traced; only column elements are dropped.
            if (node.AlterTableDropTableElements.Any(de => de.TableElementType != TableElementType.Column))
            {
                TraceObserver(node, ExecutionStatus.NotImplemented, node.GetType().Name + " statement for non-column");
            }
            var tableName = ToYaql.getSchemaObjectName(node.SchemaObjectName);
            // Each dropped column gets its own command, run in statement order; a failure stops
            // the drops that follow.
            foreach (AlterTableDropTableElement de in node.AlterTableDropTableElements.Where(de => de.TableElementType == TableElementType.Column))
            {
                CmdColumnDrop cmd = new CmdColumnDrop { Name = de.Name.Value, TableName = tableName };
                executeCommand(cmd, node);
            }
        }

        public override void ExplicitVisit(AlterTableAddTableElementStatement node)
        {
            var definition = node.Definition;
            // Only statements that add plain columns are handled; any constraint, index or empty
            // column list causes the whole statement to be traced and skipped.
            if (definition == null || definition.TableConstraints.Any() || definition.Indexes.Any() || definition.ColumnDefinitions.Count == 0)
            {
                TraceObserver(node, ExecutionStatus.NotImplemented, node.GetType().Name + " statement for non-column elements");
                return;
            }
            var tableName = ToYaql.getSchemaObjectName(node.SchemaObjectName);
            TableHeader theTable = point.Schema.GetTable(tableName);
            if (theTable == null)
            {
                throw new CantEvaluateNodeException(node, "Table " + tableName + " does not exist");
            }
            foreach (ColumnDefinition coldef in definition.ColumnDefinitions)
            {
                // Parse common type, e.g. INT, DECIMAL, NVARCHAR..
                if (!(coldef.DataType is SqlDataTypeReference sqlDataType) ||
                    !Enum.TryParse(sqlDataType.SqlDataTypeOption == SqlDataTypeOption.Numeric ? "Decimal" : sqlDataType.SqlDataTypeOption.ToString(), true, out SqlDbType type))
                {
                    throw new CantEvaluateNodeException(coldef, "Column data type cannot be evaluated");
                }
                if (coldef.ComputedColumnExpression != null || coldef.Collation != null || coldef.Constraints.Any(c => !(c is NullableConstraintDefinition) && !(c is DefaultConstraintDefinition)))
                {
                    throw new CantEvaluateNodeException(coldef, "Only NULL/NOT NULL and DEFAULT constraints are supported on an added column");
                }
                // A column is nullable unless some NULL/NOT NULL constraint says NOT NULL; with no
                // such constraint, All over an empty list gives true.
                var column = new TableColumn(coldef.ColumnIdentifier.Value)
                {
                    Type = type,
                    Identity = coldef.IdentityOptions != null,
                    IsNullable = coldef.Constraints.OfType<NullableConstraintDefinition>().All(n => n.Nullable)
                };
                var parms = sqlDataType.Parameters;
                // Precision types take up to two integer parameters; other types take at most one,
                // an integer or MAX. A precision type with (18, 2) gets Precision 18 and Scale 2,
                // a sized type with (50) gets Size 50, and one with (MAX) gets Size -1.
                bool sized = !column.usesPrecision();
                if (1 + (sized ? 0 : 1) < parms.Count
                    || parms.Any(p => p.LiteralType != LiteralType.Integer && (!sized || p.LiteralType != LiteralType.Max)))
                {
                    throw new CantEvaluateNodeException(sqlDataType, "Column type parameters cannot be evaluated");
                }
                if (sized && parms.Count == 1)
                {
                    column.Size = parms[0].LiteralType == LiteralType.Max ? (-1) : int.Parse(parms[0].Value); // Note: only -1 is supported for MAX value
                }
                else if (!sized && parms.Count > 0)
                {
                    column.Precision = int.Parse(parms[0].Value);
                    if (parms.Count > 1)
                    {
                        column.Scale = int.Parse(parms[1].Value);
                    }
                }
                // Columns start with the default scripting method; only a default value other than
                // 0 or 1 switches to ForChangedColumns.
                var method = DefaultScriptingMethod.Default;
                var defaultCtr = coldef.DefaultConstraint ?? coldef.Constraints.OfType<DefaultConstraintDefinition>().FirstOrDefault();
                if (defaultCtr != null)
                {
                    var e = defaultCtr.Expression;
                    // Enclosing parentheses, as in DEFAULT ((0)), are peeled off before the
                    // literal check.
                    while (e is ParenthesisExpression)
                    {
                        e = ((ParenthesisExpression)e).Expression;
                    }
                    if (!(e is IntegerLiteral) && !(e is NumericLiteral) && !(e is StringLiteral))
                    {
                        throw new CantEvaluateNodeException(defaultCtr, "Default value expression cannot be evaluated");
                    }
                    // String defaults are quoted with embedded apostrophes doubled, so O'Brien
                    // becomes 'O''Brien'; numbers keep their text.
                    string avalue = e is StringLiteral ? "'" + ((Literal)e).Value.Replace("'", "''") + "'" : ((Literal)e).Value; // we have to quote the string..
                    // common special cases: 0, 1, ''
                    if (avalue == "0")
                    {
                        column.Default = new TableColumn.DefaultValue { Type = DefaultValueType.Number0 };
                    }
                    else if (avalue == "1")
                    {
                        column.Default = new TableColumn.DefaultValue { Type = DefaultValueType.Number1 };
                    }
                    else
                    {
                        // Anything else, including a quoted string such as '0', which is "'0'"
                        // after quoting, is stored as raw SQL text.
                        column.Default = new TableColumn.DefaultValue { RawValue = avalue };
                        method = DefaultScriptingMethod.ForChangedColumns;
                    }
                }
                // Each column is created by its own command, in definition order.
                executeCommand(new CmdColumnCreate(theTable, point.DbmsVersion) { definition = column, DefaultsCreation = method }, node);
            }
        }

        public override void Visit(AlterTableStatement node)
        {
            // The base visitor's ExplicitVisit calls the Visit chain, so this runs for ALTER TABLE
            // forms whose ExplicitVisit is not overridden here and traces them as not implemented.
            TraceObserver(node, ExecutionStatus.NotImplemented, node.GetType().Name + " statement");
        }

        public override void ExplicitVisit(SelectStatement sel)
        {
            var qs = sel.QueryExpression as QuerySpecification;
            List<string> variableNames = new List<string>();
            // buildTableQuery fills variableNames by column position, with a blank entry where a
            // column assigns no variable.
            YaqlTableQuery query = dataEvaluator.buildTableQuery(qs, this, variableNames, null);


            // Every target variable is set to null first, so a query that returns no rows leaves
            // them null.
            for (int i = 0; i < variableNames.Count; ++i)
            {
                if (!string.IsNullOrWhiteSpace(variableNames[i]))
                {
                    VmState.Variables.Assign(variableNames[i], null);
                }
            }

            // Rows are assigned in order, so after the loop each variable holds the last row's
            // value; columns beyond the variable list are ignored.
            foreach (IDataReader row in point.__executeReader(query))
            {
                int colCount = row.FieldCount;
                for (int colIdx = 0; colIdx < Math.Min(variableNames.Count, colCount); ++colIdx)
                {
                    if (!string.IsNullOrWhiteSpace(variableNames[colIdx]))
                    {
                        VmState.Variables.Assign(variableNames[colIdx], row.GetValue(colIdx));
                    }
                }
            }
        }

        public override void ExplicitVisit(BeginTransactionStatement node)
        {
            // Transaction control is only traced; this executor opens, commits and rolls back no
            // transaction.
            TraceObserver(node, ExecutionStatus.NotImplemented, "Begin tran");
        }

        public override void ExplicitVisit(CommitTransactionStatement node)
        {
            TraceObserver(node, ExecutionStatus.NotImplemented, "Commit tran");
        }

        public override void ExplicitVisit(RollbackTransactionStatement node)
        {
            TraceObserver(node, ExecutionStatus.NotImplemented, "Rollback tran");
        }

        public override void ExplicitVisit(CreateViewStatement node)
        {
            // CREATE VIEW is traced as Skipped rather than as NotImplemented.
            TraceObserver(node, ExecutionStatus.Skipped, "Create view");
        }

        public override void ExplicitVisit(ExecutableStringList node)
        {
            // Base visiting runs first; the strings are then joined, as in EXEC ('...' + @sql), and
            // the joined text is handed to the script runner.
            base.ExplicitVisit(node);

            string script = string.Empty;
            // For EXEC('SELECT ' + @cols), each part is appended in order: literals as written and
            // variables through Convert.ToString, which turns a null variable into an empty
            // string.
            for (int i = 0; i < node.Strings.Count; ++i)
            {
                switch (node.Strings[i])
                {
                    case GlobalVariableExpression gv:
                        script += Convert.ToString(VmState.Variables[gv.Name]);
                        break;
                    case Literal l:
                        script += l.Value;
                        break;
                    case VariableReference v:
                        script += Convert.ToString(VmState.Variables[v.Name]);
                        break;
                    default:
                        throw new CantEvaluateNodeException(node, "Unsupported ValueExpression type: " + node.Strings[i].GetType().Name);
                }
            }
            executeSql(node, script);
        }

        public override void ExplicitVisit(ExecutableProcedureReference node)
        {
            base.ExplicitVisit(node);
            ProcedureReferenceName procedureRefName = node.ProcedureReference;
            // Parameter 0 holds the SQL text of sp_ExecuteSql, as a literal or in a variable; a
            // procedure call with no parameters has none.
            ScalarExpression sqlParameter = node.Parameters.FirstOrDefault()?.ParameterValue;
            string sqlText = sqlParameter is VariableReference variable ? Convert.ToString(VmState.Variables[variable.Name]) : (sqlParameter as Literal)?.Value;
            if (procedureRefName != null)
            {
                if (procedureRefName.ProcedureVariable != null)
                {
                    throw new CantEvaluateNodeException(node, "ProcedureVariable is not null");
                }

                // Only the last part of a multi-part name is compared, case-insensitively, so both
                // dbo.sp_executesql and sp_ExecuteSql match.
                string procName = ((MultiPartIdentifier)procedureRefName.ProcedureReference.Name).Identifiers.Last().Value;

                if (procName.Equals("sp_ExecuteSql", StringComparison.OrdinalIgnoreCase))
                {
                    executeSql(node, sqlText);
                    return;
                }

                if (procName.Equals("pp_SmartExecuteSql", StringComparison.OrdinalIgnoreCase))
                {
                    // The previous mode is restored in finally, so smart mode ends with the nested
                    // batch even when it fails, and an outer smart run keeps its mode.
                    bool smartSql = SmartExecuteSqlMode;

                    try
                    {
                        SmartExecuteSqlMode = true;
                        executeSql(node, sqlText);
                    }
                    finally
                    {
                        SmartExecuteSqlMode = smartSql;
                    }

                    return;
                }

                // Any other procedure is traced and not run.
                TraceObserver(node, ExecutionStatus.NotImplemented, "Exec " + procName);
                return;
            }
            throw new CantEvaluateNodeException(node, "ProcedureReference is " + node.ProcedureReference.GetType().Name);
        }

        // Returns true if nothing is to be done afterwards.
        private bool executeSql(TSqlFragment origin, string script)
        {
            // Without a parser, dynamic SQL is only traced, and the method returns true.
            if (parseSqlMethod == null)
            {
                TraceObserver(origin, ExecutionStatus.NotImplemented, "Exec sp_ExecuteSql");
                return true;
            }
            var batch = new ScriptBatch(script, origin.StartLine);
            // The nested batch runs through this same visitor, and its TSqlBatch visit clears all
            // variables and cursors; the calling batch's ones are put back afterwards.
            var callerVariables = VmState.Variables.EnumAllVariables().ToList();
            var callerCursors = VmState.Cursors.ToList();
            // The nested batch is parsed by the supplied delegate and visited by this executor, so
            // it shares the point, ExecObserver and SmartExecuteSqlMode.
            parseSqlMethod(batch).Accept(this);
            // After the nested run, the state is reset and then refilled with the caller's saved
            // variables and cursors; the nested batch's own declarations are not put back.
            VmState.Clear();
            foreach (var variable in callerVariables)
                VmState.Variables[variable.Key] = variable.Value;
            foreach (var cursor in callerCursors)
                VmState.Cursors.Add(cursor.Key, cursor.Value);
            return false;
        }

        /// <summary>
        /// Kinds of observer events; each member has an explicit value, so its integer stays fixed
        /// if members are reordered.
        /// </summary>
        public enum ExecutionStatus
        {
            BeginBatch = 0,
            Pass = 1,
            BranchTrue = 2,
            BranchFalse = 3,
            CantEvaluate = 4,
            Warning = 5,
            Enter = 6,
            Leave = 7,
            NotImplemented = 8,
            Skipped = 9,
            Execute = 10,
            Print = 11,
            InStack = 12,
            SqlError = 13,
            CursorFetch = 14,
            UsingCsharpCode = 15,
        }

    }
}
