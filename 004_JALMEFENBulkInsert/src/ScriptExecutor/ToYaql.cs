/*
 * Translates T-SQL syntax trees parsed by ScriptDom into Yaql query-object-model values. Boolean
 * search conditions become YaqlCondition, scalar expressions become YaqlScalar, and query
 * specifications become scalar, vector, exists or table queries. ToYaqlCondition and ToYaqlScalar
 * call each other recursively, and every subquery path builds its FROM part by handing this
 * converter to SourceTables. Variable references are resolved while translating, by reading their
 * current values from the shared VmSqlState and turning them into constants; warnings go to that
 * same state. Node kinds that are not handled throw CantEvaluateNodeException carrying the
 * fragment that failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using JetBrains.Annotations;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using JALMEFEN.BulkInsert.ScriptExecutor.VmState;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using static JALMEFEN.DbServices.QueryObjectModel.Yaql;

namespace JALMEFEN.BulkInsert.ScriptExecutor
{
	/// <summary>
	/// Each instance is tied to one VmSqlState, which supplies variable values and collects
	/// warnings; the static helpers need no instance.
	/// </summary>
	public class ToYaql
	{
		/// <summary>
		/// Maps DATEADD/DATEPART interval words and their abbreviations to SqlDateInterval,
		/// ignoring case, so "DAY", "dd" and "d" all give Day. Only these keys are recognized, so
		/// an abbreviation such as "ms" or "dy" makes dateadd and datepart throw.
		/// </summary>
		private static readonly Dictionary<string, SqlDateInterval> Intervals = new Dictionary<string, SqlDateInterval>(StringComparer.OrdinalIgnoreCase)
		{
			{"Microsecond", SqlDateInterval.Microsecond},
			{"mcs", SqlDateInterval.Microsecond},

			{"Second", SqlDateInterval.Second},
			{"ss", SqlDateInterval.Second},
			{"s", SqlDateInterval.Second},

			{"Minute", SqlDateInterval.Minute},
			{"mi", SqlDateInterval.Minute},
			{"n", SqlDateInterval.Minute},

			{"Hour", SqlDateInterval.Hour},
			{"hh", SqlDateInterval.Hour},

			{"Day", SqlDateInterval.Day},
			{"d", SqlDateInterval.Day},
			{"dd", SqlDateInterval.Day},

			{"Week", SqlDateInterval.Week},
			{"wk", SqlDateInterval.Week},
			{"ww", SqlDateInterval.Week},

			{"Month", SqlDateInterval.Month},
			{"m", SqlDateInterval.Month},
			{"mm", SqlDateInterval.Month},

			{"Quarter", SqlDateInterval.Quarter},
			{"q", SqlDateInterval.Quarter},
			{"qq", SqlDateInterval.Quarter},

			{"Year", SqlDateInterval.Year},
			{"yy", SqlDateInterval.Year},
			{"yyyy", SqlDateInterval.Year}
		};

		/// <summary>
		/// Variable values are looked up here when each variable node is translated and are built
		/// into the result as constants.
		/// </summary>
		private readonly VmSqlState vmState;

		public ToYaql(VmSqlState state)
		{
			this.vmState = state;
		}

		/// <summary>
		/// Dispatches on the ScriptDom node type, converting sub-conditions recursively and
		/// comparison operands through ToYaqlScalar; any predicate kind not matched below, such as
		/// BETWEEN, reaches the default branch and throws.
		/// </summary>
		public YaqlCondition ToYaqlCondition(BooleanExpression expr)
		{
			switch (expr)
			{
				case BooleanBinaryExpression brExpr:
					switch (brExpr.BinaryExpressionType)
					{
						case BooleanBinaryExpressionType.And:
							return Yaql.@and(ToYaqlCondition(brExpr.FirstExpression), ToYaqlCondition(brExpr.SecondExpression));
						case BooleanBinaryExpressionType.Or:
							return Yaql.@or(ToYaqlCondition(brExpr.FirstExpression), ToYaqlCondition(brExpr.SecondExpression));
						default:
							throw new CantEvaluateNodeException(expr,
								"Cannot convert boolean binary expression" + brExpr.BinaryExpressionType + "expression to Yaql");
					}
				case BooleanComparisonExpression compExpr:
					switch (compExpr.ComparisonType)
					{
						case BooleanComparisonType.Equals:
							return Yaql.eq(ToYaqlScalar(compExpr.FirstExpression), ToYaqlScalar(compExpr.SecondExpression));
						// Both T-SQL spellings of inequality, <> and !=, map to the same ne
						// condition.
						case BooleanComparisonType.NotEqualToBrackets:
							return Yaql.ne(ToYaqlScalar(compExpr.FirstExpression), ToYaqlScalar(compExpr.SecondExpression));
						case BooleanComparisonType.NotEqualToExclamation:
							return Yaql.ne(ToYaqlScalar(compExpr.FirstExpression), ToYaqlScalar(compExpr.SecondExpression));
						case BooleanComparisonType.LessThan:
							return Yaql.lt(ToYaqlScalar(compExpr.FirstExpression), ToYaqlScalar(compExpr.SecondExpression));
						case BooleanComparisonType.LessThanOrEqualTo:
							return Yaql.lte(ToYaqlScalar(compExpr.FirstExpression), ToYaqlScalar(compExpr.SecondExpression));
						case BooleanComparisonType.GreaterThan:
							return Yaql.gt(ToYaqlScalar(compExpr.FirstExpression), ToYaqlScalar(compExpr.SecondExpression));
						case BooleanComparisonType.GreaterThanOrEqualTo:
							return Yaql.gte(ToYaqlScalar(compExpr.FirstExpression), ToYaqlScalar(compExpr.SecondExpression));
						// Other comparison kinds, such as !< and !>, throw.
						default:
							throw new CantEvaluateNodeException(expr,
								"Cannot convert comparison expression" + compExpr.ComparisonType + "expression to Yaql");
					}
				case BooleanIsNullExpression isNull:
					return isNull.IsNot ? Yaql.isNotNull(ToYaqlScalar(isNull.Expression)) : Yaql.isNull(ToYaqlScalar(isNull.Expression));
				case BooleanNotExpression boolNot:
					// NOT wraps the converted inner condition, and parentheses stay an explicit
					// parethesis node so the grouping carries over into Yaql.
					return @not(ToYaqlCondition(boolNot.Expression));
				case BooleanParenthesisExpression parenthesis:
					return parethesis(ToYaqlCondition(parenthesis.Expression));
				case LikePredicate lp:
					return lp.NotDefined ? Yaql.notLike(ToYaqlScalar(lp.FirstExpression), ToYaqlScalar(lp.SecondExpression))
						: Yaql.like(ToYaqlScalar(lp.FirstExpression), ToYaqlScalar(lp.SecondExpression));
				// EXISTS accepts only a plain query specification, so a UNION or parenthesized
				// query throws; only its FROM and WHERE parts are read, not its select list.
				case ExistsPredicate exists:
					var existsQuery = exists.Subquery.QueryExpression as QuerySpecification;
					if (existsQuery == null)
					{
						throw new CantEvaluateNodeException(exists.Subquery.QueryExpression,
							"Expected SubquerySpecification, but found " + exists.Subquery.QueryExpression.GetType().Name);
					}
					// FromClause is null for a subquery like EXISTS (SELECT 1), in which case
					// SourceTables receives null table references.
					var tbl = new SourceTables(this, existsQuery.FromClause?.TableReferences);
					var ret = new YaqlExistsQuery(tbl.firstTable, tbl.joins);
					if (existsQuery.WhereClause != null)
					{
						ret.Condition = ToYaqlCondition(existsQuery.WhereClause.SearchCondition);
					}
					return ret;

				// IN has two forms, a subquery or a value list; both build an isIn condition, and
				// negation is applied afterwards.
				case InPredicate ipr:
					YaqlCondition inCondition;
					if (ipr.Subquery != null)
					{
						var q = ipr.Subquery.QueryExpression as QuerySpecification;
						if (q == null)
						{
							throw new CantEvaluateNodeException(ipr.Subquery.QueryExpression,
								"Expected SubquerySpecification, but found " + ipr.Subquery.QueryExpression.GetType().Name);
						}
						var t = new SourceTables(this, q.FromClause?.TableReferences);
						var st = new YaqlVectorQuery(t.firstTable, t.joins);
						st.Distinct = q.UniqueRowFilter == UniqueRowFilter.Distinct;
						if (q.WhereClause != null)
						{
							st.Condition = ToYaqlCondition(q.WhereClause.SearchCondition);
						}
						// Only the first select element becomes the vector column; further
						// elements are not read.
						var se = q.SelectElements.First();
						switch (se)
						{
							case SelectScalarExpression sse:
								st.Column = new YaqlScalarAlilased(ToYaqlScalar(sse.Expression));
								break;
							case SelectStarExpression sstar:
								// SELECT * becomes an unqualified column wildcard.
								st.Column = new YaqlScalarAlilased(columnWildCard());
								break;
							default:
								throw new CantEvaluateNodeException(se, "Select element has a " + se.GetType().Name);
						}

						inCondition = Yaql.isIn(ToYaqlScalar(ipr.Expression), st);
					}
					else
					{
						// Each list value is converted separately; for example x IN (1, 'a', @v)
						// yields the constants 1L, "a" and the current value of @v.
						var vals = ipr.Values.Select(ToYaqlScalar).ToList();

						inCondition = Yaql.isIn(ToYaqlScalar(ipr.Expression), vals);
					}

					// NOT IN is expressed as not(isIn(...)) rather than through a separate
					// operator.
					if (ipr.NotDefined)
						inCondition = @not(inCondition);
					return inCondition;

				default:
					throw new CantEvaluateNodeException(expr, "Cannot convert " + expr.GetType().Name + " to YaqlCondition");
			}
		}

		/// <summary>
		/// Rebuilds the literal's text with at most one leading minus and converts it to T through
		/// Convert.ChangeType; for example -5 arrives as a Negative UnaryExpression over the
		/// literal "5", giving the string "-5" and, for int, the value -5. Only one unary level is
		/// unwrapped, and unary plus leaves the sign unset.
		/// </summary>
		public T NumberFromExpression<T>(ScalarExpression expr) where T : struct, IConvertible
		{
			bool sign = false;
			var desiredType = typeof(T);
			if (expr is UnaryExpression uex)
			{
				sign = uex.UnaryExpressionType == UnaryExpressionType.Negative;
				expr = uex.Expression;
			}

			var literal = expr as Literal;

			return (T)Convert.ChangeType((sign ? "-" : "") + literal.Value, desiredType);
		}


		/// <summary>
		/// Dispatches on the scalar node type and recurses into operands; any node kind not listed
		/// throws.
		/// </summary>
		public YaqlScalar ToYaqlScalar(ScalarExpression expr)
		{
			switch (expr)
			{
				// The last identifier is the column name and the one before it, if present, is its
				// qualifier; for example dbo.t.col gives column "col" qualified by "t", and "dbo"
				// is dropped. For a wildcard such as t.*, the last identifier is instead the table
				// qualifier.
				case ColumnReferenceExpression column:
					// The count is 0 when there is no MultiPartIdentifier, as for a bare *, which
					// then gives a wildcard with a null qualifier.
					var len = column.MultiPartIdentifier?.Identifiers.Count ?? 0;
					if (column.ColumnType == ColumnType.Wildcard)
					{
						var tableQualifier = len > 0 ? column.MultiPartIdentifier.Identifiers[len - 1].Value : null;
						return columnWildCard(tableQualifier);
					}

					var columnQualifier = len > 1 ? column.MultiPartIdentifier.Identifiers[len - 2].Value : null;
					return Yaql.column(column.MultiPartIdentifier.Identifiers[len - 1].Value, columnQualifier);
				case StringLiteral strl:
					return constant(strl.Value);
				case IntegerLiteral intl:
					// Integer literals are parsed as long, so values outside the int range still
					// fit.
					return constant(long.Parse(intl.Value));
				case RealLiteral realLiteral:
					// InvariantCulture makes "1.5" parse with a dot whatever the machine locale
					// is; decimal literals below take the same route and also become double.
					return constant(double.Parse(realLiteral.Value, CultureInfo.InvariantCulture));
				case NullLiteral _:
					return @null;
				case BinaryLiteral binaryLiteral:
					var hex = binaryLiteral.Value.Replace("0x", "");
					// Each pair of hex digits becomes one byte, so "0x0A1B" gives hex "0A1B",
					// length 4 and two bytes {0x0A, 0x1B}; an odd digit count is first padded
					// with a leading zero.
					if (hex.Length % 2 != 0)
						hex = "0" + hex;
					var numberChars = hex.Length;
					var bytes = new byte[numberChars / 2];
					for (var i = 0; i < numberChars; i += 2)
						bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
					return constant(bytes);
				case NumericLiteral numericLiteral:
					return constant(double.Parse(numericLiteral.Value, CultureInfo.InvariantCulture));
				case GlobalVariableExpression _:
					// Both @@global and @local variables are read from vmState.Variables by name,
					// so the generated Yaql holds their values, not references to them.
					return constant(this.vmState.Variables[((GlobalVariableExpression)expr).Name]);
				case VariableReference _:
					return constant(this.vmState.Variables[((VariableReference)expr).Name]);
				case BinaryExpression binary:
					// Both operands are converted first because their expected types decide how
					// '+' is translated.
					var op1 = ToYaqlScalar(binary.FirstExpression);
					var op2 = ToYaqlScalar(binary.SecondExpression);
					switch (binary.BinaryExpressionType)
					{
						case BinaryExpressionType.Divide:
							return Yaql.div(op1, op2);
						case BinaryExpressionType.Multiply:
							return Yaql.mul(op1, op2);
						case BinaryExpressionType.Modulo:
							return Yaql.mod(op1, op2);
						case BinaryExpressionType.Add:
							// '+' becomes concat when either side's expected type is String, as in
							// 'a' + col; otherwise it becomes numeric add and a warning is logged
							// through vmState.
							if (op1.GetExpectedType() == TypeCode.String || op2.GetExpectedType() == TypeCode.String)
								return Yaql.concat(op1, op2);
							Warning(binary, "Operator '+' treated as numeric add (beware of strings and datetimes)");
							return Yaql.add(op1, op2);
						case BinaryExpressionType.Subtract:
							// Subtraction is always translated as numeric and always logs a
							// warning.
							Warning(binary, "Operator '-' applied to operands of uncertain type (beware of datetimes)");
							return Yaql.sub(op1, op2);
						case BinaryExpressionType.BitwiseAnd:
							return Yaql.bitwiseAnd(op1, op2);
						case BinaryExpressionType.BitwiseOr:
							return Yaql.bitwiseOr(op1, op2);
						default:
							// Operators not listed, such as ^ (BitwiseXor), throw.
							throw new CantEvaluateNodeException(expr, "Binary expression with type " + binary.BinaryExpressionType);
					}
				case UnaryExpression un:
					switch (un.UnaryExpressionType)
					{
						case UnaryExpressionType.Positive:
							return ToYaqlScalar(un.Expression);
						case UnaryExpressionType.Negative:
							return Yaql.neg(ToYaqlScalar(un.Expression));
						default:
							throw new CantEvaluateNodeException(expr, "Unary expression with type " + un.UnaryExpressionType);
					}
				case FunctionCall fn:
					// Names are matched case-insensitively, and each branch converts only the
					// parameters it reads, so an extra argument to a one-argument function like
					// len is not read.
					var name = fn.FunctionName.Value;

					switch (name.ToLowerInvariant())
					{
						case "len":
							return Yaql.len(ToYaqlScalar(fn.Parameters.First()));
						case "concat":
							return Yaql.concat(fn.Parameters.Select(ToYaqlScalar).ToArray());
						case "replace":
							return Yaql.replace(fn.Parameters.Select(ToYaqlScalar).ToArray());
						case "char":
							return charFn(ToYaqlScalar(fn.Parameters.First()));
						case "rtrim":
							return rtrim(ToYaqlScalar(fn.Parameters.First()));
						case "ltrim":
							return ltrim(ToYaqlScalar(fn.Parameters.First()));
						case "ceiling":
							return ceiling(ToYaqlScalar(fn.Parameters.First()));
						case "round":
							// round passes exactly the first two arguments, value and precision.
							return round(ToYaqlScalar(fn.Parameters.First()), ToYaqlScalar(fn.Parameters.Skip(1).First()));
						case "floor":
							return floor(ToYaqlScalar(fn.Parameters.First()));
						case "abs":
							return abs(ToYaqlScalar(fn.Parameters.First()));
						case "datalength":
							return Yaql.datalength(ToYaqlScalar(fn.Parameters.First()));
						case "substring":
							return substring(fn.Parameters.Select(ToYaqlScalar).ToArray());
						case "max":
							return Yaql.max(ToYaqlScalar(fn.Parameters.First()));
						case "min":
							return Yaql.min(ToYaqlScalar(fn.Parameters.First()));
						case "sum":
							return Yaql.sum(ToYaqlScalar(fn.Parameters.First()));
						case "count":
							return Yaql.count(ToYaqlScalar(fn.Parameters.First()));
						case "replicate":
							return Yaql.replicate(ToYaqlScalar(fn.Parameters.First()), ToYaqlScalar(fn.Parameters.Skip(1).First()));
						case "isnull":
							return isNullFunction(ToYaqlScalar(fn.Parameters.First()), ToYaqlScalar(fn.Parameters.Skip(1).First()));
						case "upper":
							return Yaql.upper(ToYaqlScalar(fn.Parameters.First()));
						case "lower":
							return Yaql.lower(ToYaqlScalar(fn.Parameters.First()));
						case "getdate":
							return now();
						case "getutcdate":
							return utcnow();
						case "newid":
							return newUuid();
						// For DATEADD(interval, number, date), the interval word must come back as
						// a YaqlColumn whose Name is found in Intervals. dateAdd then takes the
						// date (third argument) before the number (second); for example
						// DATEADD(dd, 7, @d) becomes dateAdd(@d, 7, Day).
						case "dateadd":
							{
								var dateInterval = ToYaqlScalar(fn.Parameters.First()) as YaqlColumn;
								if (dateInterval == null || !Intervals.TryGetValue(dateInterval.Name, out SqlDateInterval resInterval))
								{
									throw new CantEvaluateNodeException(fn.Parameters.First(),
										"Date interval " + (dateInterval == null ? fn.Parameters[0].GetType().Name : dateInterval.Name) +
										" not recognized");
								}
								return dateAdd(ToYaqlScalar(fn.Parameters[2]), ToYaqlScalar(fn.Parameters[1]), resInterval);
							}

						// For DATEPART(interval, date), the interval is looked up the same way,
						// and datePart takes the interval first and then the converted date.
						case "datepart":
							{
								var dateInterval = ToYaqlScalar(fn.Parameters.First()) as YaqlColumn;
								if (dateInterval == null || !Intervals.TryGetValue(dateInterval.Name, out SqlDateInterval resInterval))
								{
									throw new CantEvaluateNodeException(fn.Parameters[0],
										"Date interval " + (dateInterval == null ? fn.Parameters[0].GetType().Name : dateInterval.Name) +
										" not recognized");
								}
								return datePart(resInterval, ToYaqlScalar(fn.Parameters.Skip(1).First()));
							}
						// The algorithm name must be a literal in the first argument; only MD5 is
						// handled, in any letter case, and every other name throws.
						case "hashbytes":
							var algo = (fn.Parameters[0] as Literal).Value;
							if ("md5".Equals(algo, StringComparison.OrdinalIgnoreCase))
								return md5(ToYaqlScalar(fn.Parameters[1]));
							else
								throw new CantEvaluateNodeException(expr,
									"Unknown algorithm in hasbytes: " + algo + " not implemented in Yaql");

						case "md5generic":
							return md5Generic(ToYaqlScalar(fn.Parameters[0]));
						// CHECKSUM is translated to crc32 on its first argument only.
						case "checksum":
							return crc32(ToYaqlScalar(fn.Parameters.First()));

						default:
							throw new CantEvaluateNodeException(expr, "Function " + name + " not implemented in Yaql");
					}

				// The first WHEN starts the builder through caseWhen and each later WHEN is
				// appended through whenThen, keeping source order; a missing ELSE passes null to
				// elseEnd.
				case SearchedCaseExpression sc:
					YaqlCaseMultiCondition.Builder r = null;
					foreach (var when in sc.WhenClauses)
					{
						var whenWhen = ToYaqlCondition(when.WhenExpression);
						var whenThen = ToYaqlScalar(when.ThenExpression);
						r = r == null ? caseWhen(whenWhen, whenThen) : r.whenThen(whenWhen, whenThen);
					}
					var whenElse = sc.ElseExpression == null ? null : ToYaqlScalar(sc.ElseExpression);
					return r.elseEnd(whenElse);

				case SimpleCaseExpression simpleCase:
					// The input expression is converted once to start the builder, and each WHEN
					// adds a (match value, result) pair.
					var tmp = caseWhen(ToYaqlScalar(simpleCase.InputExpression));
					foreach (var when in simpleCase.WhenClauses)
					{
						var whenWhen = ToYaqlScalar(when.WhenExpression);
						var whenThen = ToYaqlScalar(when.ThenExpression);
						tmp = tmp.whenThen(whenWhen, whenThen);
					}
					var simpleCaseElse = simpleCase.ElseExpression == null ? null : ToYaqlScalar(simpleCase.ElseExpression);
					return tmp.elseEnd(simpleCaseElse);
				// A scalar subquery must be a plain query specification; it is built by
				// ToYaqlScalarSubquery.
				case ScalarSubquery sb:
					var subQuery = sb.QueryExpression as QuerySpecification;
					if (subQuery == null)
					{
						throw new CantEvaluateNodeException(sb.QueryExpression,
							"Expected SubquerySpecification, but found " + sb.QueryExpression.GetType().Name);
					}
					return this.ToYaqlScalarSubquery(subQuery);

				case CoalesceExpression coalesce:
					return Yaql.coalesce(coalesce.Expressions.Select(ToYaqlScalar).ToArray());
				case NullIfExpression nullIf:
					return Yaql.nullIf(ToYaqlScalar(nullIf.FirstExpression), ToYaqlScalar(nullIf.SecondExpression));
				// Parentheses are kept as a parethesisScalar node so the original grouping carries
				// over.
				case ParenthesisExpression p:
					return parethesisScalar(ToYaqlScalar(p.Expression));
				// LEFT and RIGHT are separate ScriptDom node types rather than FunctionCall, so
				// they are handled here instead of in the function-name switch.
				case LeftFunctionCall left:
					return Yaql.left(ToYaqlScalar(left.Parameters[0]), ToYaqlScalar(left.Parameters[1]));
				case RightFunctionCall right:
					return Yaql.right(ToYaqlScalar(right.Parameters[0]), ToYaqlScalar(right.Parameters[1]));
				// CONVERT and CAST share commonForConvertCast; a target type that is not a
				// built-in SqlDataTypeReference, such as a user-defined type, throws.
				case ConvertCall conv:
					var param = ToYaqlScalar(conv.Parameter);
					var type = conv.DataType as SqlDataTypeReference;
					if (type == null)
					{
						throw new CantEvaluateNodeException(expr, "Cannot convert scalar into non-sql type: " + conv.DataType);
					}
					return commonForConvertCast(expr, type, param);
				case CastCall cast:
					var castParam = ToYaqlScalar(cast.Parameter);
					var castType = cast.DataType as SqlDataTypeReference;
					if (castType == null)
					{
						throw new CantEvaluateNodeException(expr, "Cannot convert scalar into non-sql type: " + cast.DataType);
					}
					return commonForConvertCast(expr, castType, castParam);
				default:
					throw new CantEvaluateNodeException(expr, "Cannot get scalar from " + expr.GetType().Name);
			}
		}

		/// <summary>
		/// The length comes from the first type parameter: "max" gives -1, a number gives that
		/// number, and a missing or unparsable parameter gives 0. For example varchar(20) gives 20,
		/// nvarchar(max) gives -1 and int gives 0.
		/// </summary>
		private static YaqlScalar commonForConvertCast(TSqlFragment expr, SqlDataTypeReference dt, YaqlScalar param)
		{
			var name = dt.SqlDataTypeOption;
			var size = dt.Parameters.FirstOrDefault();
			int length;
			if (size != null && "max".Equals(size.Value, StringComparison.OrdinalIgnoreCase))
				length = -1;
			else if (size == null || !int.TryParse(size.Value, out length))
				length = 0;

			return Yaql.convert(param, SqlDtOptionToSystemDataDbType(name, expr), length);
		}

		/// <summary>
		/// Only the listed types map to SqlDbType; others, such as Decimal, Float or Money, throw,
		/// and relatedFragment is used only to locate that error.
		/// </summary>
		public static SqlDbType SqlDtOptionToSystemDataDbType(SqlDataTypeOption name, [NotNull] TSqlFragment relatedFragment)
		{
			switch (name)
			{
				case SqlDataTypeOption.Bit:
					return SqlDbType.Bit;
				case SqlDataTypeOption.Char:
					return SqlDbType.Char;
				case SqlDataTypeOption.NChar:
					return SqlDbType.NChar;
				case SqlDataTypeOption.VarChar:
					return SqlDbType.VarChar;
				case SqlDataTypeOption.NVarChar:
					return SqlDbType.NVarChar;
				case SqlDataTypeOption.SmallInt:
					return SqlDbType.SmallInt;
				case SqlDataTypeOption.Int:
					return SqlDbType.Int;
				case SqlDataTypeOption.BigInt:
					return SqlDbType.BigInt;
				case SqlDataTypeOption.Date:
					return SqlDbType.Date;
				case SqlDataTypeOption.DateTime:
					return SqlDbType.DateTime;
				case SqlDataTypeOption.DateTime2:
					return SqlDbType.DateTime2;
				case SqlDataTypeOption.DateTimeOffset:
					return SqlDbType.DateTimeOffset;
				case SqlDataTypeOption.UniqueIdentifier:
					return SqlDbType.UniqueIdentifier;
				case SqlDataTypeOption.VarBinary:
					return SqlDbType.VarBinary;
				case SqlDataTypeOption.Binary:
					return SqlDbType.Binary;
				default:
					throw new CantEvaluateNodeException(relatedFragment,
						"Cannot figure out DbType for SqlDataTypeOption = " + name.ToString());
			}
		}

		/// <summary>
		/// Forwards to vmState, so warnings from translation collect in the shared VM state.
		/// </summary>
		public void Warning(TSqlFragment where, string message)
		{
			this.vmState.Warning(where, message);
		}

		/// <summary>
		/// Builds a single-column query from the first select element, like the IN-subquery path,
		/// but also keeps ORDER BY; DISTINCT is not read here.
		/// </summary>
		public YaqlScalarQuery ToYaqlScalarSubquery(QuerySpecification qs)
		{
			var tbl = new SourceTables(this, qs.FromClause?.TableReferences);
			var st = new YaqlScalarQuery(tbl.firstTable, tbl.joins);
			var se = qs.SelectElements.First();
			switch (se)
			{
				case SelectScalarExpression sse:
					st.Column = new YaqlScalarAlilased(ToYaqlScalar(sse.Expression));
					break;
				case SelectStarExpression sstar:
					st.Column = new YaqlScalarAlilased(columnWildCard());
					break;
				default:
					throw new CantEvaluateNodeException(se, "Select element has a " + se.GetType().Name);
			}


			if (qs.OrderByClause != null)
			{
				foreach (var ob in qs.OrderByClause.OrderByElements)
				{
					// Any order other than explicit DESC, including an unspecified one, counts as
					// ascending.
					st.OrderBy.Add(new YaqlOrderByScalar {IsAsc = ob.SortOrder != SortOrder.Descending, Scalar = ToYaqlScalar(ob.Expression)});
				}
			}


			if (qs.WhereClause != null)
			{
				st.Condition = ToYaqlCondition(qs.WhereClause.SearchCondition);
			}

			return st;
		}

		/// <summary>
		/// Joins identifier values with dots; for example the identifiers dbo and t give "dbo.t".
		/// </summary>
		public static string inlineIdentifiers(IEnumerable<Identifier> identifiers)
		{
			return string.Join(".", identifiers.Select(i => i.Value));
		}


		/// <summary>
		/// Returns only the last name part, so db.dbo.t gives "t" and the schema and database parts
		/// are dropped.
		/// </summary>
		public static string getSchemaObjectName(SchemaObjectName son)
		{
			return son.Identifiers.Last().Value;
		}

		/// <summary>
		/// Builds a full table query whose alias is qtAlias. Parenthesized query expressions are
		/// unwrapped recursively and keep the same alias, while any other non-specification, such
		/// as a UNION, throws.
		/// </summary>
		public YaqlTableQuery ToSubquery(QueryExpression qe, Identifier qtAlias = null)
		{
			var qparent = qe as QueryParenthesisExpression;
			if (qparent != null)
			{
				return this.ToSubquery(qparent.QueryExpression, qtAlias);
			}

			var q = qe as QuerySpecification;
			if (q == null)
			{
				throw new CantEvaluateNodeException(qe, "Cannot evaluate query");
			}
			var t = new SourceTables(this, q.FromClause?.TableReferences);
			var st = new YaqlTableQuery(t.firstTable, t.joins, qtAlias?.Value);
			st.Distinct = q.UniqueRowFilter == UniqueRowFilter.Distinct;
			foreach (var se in q.SelectElements)
			{
				switch (se)
				{
					case SelectScalarExpression sse:
						// The AS name of the select element, or null when it has none.
						var newName = sse.ColumnName?.Identifier?.Value;
						st.Columns.Add(new YaqlScalarAlilased(ToYaqlScalar(sse.Expression), newName));
						break;
					case SelectStarExpression sstar:
						st.Columns.Add(new YaqlScalarAlilased(columnWildCard()));
						break;
					default:
						throw new CantEvaluateNodeException(se, "Select element has a " + se.GetType().Name);
				}
			}

			if (q.WhereClause != null)
			{
				st.Condition = ToYaqlCondition(q.WhereClause.SearchCondition);
			}

			if (q.HavingClause != null)
			{
				st.HavingRestriction = ToYaqlCondition(q.HavingClause.SearchCondition);
			}

			if (q.GroupByClause != null)
			{
				// Only plain expression groupings are accepted; ROLLUP, CUBE or GROUPING SETS
				// throw.
				foreach (var se in q.GroupByClause.GroupingSpecifications)
				{
					var exprGr = se as ExpressionGroupingSpecification;
					if (exprGr == null)
						throw new CantEvaluateNodeException(se, "GroupBy spec is not an expression, but a " + se.GetType().Name);

					st.GroupBy.Add(ToYaqlScalar(exprGr.Expression));
				}
			}

			if (q.OrderByClause != null)
			{
				foreach (var ob in q.OrderByClause.OrderByElements)
				{
					// As in ToYaqlScalarSubquery, only explicit DESC makes an element descending.
					var orderBy = new YaqlOrderByScalar {IsAsc = ob.SortOrder != SortOrder.Descending, Scalar = ToYaqlScalar(ob.Expression)};
					st.OrderBy.Add(orderBy);
				}
			}

			return st;
		}
	}
}
