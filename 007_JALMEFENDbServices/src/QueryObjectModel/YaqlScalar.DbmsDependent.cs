/*
 * Holds scalars and a condition whose SQL depends on the target dbms: company-mask operations, a
 * type conversion and a date addition. Mask operations render as a named binaryMask function
 * wrapped by quoteUdf, while the has-rights condition goes through the scripter's binaryMaskTest.
 * Conversion fills a per-type template from the scripter, and date addition goes through its
 * dateAdd. When no mask expression is given, both mask types read the CompanyMask column,
 * qualified by the referenced table. Their interface EnsureScalarTypes methods return the node
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	#region DbmsScalar
	/// <summary>
	/// A scalar that computes or tests a company mask for one company id and a rights value.
	/// </summary>
	public class YaqlCompanyMask : YaqlScalar, YaqlArgument
	{
		public enum OpCode
		{
			Add = 0,
			Set = 1,
			Sub = 2,
			Test = 3
		}

		/// <summary>
		/// The constructor always overwrites this Set initializer.
		/// </summary>
		public readonly OpCode Action = OpCode.Set;
		public readonly YaqlScalar CompanyId;
		public readonly YaqlScalar Rights;
		public readonly String ReferencedTable;

		/// <summary>
		/// Current Company Mask
		/// You should set it to a valid expression.
		/// </summary>
		private readonly YaqlScalar colMask;

		/// <summary>
		/// This constructor is private; the static factories create instances and wrap their raw
		/// arguments with Yaql.constant.
		/// </summary>
		private YaqlCompanyMask(OpCode opcode, YaqlScalar companyId, YaqlScalar rights, string refTable = null, YaqlScalar oldCompanyMask = null)
		{
			Action = opcode;
			CompanyId = companyId;
			Rights = rights;
			ReferencedTable = refTable;
			// Without an explicit mask expression, the CompanyMask column is used, qualified by
			// ReferencedTable, which may be null.
			colMask = oldCompanyMask ?? new YaqlColumn("CompanyMask", ReferencedTable);
		}

		public string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
		{
			// Each opcode maps to the function of the same name with arguments (mask, companyId,
			// rights). For example, set(5, 3, "T") renders as quoteUdf of binaryMaskSet(T's
			// CompanyMask, 5, 3), with each operand rendered by the scripter.
			if (Action == OpCode.Add) return sql.quoteUdf(String.Format("binaryMaskAdd({0}, {1}, {2})",
				colMask.ToSql(sql, options),
				CompanyId.ToSql(sql, options),
				Rights.ToSql(sql, options))); else if (Action == OpCode.Set) return sql.quoteUdf(String.Format("binaryMaskSet({0}, {1}, {2})",
				colMask.ToSql(sql, options),
				CompanyId.ToSql(sql, options),
				Rights.ToSql(sql, options))); else if (Action == OpCode.Sub) return sql.quoteUdf(String.Format("binaryMaskSub({0}, {1}, {2})",
				colMask.ToSql(sql, options),
				CompanyId.ToSql(sql, options),
				Rights.ToSql(sql, options))); else if (Action == OpCode.Test) return sql.quoteUdf(String.Format("binaryMaskTest({0}, {1}, {2})",
				colMask.ToSql(sql, options),
				CompanyId.ToSql(sql, options),
				Rights.ToSql(sql, options)));
			throw new ArgumentException("Unknown value of CompanyMask operator");
		}

		public override string ToString()
		{
			// For display only: the operands are rendered with the MS SQL generic scripter,
			// whatever the target dbms.
			var cid = CompanyId.ToSql(Points.MsSql.PointMsSqlServer.GenericScripter);
			var rights = Rights.ToSql(Points.MsSql.PointMsSqlServer.GenericScripter);
			switch (Action)
			{
				case OpCode.Add:
					return $"MaskOf({colMask}, {cid}) + {rights}";

				case OpCode.Set:
					return $"MaskOf({colMask}, {cid}) = {rights}";

				case OpCode.Sub:
					return $"MaskOf({colMask}, {cid}) - {rights}";

				case OpCode.Test:
					return $"MaskOf({colMask}, {cid}).has({rights})";
			}
			return base.ToString();
		}

		public static YaqlScalar add<T, U>(T companyId, U rights, string refTable = null)
		{
			return new YaqlCompanyMask(OpCode.Add, Yaql.constant(companyId), Yaql.constant(rights), refTable);
		}

		public static YaqlScalar set<T, U>(T companyId, U rights, string refTable = null)
		{
			return new YaqlCompanyMask(OpCode.Set, Yaql.constant(companyId), Yaql.constant(rights), refTable);
		}

		public static YaqlScalar sub<T, U>(T companyId, U rights, string refTable = null)
		{
			return new YaqlCompanyMask(OpCode.Sub, Yaql.constant(companyId), Yaql.constant(rights), refTable);
		}

		public static YaqlScalar test<T, U>(T companyId, U rights, string refTable = null)
		{
			return new YaqlCompanyMask(OpCode.Test, Yaql.constant(companyId), Yaql.constant(rights), refTable);
		}

		/// <summary>
		/// These overloads build on an existing mask expression instead of the column, so mask
		/// operations can be chained.
		/// </summary>
		public static YaqlScalar add<T, U>(YaqlScalar oldMask, T companyId, U rights, string refTable = null)
		{
			return new YaqlCompanyMask(OpCode.Add, Yaql.constant(companyId), Yaql.constant(rights), refTable, oldCompanyMask: oldMask);
		}

		public static YaqlScalar set<T, U>(YaqlScalar oldMask, T companyId, U rights, string refTable = null)
		{
			return new YaqlCompanyMask(OpCode.Set, Yaql.constant(companyId), Yaql.constant(rights), refTable, oldCompanyMask: oldMask);
		}

		public static YaqlScalar sub<T, U>(YaqlScalar oldMask, T companyId, U rights, string refTable = null)
		{
			return new YaqlCompanyMask(OpCode.Sub, Yaql.constant(companyId), Yaql.constant(rights), refTable, oldCompanyMask: oldMask);
		}

		#region YaqlScalar Members

		public TypeCode GetExpectedType()
		{
			// Always reports Int32 as the expected type, whatever the opcode.
			return TypeCode.Int32;
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, SqlDbType dbt, DbmsPlatform pointPlatform)
		{
			return this;
		}

		#endregion
	}

	/// <summary>
	/// The condition form of a rights test, taking plain integer ids. It renders through the
	/// scripter's binaryMaskTest rather than through a quoted function name.
	/// </summary>
	public class YaqlCompanyMaskHasRights : YaqlCondition, YaqlArgument
	{
		int rawCid;
		int rawRights;
		public readonly String ReferencedTable;

		/// <summary>
		/// Current Company Mask
		/// You should set it to a valid expression.
		/// </summary>
		private readonly YaqlScalar colMask;

		public YaqlCompanyMaskHasRights(int companyId, int rights, string refTable = null, YaqlScalar oldCompanyMask = null)
		{
			rawCid = companyId;
			rawRights = rights;
			ReferencedTable = refTable;
			colMask = oldCompanyMask ?? new YaqlColumn("CompanyMask", ReferencedTable);
		}

		public override string ToString()
		{
			var cid = rawCid.ToString();
			var rights = rawRights.ToString();
			return $"MaskOf({colMask}, {cid}).has({rights})";
		}

		public string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
		{
			return sql.binaryMaskTest(colMask.ToSql(sql, options), rawCid, rawRights);
		}

		#region YaqlCondition Members
		/// <see cref="T:JALMEFEN.DbServices.QueryObjectModel.YaqlCondition"/>.
		public void ValidateTableNames(JALMEFEN.DbServices.Model.Schema.IDataSchema validNames)
		{
		}

		#endregion

		public YaqlCondition EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tables, DbmsPlatform pointPlatform)
		{
			return this;
		}
	}

	public class YaqlConvertScalar : YaqlScalar, YaqlArgument
	{
		SqlDbType dbType;
		YaqlScalar param;
		/// <summary>
		/// Defaults to 0, and any negative value renders as MAX.
		/// </summary>
		int maxSize;

		public YaqlConvertScalar(SqlDbType dbType, YaqlScalar param, int size = 0)
		{
			this.dbType = dbType;
			this.param = param;
			this.maxSize = size;
		}

		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			// The dbms template receives the rendered operand as {0} and the size as {1}. For
			// example, size 50 gives "50" and size -1 gives "MAX".
			return String.Format(scripter.getConvertTemplate(dbType),
				param.ToSql(scripter, options),
				maxSize >= 0 ? maxSize.ToString(CultureInfo.InvariantCulture) : "MAX");
		}

		#region YaqlScalar Members

		public TypeCode GetExpectedType()
		{
			return DbmsTableAdapter.getTypeCodeFromDbType(dbType);
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, SqlDbType dbt, DbmsPlatform pointPlatform)
		{
			return this;
		}

		#endregion

		/// <summary>
		/// When the operand is a column whose name matches one in the list (case-insensitive), the
		/// target type becomes that column's type. SingleOrDefault throws if more than one column
		/// matches.
		/// </summary>
		public void EnsureScalarTypes(List<TableColumn> columns)
		{
			if (!(param is YaqlColumn column))
				return;

			var neededCol = columns.SingleOrDefault(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase));

			if (neededCol == null)
				return;

			dbType = neededCol.Type;
		}

		#region YaqlScalar Members
		/// <see cref="YaqlScalar.GetExpectedSqlDbType"/>
		public SqlDbType GetExpectedSqlDbType()
		{
			return dbType;
		}
		#endregion
	}

	/// <summary>
	/// Adds Count units of Interval to a date expression, using the scripter's dbms-specific
	/// dateAdd.
	/// </summary>
	public class YaqlDateAdd : YaqlScalar, YaqlArgument
	{
		YaqlScalar Date0;
		YaqlScalar Count;
		SqlDateInterval Interval;

		public YaqlDateAdd(YaqlScalar date0, YaqlScalar cnt, SqlDateInterval interval)
		{
			this.Date0 = date0;
			this.Count = cnt;
			this.Interval = interval;
		}

		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			return scripter.dateAdd(Date0.ToSql(scripter, options), Count.ToSql(scripter, options), Interval);
		}

		public TypeCode GetExpectedType()
		{
			return TypeCode.DateTime;
		}

		#region YaqlScalar Members

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, SqlDbType dbt, DbmsPlatform pointPlatform)
		{
			return this;
		}

		#endregion
	}
	#endregion
}
