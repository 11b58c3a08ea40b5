/*
 * Holds literal values in a query tree: an abstract base carrying a target SqlDbType, and a
 * generic subclass that stores a typed value and renders it through the dialect scripter. A Func<>
 * value is invoked at render time, so its result is read when SQL is produced, not when the
 * constant is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static System.Data.SqlDbType;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

// ReSharper disable InconsistentNaming

namespace JALMEFEN.DbServices.QueryObjectModel
{
	abstract class YaqlConstant : YaqlScalar, YaqlArgument
	{
		public abstract string ToSql(CommandScripter scripter, SqlGenerationOptions options = null);
		public abstract System.TypeCode GetExpectedType();
		/// <summary>
		/// Defaults to Variant when no type is given. ToSql hands it to the scripter together with
		/// the value.
		/// </summary>
		internal SqlDbType SqlType { get; private set; }
		public YaqlConstant(SqlDbType dbt = Variant)
		{
			SqlType = dbt;
		}

		public void SetSqlDbType(SqlDbType dbt)
		{
			SqlType = dbt;
		}

		// EnsureScalarTypes must be implemented separatly
		public abstract YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform);

		public abstract object Value { get; }
	}

	/// <summary>
	/// Performs operations using scripter.getValueStringSqlDbType method.
	/// </summary>
	class YaqlConstant<T> : YaqlConstant
	{
		public static readonly YaqlConstant<byte[]> EmptyBinaryMask = new YaqlConstant<byte[]>(new byte[0]);
		readonly T value;
		public YaqlConstant(T val, SqlDbType dbt = Variant) : base(dbt)
		{
			value = val;
		}

		public override object Value => value;


		public override YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
		{
			// The same type returns this instance; otherwise a new constant is built with the same
			// value and the requested type, leaving this one unchanged.
			if (SqlType == dbt)
			{
				return this;
			}
			return new YaqlConstant<T>(value, dbt);
		}

		public override string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			=> Script(value, scripter, SqlType, options);

		public override TypeCode GetExpectedType()
		{
			return Type.GetTypeCode(typeof(T));
		}

		public static string Script(T value, CommandScripter sql, SqlGenerationOptions options = null)
			=> Script(value, sql, Variant, options);

		static string Script(T tValue, CommandScripter sql, SqlDbType dbt, SqlGenerationOptions options = null)
		{
			Type type = typeof (T);
			object value;
			// For T such as Func<int>, the delegate's Invoke is called reflectively with no
			// arguments and its result is scripted; any other T is scripted as stored.
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof (Func<>))
			{
				value = type.GetMethod("Invoke").Invoke(tValue, new object[0]);
				type = value?.GetType();
			}
			else
			{
				value = tValue;
			}

			// Assumes the scripter is a DialectScripter; any other CommandScripter makes this cast
			// throw.
			return ((DialectScripter)sql).getValueStringSqlDbType(value, dbt);
		}

		public override string ToString()
		{
			Type type = typeof(T);
			// A reference type holding null prints NULL; a value type always prints its value and
			// type name, e.g. 5 (Int32).
			if (type.IsValueType || value != null)
				return value + " (" + type.Name + ")";
			return "NULL";
		}
	}
}
