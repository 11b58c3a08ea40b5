/*
 * Models a binary arithmetic or bitwise expression over two scalar operands and renders it as
 * parenthesized infix SQL. The expected type comes from whichever operand reports one first.
 */
using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Scripting;
using static System.Data.SqlDbType;
using static JALMEFEN.DbServices.Scripting.DbmsPlatform;

// ReSharper disable InconsistentNaming

namespace JALMEFEN.DbServices.QueryObjectModel
{
	class YaqlBinaryOp : YaqlScalar, YaqlArgument
	{
		public readonly YaqlScalar Operand1;
		public readonly YaqlScalar Operand2;
		public readonly OpCode     Operation;
		public enum OpCode
		{
			Plus,
			Minus,
			Multiply,
			Divide,
			Modulus,
			BitwiseOr,
			BitwiseAnd
		}

		public YaqlBinaryOp(YaqlScalar scalar1, OpCode opCode, YaqlScalar scalar2)
		{
			Operand1 = scalar1;
			Operation = opCode;
			Operand2 = scalar2;
		}

		/// <summary>
		/// Maps each OpCode to its SQL operator symbol. A value missing from the switch, such as an
		/// integer cast to OpCode, falls through to the exception.
		/// </summary>
		public static string OpCodeToSql(OpCode code)
		{
			switch (code)
			{
				case OpCode.Plus:
					return "+";
				case OpCode.Minus:
					return "-";
				case OpCode.Divide:
					return "/";
				case OpCode.Multiply:
					return "*";
				case OpCode.Modulus:
					return "%";
				case OpCode.BitwiseAnd:
					return "&";
				case OpCode.BitwiseOr:
					return "|";
			}
			throw new InvalidOperationException("There is no string conversion for operand YaqlBinaryOp.OpCode." + code);
		}

		/// <summary>
		/// The whole expression is parenthesized so nesting keeps its grouping: Multiply over
		/// Plus(a, b) and c renders as ((a + b) * c).
		/// </summary>
		public string ToSql(CommandScripter scripter, SqlGenerationOptions options = null)
			=> $"({((YaqlArgument)Operand1).ToSql(scripter, options)} " +
			   $"{ OpCodeToSql(Operation) } " +
			   $"{((YaqlArgument)Operand2).ToSql(scripter, options)})";

		/// <summary>
		/// Operand1 wins if it reports anything other than Empty. For example, a column (Empty)
		/// plus an int constant yields Int32 from Operand2.
		/// </summary>
		public System.TypeCode GetExpectedType()
		{
			if (Operand1.GetExpectedType() != System.TypeCode.Empty)
				return Operand1.GetExpectedType();
			return Operand2.GetExpectedType();
		}

		public YaqlScalar EnsureScalarTypes(Dictionary<YaqlSchemaTable, List<TableColumn>> tableColumns, System.Data.SqlDbType dbt, DbmsPlatform pointPlatform)
			=> this;
	}
}
