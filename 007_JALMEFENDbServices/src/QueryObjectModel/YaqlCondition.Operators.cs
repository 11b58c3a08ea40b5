/*
 * Defines the condition nodes of the query object model, and each one renders itself to
 * dbms-specific SQL through a CommandScripter and optional SqlGenerationOptions. Composite AND/OR
 * nodes pass rendering, table-name validation and type coercion down to their child conditions.
 * Leaf nodes compare two scalars, join two aliases on an index's columns, test a scalar against a
 * subquery or a value list, or emit raw text. EnsureScalarTypes returns either the same node or a
 * rebuilt one, and among the leaves only the scalar comparison rebuilds, for PostgreSql. The
 * required-vector condition reads its values from the options at render time, so the same node can
 * render differently on each call.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// Joins any number of child conditions with one operator. During rendering each child is cast
	/// to YaqlArgument, so a child that does not implement it raises InvalidCastException.
	/// </summary>
	internal class ConditionOnManyConditions : YaqlCondition, YaqlArgument
	{
		public enum OpCode
		{
			And = 0,
			Or,
		}

		/// <summary>
		/// The constructor stores the caller's list reference itself, so later changes to that list
		/// show up in this condition.
		/// </summary>
		public readonly List<YaqlCondition> Conditions;
		public readonly OpCode opCode;

		public ConditionOnManyConditions(List<YaqlCondition> ops, OpCode opCode)
		{
			this.Conditions = ops;
			this.opCode = opCode;
		}

		/// <summary>
		/// Generate dbms-dependent text 
		/// </summary>
		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			switch (opCode)
			{
				case OpCode.And:
					// Each operand is wrapped in parentheses, so nested OR conditions keep their
					// meaning inside the AND.
					return new StringBuilder().AppendJoined(Conditions, string.Empty, " AND ", op => "(" + ((YaqlArgument)op).ToSql(scripter, options) + ")").ToString();

				case OpCode.Or:
					// OR operands are not wrapped. AND binds tighter than OR in SQL, so a nested
					// AND child keeps its meaning without parentheses.
					return new StringBuilder().AppendJoined(Conditions, string.Empty, " OR ", op => ((YaqlArgument)op).ToSql(scripter, options)).ToString();

				default:
					throw new NotImplementedException();
			}
		}

		public override string ToString()
		{
			return new StringBuilder().AppendJoined(Conditions, string.Empty, opCode.ToString()).ToString();
		}

		#region YaqlCondition Members
		/// <see cref="YaqlCondition.ValidateTableNames(IDataSchema)"/>.
		public void ValidateTableNames(IDataSchema validNames)
		{
			foreach (var condition in Conditions)
				condition.ValidateTableNames(validNames);
		}

		public YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
		{
			// Builds a new composite from each child's rewritten form with the same operator, and
			// leaves this instance unchanged.
			return new ConditionOnManyConditions(Conditions.Select(c => c.EnsureScalarTypes(tables, pointPlatform)).ToList(), opCode);
		}
		#endregion
	}

	/// <summary>
	/// A join condition that matches two aliased copies of a table on every column of the given
	/// index.
	/// </summary>
	internal class ConditionOnIndex : YaqlConditionBase
	{
		public readonly String LeftTableAlias;
		public readonly String RightTableAlias;
		/// <summary>
		/// This field is writable, unlike the others, and it defaults to true in the constructor.
		/// </summary>
		public bool SkipCompanyId;
		public readonly TableIndex Index;
		public readonly TableHeader Table;

		public ConditionOnIndex(TableHeader table, TableIndex index, string leftTableAlias, string rightTableAlias, bool skipCompanyId = true)
		{
			this.Table = table;
			this.Index = index;
			this.LeftTableAlias = leftTableAlias;
			this.RightTableAlias = rightTableAlias;
			this.SkipCompanyId = skipCompanyId;
		}

		public override string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
		{
			// Both aliases are required because every column reference in the output is qualified
			// by an alias.
			if (RightTableAlias == null || LeftTableAlias == null)
			{
				throw new NullReferenceException("Aliases must be initialized to use ConditionOnIndex");
			}

			// The output cannot be written without aliases, so options that ask to ignore aliases
			// are rejected.
			if (options != null && options.IgnoreAlias)
			{
				throw new NullReferenceException("Join cannot be generated with disables aliases");
			}

			StringBuilder result = new StringBuilder();
			bool isFirst = true;
			foreach (TableIndexOnColumn col in Index.Columns)
			{
				// The CompanyID column is matched case-insensitively and dropped from the join
				// when skipping is on.
				if (SkipCompanyId && col.Name.Equals("CompanyID", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				var tableColumn = Table.getColumnByName(col.Name);

				if (isFirst)
				{
					isFirst = false;
				}
				else
				{
					result.Append(" AND ");
				}

				// In SQL, NULL = NULL is not true, so nullable columns also count two NULLs as a
				// match. For an index (CompanyID, Code, Parent) where Parent is nullable, with
				// aliases a and b, the output is a.Code = b.Code AND (a.Parent = b.Parent OR
				// a.Parent IS NULL AND b.Parent IS NULL), with each name passed through
				// quoteColumn.
				string template = (tableColumn.IsNullable
					? "({0}.{1} = {2}.{1} OR {0}.{1} IS NULL AND {2}.{1} IS NULL)"
					: "{0}.{1} = {2}.{1}");
				result.AppendFormat(
					template,
					sql.quoteColumn(LeftTableAlias),
					sql.quoteColumn(col.Name),
					sql.quoteColumn(RightTableAlias));
			}

			// isFirst is still true only when every index column was skipped.
			if (isFirst)
			{
				/* no columns left after skipping companyID - we generate constant true */
				result.Append("1 > 0");
			}


			return result.ToString();
		}
	}
	#region YaqlCondition on 1 or zero operands
	internal class ConditionOnScalars : ConditionScalarBase
	{
		/// <summary>
		/// The negated names map to the complementary operators: NotGreater renders as &lt;= and
		/// NotLess renders as &gt;=.
		/// </summary>
		public enum OpCode
		{
			Equal,
			NotEqual,
			Greater,
			NotGreater,
			Less,
			NotLess,
			Like,
			NotLike,
		}
		public readonly YaqlScalar First;
		public readonly YaqlScalar Second;
		public readonly OpCode opCode;

		public ConditionOnScalars(YaqlScalar op1, OpCode opCode, YaqlScalar op2)
		{
			this.First = op1;
			this.Second = op2;
			this.opCode = opCode;
		}

		/// <summary>
		/// Generate dbms-dependent text 
		/// </summary>
		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			switch (opCode)
			{
				case OpCode.Equal:
					return string.Format("{0} = {1}", ScalarToSql(First, scripter, options), ScalarToSql(Second, scripter, options));

				case OpCode.NotEqual:
					return string.Format("{0} <> {1}", ScalarToSql(First, scripter, options), ScalarToSql(Second, scripter, options));

				case OpCode.Greater:
					return string.Format("{0} > {1}", ScalarToSql(First, scripter, options), ScalarToSql(Second, scripter, options));

				case OpCode.NotLess:
					return string.Format("{0} >= {1}", ScalarToSql(First, scripter, options), ScalarToSql(Second, scripter, options));

				case OpCode.Less:
					return string.Format("{0} < {1}", ScalarToSql(First, scripter, options), ScalarToSql(Second, scripter, options));

				case OpCode.NotGreater:
					return string.Format("{0} <= {1}", ScalarToSql(First, scripter, options), ScalarToSql(Second, scripter, options));

				// LIKE and NOT LIKE are built by the scripter rather than by a fixed template.
				case OpCode.Like:
					return scripter.FormatLike(ScalarToSql(First, scripter, options), ScalarToSql(Second, scripter, options));

				case OpCode.NotLike:
					return scripter.FormatNotLike(ScalarToSql(First, scripter, options), ScalarToSql(Second, scripter, options));
			}
			throw new NotImplementedException();
		}

		#region Overrides of YaqlConditionBase

		/// <summary>
		/// Only applies on PostgreSql. It takes the first typed column found, in this order: First
		/// as a column, First as a function with exactly one column parameter, Second as a column,
		/// Second as such a function. Both operands then receive that column's type. For example,
		/// in Price = '10' where Price is a column, both sides are coerced to Price's SqlDbType.
		/// </summary>
		public override YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
		{
			switch (pointPlatform)
			{
				case DbmsPlatform.PostgreSql:
				{
					YaqlColumn column1 = First as YaqlColumn;
					YaqlColumn column2 = Second as YaqlColumn;
					YaqlScalarFunction function1 = First as YaqlScalarFunction;
					YaqlScalarFunction function2 = Second as YaqlScalarFunction;

					if (column1 != null)
					{
						TableColumn col = YaqlHelpers.FindColumn(tables, column1);

						// If the column is not found, the method returns immediately and does not
						// try the later cases.
						if (col == null)
							return this;

						return new ConditionOnScalars(
							First.EnsureScalarTypes(tables, col.Type, pointPlatform),
							opCode,
							Second.EnsureScalarTypes(tables, col.Type, pointPlatform));
					}

					// A function whose parameters contain two or more columns does not qualify,
					// because the Count check guarantees that Single finds exactly one.
					if (function1 != null && function1.parameters.OfType<YaqlColumn>().Count() == 1)
					{
						YaqlColumn firstColumn = function1.parameters.OfType<YaqlColumn>().Single();

						TableColumn col = YaqlHelpers.FindColumn(tables, firstColumn);

						if (col == null)
							return this;

						return new ConditionOnScalars(
							First.EnsureScalarTypes(tables, col.Type, pointPlatform),
							opCode,
							Second.EnsureScalarTypes(tables, col.Type, pointPlatform));
					}

					if (column2 != null)
					{
						TableColumn col = YaqlHelpers.FindColumn(tables, column2);

						if (col == null)
							return this;

						return new ConditionOnScalars(
							First.EnsureScalarTypes(tables, col.Type, pointPlatform),
							opCode,
							Second.EnsureScalarTypes(tables, col.Type, pointPlatform));
					}

					if (function2 != null && function2.parameters.OfType<YaqlColumn>().Count() == 1)
					{
						YaqlColumn firstColumn = function2.parameters.OfType<YaqlColumn>().Single();

						TableColumn col = YaqlHelpers.FindColumn(tables, firstColumn);

						if (col == null)
							return this;

						return new ConditionOnScalars(
							First.EnsureScalarTypes(tables, col.Type, pointPlatform),
							opCode,
							Second.EnsureScalarTypes(tables, col.Type, pointPlatform));
					}


					// Neither operand is tied to a column, so no type can be inferred.
					return this;
				}

				default:
					return this;
			}
		}

		#endregion

		public override String ToString()
		{
			return First.ToString() + " " + opCode.ToString() + " " + Second.ToString();
		}

		/// <summary>
		/// Shorthand for an equality comparison.
		/// </summary>
		public static ConditionOnScalars eq(YaqlScalar op1, YaqlScalar op2)
		{
			return new ConditionOnScalars(op1, OpCode.Equal, op2);
		}
	}

	internal abstract class ConditionScalarBase : YaqlConditionBase
	{
		/// <summary>
		/// Adds parentheses only when options exist, ParenthesisAroundQuery is false and the scalar
		/// is a YaqlQueryBase. With null options the text is returned exactly as rendered.
		/// </summary>
		protected virtual string ScalarToSql(YaqlScalar scalar, CommandScripter scripter, SqlGenerationOptions options = null)
		{
			var result = scalar.ToSql(scripter, options);
			if (options != null && !options.ParenthesisAroundQuery && scalar is YaqlQueryBase)
			{
				result = result.Insert(0, "(");
				result += ")";
			}

			return result;
		}
	}

	internal class ConditionScalarInVectorQuery : ConditionScalarBase
	{
		public readonly YaqlScalar Scalar;
		public readonly YaqlVectorQuery VectorQuery;

		public ConditionScalarInVectorQuery(YaqlScalar scalar, YaqlVectorQuery vector)
		{
			Scalar = scalar;
			VectorQuery = vector;
		}

		/// <summary>
		/// Generate dbms-dependent text 
		/// </summary>
		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			/* We must not use options with these YaqlScalars, because this arguments don't need to be parenthesized or use alias */
			return ScalarToSql(Scalar, scripter) + " IN " + VectorQuery.ToSql(scripter, options);
		}

		#region Overrides of YaqlConditionBase

		/// <see cref="YaqlCondition.ValidateTableNames(IDataSchema)"/>.
		public override void ValidateTableNames(IDataSchema validNames)
		{
			// Only the subquery's tables are validated; the left-hand scalar is not checked.
			VectorQuery.ValidateTableNames(validNames);
		}

		#endregion
	}

	internal class ConditionScalarNotInVectorQuery : ConditionScalarBase
	{
		public readonly YaqlScalar Scalar;
		public readonly YaqlVectorQuery VectorQuery;

		public ConditionScalarNotInVectorQuery(YaqlScalar scalar, YaqlVectorQuery vector)
		{
			Scalar = scalar;
			VectorQuery = vector;
		}

		/// <summary>
		/// Generate dbms-dependent text 
		/// </summary>
		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			/* We must not use options with these YaqlScalars, because this arguments don't need to be parenthesized or use alias */
			return ScalarToSql(Scalar, scripter) + " NOT IN " + VectorQuery.ToSql(scripter, options);
		}

		#region Overrides of YaqlConditionBase

		/// <see cref="YaqlCondition.ValidateTableNames(IDataSchema)"/>.
		public override void ValidateTableNames(IDataSchema validNames)
		{
			VectorQuery.ValidateTableNames(validNames);
		}

		#endregion
	}

	/// <summary>
	/// Tests a scalar against an in-memory list. Empty and single-element lists are rewritten
	/// instead of emitting a plain IN list.
	/// </summary>
	internal class ConditionVectorScalar<T> : ConditionScalarBase
	{
		public readonly YaqlScalar Scalar;
		/// <summary>
		/// This field is protected and writable so that a subclass can supply the list at render
		/// time.
		/// </summary>
		protected IEnumerable<T> Vector;
		public readonly bool NotIn;

		public ConditionVectorScalar(YaqlScalar scalar, IEnumerable<T> vector, bool negative = false)
		{
			Scalar = scalar;
			Vector = vector;
			NotIn = negative;
		}

		public override string ToString()
		{
			StringBuilder result = new StringBuilder();
			result.Append(Scalar);
			result.Append(NotIn ? " NOT IN (" : " IN (");
			result.AppendJoinedByComma(Vector);
			result.Append(")");
			return result.ToString();
		}

		/// <summary>
		/// Generate dbms-dependent text 
		/// </summary>
		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			/* We must not use options with these YaqlScalars, because this arguments don't need to be parenthesized or use alias */
			StringBuilder result = new StringBuilder();
			result.Append(ScalarToSql(Scalar, scripter));
			// opLength marks where the scalar text ends and orgLength marks where the IN prefix
			// ends. Together they let a one-element list drop that prefix afterwards.
			int opLength = result.Length;
			result.Append(NotIn ? " NOT IN (" : " IN (");
			int orgLength = result.Length;
			int n = 0;
			// The list is enumerated once. Items that implement YaqlArgument render themselves
			// with the options, and every other item is scripted as a constant.
			foreach (T val in Vector)
			{
				if (++n > 1)
				{
					result.Append(", ");
				}
				YaqlArgument asArgument = val as YaqlArgument;
				if (asArgument != null)
				{
					result.Append(asArgument.ToSql(scripter, options));
				}
				else
				{
					result.Append(YaqlConstant<T>.Script(val, scripter, options));
				}
			}
			// For scalar x and list {5}, the builder holds "x IN (5". Removing " IN (" and
			// inserting " = " gives "x = 5", or "x <> 5" for NOT IN. The list {5, 7} gives "x IN
			// (5, 7)".
			if (n == 1)
			{
				result.Remove(opLength, orgLength - opLength);
				result.Insert(opLength, NotIn ? " <> " : " = ");
			}
			else if (n == 0)
			{
				// An empty list yields a constant condition and drops the scalar entirely: false
				// for IN, and true for NOT IN, so an empty NOT IN list matches every row.
				return NotIn ? " 1 > 0 " : " 0 > 1 ";
			}
			else
			{
				result.Append(")");
			}
			return result.ToString();
		}
	}

	/// <see cref="YaqlConditionBase"/>
	internal class ConditionScalarInRequiredVector<T> : ConditionVectorScalar<T>
	{
		/// <summary>
		/// The key looked up in options.RequiredValues to get the list.
		/// </summary>
		public readonly string nameParameter;

		/// <summary>
		/// The list is null at construction and is assigned in ToSql.
		/// </summary>
		public ConditionScalarInRequiredVector(YaqlScalar scalar, string nameParameter) : base(scalar, null, false)
		{
			this.nameParameter = nameParameter;
		}

		/// <summary>
		/// Generate dbms-dependent text
		/// </summary>
		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			object rawVector;

			if (options == null
					|| options.RequiredValues == null
					|| !options.RequiredValues.TryGetValue(nameParameter, out rawVector))
			{
				// When no value is supplied, a readable placeholder is returned instead of SQL.
				return "{Required: " + nameParameter + "}";
			}

			if (!(rawVector is IEnumerable<T> typedVector))
			{
				throw new ArgumentException($"The value assigned to required {nameParameter} is not an enumerable of {typeof(T).Name}");
			}

			// Stores the supplied list on the instance before delegating, because the base
			// renderer reads Vector. The list stays assigned after the call.
			Vector = typedVector;

			return base.ToSql(scripter, options);
		}
	}
	#endregion

	/// <summary>
	/// Unknown condition in unknown dbms
	/// </summary>
	internal abstract class YaqlConditionBase : YaqlCondition, YaqlArgument
	{
		public abstract string ToSql(CommandScripter scripter, SqlGenerationOptions options = null);

		/// <see cref="YaqlCondition.ValidateTableNames(IDataSchema)"/>.
		public virtual void ValidateTableNames(IDataSchema validNames)
		{
		}

		public virtual YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
		{
			return this;
		}
	}

	/// <summary>
	/// Raw condition in unknown dbms, useful for use direct database specific functions
	/// </summary>
	internal class YaqlRawCondition : YaqlCondition, YaqlArgument
	{
		string value;

		public YaqlRawCondition(string rawSql)
		{
			string workstr = rawSql.Trim();
			// Drops a leading WHERE keyword, matched case-insensitively. Substring(6) removes the
			// five letters plus one following character, so "WHERE a = 1" becomes "a = 1".
			if (workstr.StartsWith("where", StringComparison.OrdinalIgnoreCase))
				workstr = workstr.Substring(6);

			value = workstr;
		}

		/// <summary>
		/// Returns the stored text as it is, whatever scripter or options are passed.
		/// </summary>
		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			return value;
		}

		public void ValidateTableNames(IDataSchema validNames)
		{
			/* There is no scalars to replace with affecting an error */
		}

		#region YaqlCondition Members


		public YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
		{
			return this;
		}

		#endregion
	}
}
