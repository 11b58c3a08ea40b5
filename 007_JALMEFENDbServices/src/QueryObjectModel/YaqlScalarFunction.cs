/*
 * Represents a call to a SQL function over scalar arguments. The scripter supplies the dialect's
 * function name for the function kind and argument count. A name containing '{' is treated as a
 * format template filled with the rendered arguments; otherwise the arguments are joined inside
 * parentheses. GetExpectedType derives the result type from the function kind or from its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	public class YaqlScalarFunction : YaqlScalar, YaqlArgument
	{
		public readonly YaqlScalar[] parameters;
		public readonly SqlFunction fnType;
		public bool? ResultIsUnicode; // if it is set then the function calculation need to be wrapped by scripter.collateLiteral()

		public YaqlScalarFunction(SqlFunction fnType, params YaqlScalar[] parameters)
		{
			this.parameters = parameters;
			this.fnType = fnType;
		}

		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
		{
			string fnName = scripter.getFunctionName(fnType, parameters.Length);
			// A template "{0} || {1}" with arguments a and b yields a || b, while a plain name F
			// yields F(a, b). Arguments are rendered without the caller's options.
			string fnCall = fnName.IndexOf('{') >= 0
				? string.Format(fnName, parameters.Select(p => ((YaqlArgument) p).ToSql(scripter)).Cast<object>().ToArray())
				: fnName + "(" + string.Join(", ", parameters.Select(p => ((YaqlArgument) p).ToSql(scripter))) + ")";

			if (ResultIsUnicode.HasValue)
			{
				fnCall = scripter.collateLiteral(fnCall, ResultIsUnicode.Value);
			}
			return fnCall;
		}


		public TypeCode GetExpectedType()
		{
			switch (fnType)
			{
				case SqlFunction.Repeat:
				case SqlFunction.Concat:
				case SqlFunction.Replace:
				case SqlFunction.Substring:
				case SqlFunction.LTrim:
				case SqlFunction.RTrim:
				case SqlFunction.UpperCase:
				case SqlFunction.LowerCase:
				case SqlFunction.Left:
				case SqlFunction.Right:
					return TypeCode.String;
				case SqlFunction.Md5:
					return TypeCode.Byte;
				case SqlFunction.Md5Generic:
					return TypeCode.String;
				case SqlFunction.Crc32:
					return TypeCode.Int32;
				case SqlFunction.Hex:
					return TypeCode.String;
				case SqlFunction.Char:
					return TypeCode.Char;
				/* polymorphic types - extract type code from a condition parameter */
				case SqlFunction.Greatest:
				case SqlFunction.Coalesce:
					return getTypeCodeFromParameters();
				case SqlFunction.Ceil:
				case SqlFunction.Round:
				case SqlFunction.Floor:
				case SqlFunction.Abs:
					// Passing 0 limits the search to the first parameter, since
					// getTypeCodeFromParameters turns it into a single iteration.
					return getTypeCodeFromParameters(0);
				case SqlFunction.Max:
				case SqlFunction.Sum:
				case SqlFunction.Min:
					return getTypeCodeFromParameters(0);
				case SqlFunction.DataLength:
				case SqlFunction.StrLength:
				case SqlFunction.Count:
					return TypeCode.Int64;
				case SqlFunction.NullIf:
				case SqlFunction.IsNull:
					return getTypeCodeFromParameters();
				case SqlFunction.BinaryMaskTest:
					return TypeCode.Boolean;
			}
			// Function kinds not listed in the switch yield Empty.
			return TypeCode.Empty;
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> columns, SqlDbType dbt, DbmsPlatform pointPlatform)
		{
			// Only PostgreSQL rebuilds the function, with each parameter retyped toward dbt.
			if (pointPlatform != PostgreSql)
			{
				return this;
			}
			return new YaqlScalarFunction(fnType,
				parameters.Select(p => p.EnsureScalarTypes(columns, dbt, pointPlatform)).ToArray());
		}

		TypeCode getTypeCodeFromParameters(int limit = int.MaxValue)
		{
			// The limit acts as an index, not a count. With 3 parameters and limit 0, limit
			// becomes 1 and only parameters[0] is checked; the default int.MaxValue scans all
			// three. The first non-Empty type wins, otherwise the result is Empty.
			limit = limit < parameters.Length ? limit + 1 : parameters.Length;
			for (int i = 0; i < limit; i++)
			{
				TypeCode tc = parameters[i].GetExpectedType();
				if (tc != TypeCode.Empty)
				{
					return tc;
				}
			}
			return TypeCode.Empty;
		}
	}
}
