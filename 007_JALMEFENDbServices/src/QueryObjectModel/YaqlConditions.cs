/*
 * Supplies the condition nodes of the query object model: logic and equality between conditions,
 * scalar comparisons, parenthesised and negated conditions, and a company filter. Each node
 * renders itself with ToSql by casting its children to YaqlArgument and embedding their SQL, so a
 * tree of nodes becomes one nested SQL string. EnsureScalarTypes walks the same tree for
 * PostgreSql only and returns new nodes, in which ConditionOnScalar swaps constants for constants
 * typed after a column found by name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Text;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.MySql;
using System.Linq;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// Combines two conditions with AND, OR, = or &lt;&gt;. Every operand is wrapped in its own
	/// parentheses, so (a) AND (b) keeps the grouping of the tree whatever the operands contain.
	/// </summary>
	internal class ConditionOnConditions : YaqlCondition
	{
		public enum OpCode { And, Or, Equal, NotEqual, };

		public readonly OpCode opCode;
		public readonly YaqlCondition First, Second;

		public ConditionOnConditions(YaqlCondition op1, OpCode opCode, YaqlCondition op2)
		{
			First = op1;
			Second = op2;
			this.opCode = opCode;
		}

		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			switch (opCode)
			{
				case OpCode.Equal: return string.Format("({0}) = ({1})",
						((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter, options));
				case OpCode.NotEqual: return string.Format("({0}) <> ({1})",
						((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter, options));
				case OpCode.And: return string.Format("({0}) AND ({1})",
						((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter, options));
				case OpCode.Or: return string.Format("({0}) OR ({1})",
					((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter, options));
			}
			throw new NotImplementedException();
		}

		public override string ToString()
		{
			return First?.ToString() + " " + opCode.ToString() + " " + Second?.ToString();
		}

		public void ValidateTableNames(IDataSchema validNames)
		{
			First.ValidateTableNames(validNames);
			Second.ValidateTableNames(validNames);
		}

		public YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
		{
			if (pointPlatform != DbmsPlatform.PostgreSql)
				return this;

			// A null or empty table map gives no column types to match, so the node is returned
			// unchanged and its operands are not visited.
			if (tables?.Any() != true)
			{
				// no tables to support type inference
				return this;
			}

			return new ConditionOnConditions(First.EnsureScalarTypes(tables, pointPlatform), opCode, Second.EnsureScalarTypes(tables, pointPlatform));
		}
	}

	/// <summary>
	/// Compares one scalar with another or tests it for NULL. Third is read only by LIKE and NOT
	/// LIKE, where it is the ESCAPE operand.
	/// </summary>
	internal class ConditionOnScalar : YaqlConditionBase
	{
		public enum OpCode { Like, NotLike, Equal, NotEqual, LessThan, GreaterThan, IsNull, IsNotNull }

		public readonly OpCode opCode;
		public readonly YaqlScalar First, Second, Third;

		public ConditionOnScalar(YaqlScalar op1, OpCode opCode) : this(op1, opCode, null) { }

		public ConditionOnScalar(YaqlScalar op1, OpCode opCode, YaqlScalar Op2)
		{
			First = op1;
			Second = Op2;
			this.opCode = opCode;
		}

		public ConditionOnScalar(YaqlScalar op1, OpCode opCode, YaqlScalar Op2, YaqlScalar Op3)
		{
			First = op1;
			Second = Op2;
			this.opCode = opCode;
			Third = Op3;

		}

		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			switch (opCode)
			{
				case OpCode.Equal:
					// Second is rendered first, without options, so a constant that renders as
					// null becomes an IS NULL test, because = NULL is never true in SQL.
					var scalarSql = ((YaqlArgument)Second).ToSql(scripter);
					if(scalarSql=="null"){
						// test the null explicitly
						return string.Format("({0} IS NULL)",
							((YaqlArgument)(First)).ToSql(scripter, options), scalarSql);
					}
					return string.Format("({0} = {1})",
						((YaqlArgument)(First)).ToSql(scripter, options), scalarSql);
				case OpCode.NotEqual: return string.Format("({0} <> {1})",
						((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter, options));
				case OpCode.GreaterThan: return string.Format("({0} > {1})",
						((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter, options));
				case OpCode.LessThan: return string.Format("({0} < {1})",
						((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter, options));
				case OpCode.IsNull: return string.Format("({0} IS NULL)", ((YaqlArgument)(First)).ToSql(scripter, options));
				case OpCode.IsNotNull: return string.Format("({0} IS NOT NULL)", ((YaqlArgument)(First)).ToSql(scripter, options));
				// The output is (<a> LIKE <pattern> ESCAPE <esc>), and Third must be set because
				// it is rendered like the other operands.
				case OpCode.Like: return string.Format("({0} LIKE {1} ESCAPE {2})",
						((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter),
						((YaqlArgument)(Third)).ToSql(scripter, options));
				case OpCode.NotLike: return string.Format("({0} NOT LIKE {1} ESCAPE {2})",
						((YaqlArgument)(First)).ToSql(scripter, options), ((YaqlArgument)(Second)).ToSql(scripter, options),
						((YaqlArgument)(Third)).ToSql(scripter, options));
			}
			throw new NotImplementedException();
		}

		public override string ToString()
		{
			return First.ToString();
		}

		public override YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable,List<TableColumn>> tableColumns, DbmsPlatform pointPlatform)
		{
			if (pointPlatform != DbmsPlatform.PostgreSql)
				return this;

			if (tableColumns?.Any()!=true)
			{
				// no tables to support type inference
				return this;
			}
			// use the The First column type to narrow the type of "Second" if it is a constant, or if it is a column from a different table, with a different data type
			var firstColumn = First as YaqlColumn;
			if (firstColumn != null)
			{
				foreach (var itTable in tableColumns.Values)
				{
					foreach (var itCol in itTable)
					{
						if (itCol.Name == firstColumn.Name)
						{
							var secondConstant = Second as YaqlConstant;
							if (secondConstant != null)
							{
								// col = null becomes col IS NULL, the same rewrite that ToSql does
								// when rendering.
								if (opCode == OpCode.Equal && secondConstant.Value == null)
								{
									// test the null condition explicitly
									return new ConditionOnScalar(First, OpCode.IsNull, Yaql.@null);
								}
								if (secondConstant.Value == null)
									return new ConditionOnScalar(First, opCode, secondConstant);
								// now  must ensure  the type of  the constant to be compatible with the first case!!!
								var requiredType = JALMEFEN.DbServices.Points.Npgsql.PostgresDataType.mapDataTypeFromSqlType(itCol);
								return new ConditionOnScalar(First, opCode, Yaql.constant(secondConstant.Value, requiredType), Third);
							}
						}
					}
				}
			}
			// use the Second column type to narrow the type of "First" if it is a constant, or if it is a column from a different table, with a different data type
			var secondColum = Second as YaqlColumn;
			if (secondColum != null)
			{
				foreach (var itTable in tableColumns.Values)
				{
					foreach (var itCol in itTable)
					{
						if (itCol.Name == secondColum.Name)
						{
							var firstConstant = First as YaqlConstant;
							if (firstConstant != null)
							{
								if (opCode == OpCode.Equal && firstConstant.Value == null)
								{
									// test the null condition explicitly
									return new ConditionOnScalar(Second, OpCode.IsNull, Yaql.@null);
								}
								if (firstConstant.Value == null)
									return new ConditionOnScalar(firstConstant, opCode, Second);
								var requiredType = JALMEFEN.DbServices.Points.Npgsql.PostgresDataType.mapDataTypeFromSqlType(itCol);
								return new ConditionOnScalar(Yaql.constant(firstConstant.Value, requiredType), opCode, Second, Third);
							}
						}
					}
				}
			}

			// Reached when no operand is a column found by name whose partner is a constant.
			return this;
		}
	}

	/// <summary>
	/// Implements a condition wrapped in parentheses
	/// </summary>
	internal class ConditionInParenthesis : YaqlConditionBase
	{
		public readonly YaqlCondition First;

		public ConditionInParenthesis(YaqlCondition op1)
		{
			First = op1;
		}

		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			return "(" + ((YaqlArgument)First).ToSql(scripter, options) + ")";
		}

		public override YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
		{
			if (pointPlatform != DbmsPlatform.PostgreSql)
				return this;
			return new ConditionInParenthesis(First.EnsureScalarTypes(tables, pointPlatform));
		}
	}

	/// <summary>
	/// Implements a NOT condition;
	/// </summary>
	internal class ConditionNot : YaqlCondition
	{
		public readonly YaqlCondition First;

		public ConditionNot(YaqlCondition op1)
		{
			First = op1;
		}

		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			return string.Format("NOT ({0})", ((YaqlArgument)First).ToSql(scripter, options));
		}

		public void ValidateTableNames(IDataSchema validNames)
		{
			First.ValidateTableNames(validNames);
		}

		public YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
		{
			if (pointPlatform != DbmsPlatform.PostgreSql)
				return this;
			return new ConditionNot(First.EnsureScalarTypes(tables, pointPlatform));
		}

		public override string ToString()
		{
			return "NOT " + First.ToString();
		}
	}

	/// <summary>
	/// Condition implementation for test of parent and child companies plus company Id on the same table
	/// </summary>
	internal class ConditionCompanyId : YaqlConditionBase, YaqlConditionCompanyMask
	{
		private readonly IEnumerable<int> parentIds;
		private readonly string tableAlias;

		public int CompanyId;

		public bool CheckCompanyId { get; set; }

		public bool CheckCompanyMask { get; set; }

		public int RequestedRights { get; set; }

		/// <summary>
		/// A CompanyId of 0 switches off the direct id test. RequestedRights is not a constructor
		/// argument and stays 0 until it is set.
		/// </summary>
		public ConditionCompanyId(int companyId, IEnumerable<int> parentCompanies, bool hasCompanyMask, string tableAlias = null)
		{
			CheckCompanyId = companyId != 0;
			CheckCompanyMask = hasCompanyMask;
			CompanyId = companyId;
			parentIds = parentCompanies;
			CheckCompanyMask = hasCompanyMask;
			this.tableAlias = tableAlias;
		}

		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			// The filter starts with its opening parenthesis, so a length of 1 later means that no
			// test was added.
			StringBuilder filter = new StringBuilder("(");
			if (CheckCompanyId)
			{
				filter.Append(YaqlColumn.ToSql(scripter, "CompanyID", tableAlias, options)).Append(" = ")
					.Append(CompanyId);
			}
			if (CheckCompanyMask && parentIds != null)
			{
				// Marks where the OR and IN part starts, so that part can be cut back out if the
				// parent id list turns out to be empty.
				int orMask = filter.Length;
				if (CheckCompanyId)
					filter.Append(" OR ");
				filter.Append(YaqlColumn.ToSql(scripter, "CompanyID", tableAlias, options)).Append(" IN (");
				int insertPosition = filter.Length;
				filter.AppendJoinedByComma(parentIds);
				// With CompanyId 5 and parent ids 1 and 2 the text is (<CompanyID> = 5 OR
				// <CompanyID> IN ( followed by the joined ids and then the mask test. With no ids
				// it is cut back to (<CompanyID> = 5.
				if (filter.Length == insertPosition)
				{
					// no parent ids were added; drop the whole IN clause
					filter.Remove(orMask, filter.Length - orMask);
				}
				else
				{
					filter.Append(")");
					filter.Append(" AND ");
					filter.Append(scripter.binaryMaskTest(YaqlColumn.ToSql(scripter, "CompanyMask", tableAlias, options), CompanyId, RequestedRights));
				}
			}
			// When neither test is active the result is (1 > 0), which matches every row.
			if (filter.Length == 1)
				filter.Append("1 > 0");
			filter.Append(")");

			return filter.ToString();
		}

		public override string ToString()
		{
			// Always renders with the MySQL scripter, whatever platform the condition is later
			// used on.
			return ToSql(MySqlScripter.Instance);
		}
	}
}
