/*
 * Represents a column reference, optionally qualified by a table alias, or a wildcard, and renders
 * it through the scripter's column quoting. A plain string converts implicitly, with "*" becoming
 * a wildcard. Equality and hashing use only the column name, so the same name under different
 * aliases compares equal.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static System.Data.SqlDbType;
using static System.String;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

// ReSharper disable InconsistentNaming

namespace JALMEFEN.DbServices.QueryObjectModel
{
	public class YaqlColumn : YaqlScalar, YaqlArgument
	{
		public readonly string Name;
		public readonly string TableAlias; // EXAMPLE: [T1]
		public readonly bool IsWildcard;

		public YaqlColumn(string name, string tableAlias = null) : this(name, tableAlias, false){ }

		protected YaqlColumn(string name, string tableAlias, bool wildcard)
		{
			Name = name;
			TableAlias = tableAlias;
			IsWildcard = wildcard;
		}

		/// <summary>
		/// Wildcards carry a null Name; ToSql emits a bare * for them, prefixed by the quoted alias
		/// when one applies.
		/// </summary>
		public static YaqlColumn Wildcard(string alias = null)
			=> new YaqlColumn(null, alias, true);

		public static implicit operator YaqlColumn(string colName)
			=> colName == "*" ? Wildcard() : new YaqlColumn(colName);


		public string ToSql(CommandScripter sql, SqlGenerationOptions options = null)
		{
			// The alias is dropped when it is null or empty, or when the options set IgnoreAlias.
			bool useAlias = !IsNullOrEmpty(TableAlias) && (options == null || !options.IgnoreAlias);
			string name = IsWildcard ? "*" : sql.quoteColumn(Name);
			return useAlias ? sql.quoteColumn(TableAlias) + "." + name : name;
		}

		/// <summary>
		/// Static overload for callers holding only a name and an alias. Unlike the instance method
		/// it has no wildcard case and always quotes the column name.
		/// </summary>
		public static string ToSql(CommandScripter sql, string columnName, string tableAlias = null, SqlGenerationOptions options = null)
		{
			bool useAlias = !IsNullOrEmpty(tableAlias) && (options == null || !options.IgnoreAlias);
			return useAlias ? sql.quoteColumn(tableAlias) + "." + sql.quoteColumn(columnName) : sql.quoteColumn(columnName);
		}

		public override int GetHashCode()
		{
			return Name == null ? 0 : Name.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return obj is YaqlColumn && ((YaqlColumn)obj).Name == Name;
		}

		public override string ToString()
		{
			return (TableAlias != null ? "`" + TableAlias + "`." : String.Empty) + "`" + Name + "`";
		}

		public System.TypeCode GetExpectedType()
		{
			return TypeCode.Empty;
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;
	}
}
