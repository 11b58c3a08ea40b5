/*
 * Provides the static factory and extension-method vocabulary for building query object trees:
 * constants, columns, raw fragments, conditions, arithmetic, engine functions, joins, CASE
 * builders and company filters. Each method only allocates a node and wires its operands together;
 * nothing here produces SQL text. The right-hand operand of every comparison and arithmetic helper
 * passes through constant, so a plain value becomes a Variant-typed constant while an existing
 * scalar is used as is. The two-operand and/or treat null and the shared
 * trueCondition/falseCondition instances as neutral, which lets callers fold optional filters
 * starting from null.
 */
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	public static class Yaql
	{
		/// <summary>
		/// The node comes from YaqlConstant&lt;byte[]&gt;.EmptyBinaryMask once, and this field
		/// hands that same node to every caller.
		/// </summary>
		public static readonly YaqlScalar emptyBinaryMask		= YaqlConstant<byte[]>.EmptyBinaryMask;

		/// <summary>
		/// Each of these constants is built once with SqlDbType.Variant and is shared by every
		/// query that references it.
		/// </summary>
		public static readonly YaqlScalar one			= new YaqlConstant<int>(1, SqlDbType.Variant);
		public static readonly YaqlScalar zero			= new YaqlConstant<int>(0, SqlDbType.Variant);
		public static readonly YaqlScalar emptyString	= new YaqlConstant<string>(string.Empty, SqlDbType.Variant);
		public static readonly YaqlScalar likeWildcard	= new YaqlConstant<string>("%", SqlDbType.Variant);
		public static readonly YaqlScalar @null		= new YaqlConstant<object>(null, SqlDbType.Variant);
		public static readonly YaqlScalar @false		= new YaqlConstant<bool>(false, SqlDbType.Variant);
		public static readonly YaqlScalar @true		= new YaqlConstant<bool>(true, SqlDbType.Variant);

		// some awful condition equivalent to true.
		public static readonly YaqlCondition trueCondition	= Yaql.constant(1, SqlDbType.Variant).gt(0);
		
		// some awful condition equivalent to false.
		public static readonly YaqlCondition falseCondition = Yaql.constant(1, SqlDbType.Variant).gt(1);

		/// <summary>
		/// Each call returns a new node; only utcnow sets Utc.
		/// </summary>
		public static YaqlScalar now()		{ return new YaqlDatetimeNow();				}
		public static YaqlScalar utcnow()	{ return new YaqlDatetimeNow() { Utc = true };	}
		public static YaqlScalar newUuid()	{ return new YaqlNewGuid();					}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static YaqlScalar constant<T>(T value, SqlDbType type = SqlDbType.Variant)		
		{ 
			// If value already is a YaqlScalar (a column, function or subquery), it is returned
			// unchanged and type is ignored, so x.eq(Yaql.column("b")) compares two columns
			// instead of wrapping the column as a constant. Any other value, null included, is
			// wrapped in a new constant of the given type.
			return (value as YaqlScalar) ?? new YaqlConstant<T>(value, type);
		}

		public static YaqlScalar raw(string value)
		{
			return new YaqlRawScalar(value);
		}

		public static YaqlCondition rawCondition(string value)
		{
			return new YaqlRawCondition(value);
		}

		public static YaqlColumn column<T>(string tableAlias = null)
		{
			// The column name is T's own name; with no alias given and T nested, the enclosing
			// type's name becomes the alias, e.g. nested type Order.Amount gives column Amount
			// with alias Order. A top-level T with no alias keeps alias null.
			Type t = typeof(T);
			if (tableAlias == null && t.DeclaringType != null)
				tableAlias = t.DeclaringType.Name;
			return new YaqlColumn(t.Name, tableAlias);
		}
		public static YaqlColumn column(string name, string tableAlias = null)
		{
			// Splitting happens only without an explicit alias and only at the first dot past
			// position 0: "t.c" gives alias t and name c, "a.b.c" gives alias a and name b.c,
			// while ".c" and "c" stay whole with no alias.
			if (tableAlias == null)
			{
				var dotindex = name.IndexOf('.');
				if (dotindex > 0)
				{
					tableAlias = name.Substring(0, dotindex);
					name = name.Substring(dotindex + 1);
				}
			}
			return new YaqlColumn(name, tableAlias);
		}
		

		public static YaqlScalar required(string name)
		{
			return new YaqlRequired(name);
		}

		public static YaqlScalar columnWildCard(string tableAlias = null)
		{
			return YaqlColumn.Wildcard(tableAlias);
		}
		
		/// <summary>
		/// The table gets no alias and the column goes through column(string), so a dotted column
		/// name is split into alias and name; where may be null.
		/// </summary>
		public static YaqlScalar selectScalar(string column, string table, YaqlCondition where = null)
		{
			return new YaqlScalarQuery(new YaqlSchemaTable(table, null), null)
			{
				Condition = where,
				Column = new YaqlScalarAlilased(Yaql.column(column), null)
			};
		}

		/// <summary>
		/// Same shape as selectScalar, but yields a YaqlVectorQuery, which selects one column and
		/// can be passed to isIn or isNotIn.
		/// </summary>
		public static YaqlVectorQuery selectVector(string column, string table, YaqlCondition where = null)
		{
			return new YaqlVectorQuery(new YaqlSchemaTable(table, null))
			{
				Column = new YaqlScalarAlilased(Yaql.column(column), null),
				Condition = where
			};
		}

		public static YaqlCondition and(this YaqlCondition op1, YaqlCondition op2)
		{
			// Extension methods also run on a null receiver, so null.and(c) returns c; when both
			// sides are null or trueCondition the result is the other operand, possibly null.
			if (object.ReferenceEquals(op1, trueCondition) || op1 == null) return op2;
			if (object.ReferenceEquals(op2, trueCondition) || op2 == null) return op1;
			return new ConditionOnConditions(op1, ConditionOnConditions.OpCode.And, op2);
		}
		public static YaqlCondition and(IEnumerable<YaqlCondition> conjunctions)
		{
			// The sequence is enumerated once into a list: empty gives null, one element gives
			// that element itself, and more are grouped under one And node. Unlike the two-operand
			// form, null elements and trueCondition are not removed here.
			var list = conjunctions.ToList();
			switch (list.Count)
			{
				case 0:	return null;
				case 1: return list[0];
				default: return new ConditionOnManyConditions(list, ConditionOnManyConditions.OpCode.And);
			}
		}

		public static YaqlCondition or(this YaqlCondition op1, YaqlCondition op2)
		{
			// Mirror of and: null and the exact falseCondition instance are neutral, so
			// falseCondition.or(c) returns c itself.
			if (object.ReferenceEquals(op1, falseCondition) || op1 == null) return op2;
			if (object.ReferenceEquals(op2, falseCondition) || op2 == null) return op1;
			return new ConditionOnConditions(op1, ConditionOnConditions.OpCode.Or, op2);
		}
		public static YaqlCondition or(IEnumerable<YaqlCondition> disjunctions)
		{
			// Same count rules as and(IEnumerable): 0 gives null, 1 gives the element, and more
			// are grouped under one Or node.
			var list = disjunctions.ToList();
			switch (list.Count)
			{
				case 0: return null;
				case 1: return list[0];
				default: return new ConditionOnManyConditions(list, ConditionOnManyConditions.OpCode.Or);
			}
		}

		public static YaqlCondition eq<U>(this YaqlScalar op1, U op2)	
		{
			// The comparison helpers below differ only in opcode, with gte and lte mapped to
			// NotLess and NotGreater; op2 may be a plain value or another scalar, since constant
			// passes scalars through.
			return new ConditionOnScalars(op1, ConditionOnScalars.OpCode.Equal, constant<U>(op2, SqlDbType.Variant));
		}

		public static YaqlCondition ne<U>(this YaqlScalar op1, U op2)
		{
			return new ConditionOnScalars(op1, ConditionOnScalars.OpCode.NotEqual, constant<U>(op2, SqlDbType.Variant));
		}

		public static YaqlCondition gt<U>(this YaqlScalar op1, U op2)
		{
			return new ConditionOnScalars(op1, ConditionOnScalars.OpCode.Greater, constant<U>(op2, SqlDbType.Variant));
		}

		public static YaqlCondition lt<U>(this YaqlScalar op1, U op2)
		{
			return new ConditionOnScalars(op1, ConditionOnScalars.OpCode.Less, constant<U>(op2, SqlDbType.Variant));
		}

		public static YaqlCondition gte<U>(this YaqlScalar op1, U op2)
		{
			return new ConditionOnScalars(op1, ConditionOnScalars.OpCode.NotLess, constant<U>(op2, SqlDbType.Variant));
		}

		public static YaqlCondition lte<U>(this YaqlScalar op1, U op2)
		{
			return new ConditionOnScalars(op1, ConditionOnScalars.OpCode.NotGreater, constant<U>(op2, SqlDbType.Variant));
		}

		public static YaqlCondition like<U>(this YaqlScalar op1, U op2)
		{
			return new ConditionOnScalars(op1, ConditionOnScalars.OpCode.Like, constant<U>(op2, SqlDbType.Variant));
		}

		public static YaqlCondition notLike<U>(this YaqlScalar op1, U op2)
		{
			return new ConditionOnScalars(op1, ConditionOnScalars.OpCode.NotLike, constant<U>(op2, SqlDbType.Variant));
		}

		public static YaqlCondition isIn<T>(this YaqlScalar op1, IEnumerable<T> op2)
		{
			// The last argument selects the form: false builds IN, true builds NOT IN.
			return new ConditionVectorScalar<T>(op1, op2, false);
		}

		public static YaqlCondition isNotIn<T>(this YaqlScalar op1, IEnumerable<T> op2)
		{
			return new ConditionVectorScalar<T>(op1, op2, true);
		}
		public static YaqlCondition isInRequired<T>(this YaqlScalar op1, string paramName)
		{
			return new ConditionScalarInRequiredVector<T>(op1, paramName);
		}
		/// <summary>
		/// These overloads take a subquery whose single column supplies the set instead of
		/// in-memory values.
		/// </summary>
		public static YaqlCondition isIn(this YaqlScalar op1, YaqlVectorQuery table)
		{
			return new ConditionScalarInVectorQuery(op1, table);
		}
		public static YaqlCondition isNotIn(this YaqlScalar op1, YaqlVectorQuery table)
		{
			return new ConditionScalarNotInVectorQuery(op1, table);
		}

		public static YaqlCondition exists(YaqlTable main, YaqlCondition where = null)
		{
			// where may be null.
			return new YaqlExistsQuery(main, null)
			{
				Condition = where
			};
		}

		public static YaqlCondition conditionForJoinOnIndex(TableHeader th, TableIndex pk, string primaryTableAlias, string joinedTableAlias)
		{
			return new ConditionOnIndex(th, pk, primaryTableAlias, joinedTableAlias, true);
		}
		/// <summary>
		/// The four join overloads differ only in how the table is named, by the given string or by
		/// the name of the type argument IBqlTable, and in whether an alias is set; INNER is the
		/// default join type.
		/// </summary>
		public static YaqlJoin join(string tableName, string alias, YaqlCondition on, YaqlJoinType type = YaqlJoinType.INNER)
		{
			return new YaqlJoinCommon(new YaqlSchemaTable(tableName, alias))
			{
				Condition = on,
				Join = type
			};
		}
		public static YaqlJoin join<IBqlTable>(string alias, YaqlCondition on, YaqlJoinType type = YaqlJoinType.INNER) where IBqlTable : class
		{
			return new YaqlJoinCommon(new YaqlSchemaTable(typeof(IBqlTable).Name, alias))
			{
				Condition = on,
				Join = type
			};
		}
		public static YaqlJoin join(string tableName, YaqlCondition on, YaqlJoinType type = YaqlJoinType.INNER)
		{
			return new YaqlJoinCommon(new YaqlSchemaTable(tableName, null))
			{
				Condition = on,
				Join = type
			};
		}

		public static YaqlJoin join<IBqlTable>(YaqlCondition on, YaqlJoinType type = YaqlJoinType.INNER) where IBqlTable : class
		{
			return new YaqlJoinCommon(new YaqlSchemaTable(typeof(IBqlTable).Name, null))
			{
				Condition = on,
				Join = type
			};
		}

		public static YaqlCaseMultiCondition.Builder caseWhen<U>(YaqlCondition condition, U scalar)
		{
			// Starts a multi-condition CASE with its first WHEN/THEN pair; further pairs are added
			// on the returned builder.
			return new YaqlCaseMultiCondition.Builder().whenThen(condition, scalar);
		}

		public static YaqlCaseSwitch.Builder caseWhen(YaqlScalar scalarSwitch)
		{
			return new YaqlCaseSwitch.Builder(scalarSwitch);
		}

		public static YaqlScalar add<U>(this YaqlScalar op1, U op2)
		{
			// Arithmetic and bitwise helpers wrap op2 like the comparisons do: x.add(1) adds a
			// Variant constant 1, while x.add(y) adds scalar y as it is.
			return new YaqlBinaryOp(op1, YaqlBinaryOp.OpCode.Plus, constant<U>(op2, SqlDbType.Variant));
		}
		public static YaqlScalar sub<U>(this YaqlScalar op1, U op2)
		{
			return new YaqlBinaryOp(op1, YaqlBinaryOp.OpCode.Minus, constant<U>(op2, SqlDbType.Variant));
		}
		public static YaqlScalar div<U>(this YaqlScalar op1, U op2)
		{
			return new YaqlBinaryOp(op1, YaqlBinaryOp.OpCode.Divide, constant<U>(op2, SqlDbType.Variant));
		}
		public static YaqlScalar mul<U>(this YaqlScalar op1, U op2)
		{
			return new YaqlBinaryOp(op1, YaqlBinaryOp.OpCode.Multiply, constant<U>(op2, SqlDbType.Variant));
		}
		public static YaqlScalar mod<U>(this YaqlScalar op1, U op2)
		{
			return new YaqlBinaryOp(op1, YaqlBinaryOp.OpCode.Modulus, constant<U>(op2, SqlDbType.Variant));
		}
		public static YaqlScalar bitwiseOr<U>(this YaqlScalar op1, U op2)
		{
			return new YaqlBinaryOp(op1, YaqlBinaryOp.OpCode.BitwiseOr, constant<U>(op2, SqlDbType.Variant));
		}
		public static YaqlScalar bitwiseAnd<U>(this YaqlScalar op1, U op2)
		{
			return new YaqlBinaryOp(op1, YaqlBinaryOp.OpCode.BitwiseAnd, constant<U>(op2, SqlDbType.Variant));
		}
		public static YaqlScalar neg(this YaqlScalar op1)
		{
			return new YaqlNegativeOp(op1);
		}

		public static YaqlOrder orderBy(YaqlScalar scalar, bool desc = false)
		{
			return new YaqlOrder(scalar, desc);
		}

		internal static YaqlScalar[] prepend(this YaqlScalar[] a0, YaqlScalar item)
		{
			// Builds a new array one element longer with item first and leaves a0 unchanged; e.g.
			// prepend([b, c], a) gives [a, b, c], and an empty a0 gives [a].
			var array = new YaqlScalar[a0.Length + 1];
			array[0] = item;
			if (a0.Length > 0) Array.Copy(a0, 0, array, 1, a0.Length);
			return array;
		}

		//Engine functions
		public static YaqlScalar concat(this YaqlScalar p1, params YaqlScalar[] ops)
		{
			// p1 goes before ops, so p1.concat(q, r) passes [p1, q, r] to the Concat function.
			return new YaqlScalarFunction(SqlFunction.Concat, ops.prepend(p1));
		}
		public static YaqlScalar concat(YaqlScalar[] ops)
		{
			return new YaqlScalarFunction(SqlFunction.Concat, ops);
		}
		public static YaqlScalar greatest(params YaqlScalar[] ops)
		{
			return new YaqlScalarFunction(SqlFunction.Greatest, ops);
		}
		public static YaqlScalar coalesce(params YaqlScalar[] ops)
		{
			return new YaqlScalarFunction(SqlFunction.Coalesce, ops);
		}
		public static YaqlScalar replace(params YaqlScalar[] ops)
		{
			return new YaqlScalarFunction(SqlFunction.Replace, ops);
		}
		public static YaqlScalar substring(params YaqlScalar[] ops)
		{
			return new YaqlScalarFunction(SqlFunction.Substring, ops);
		}
		public static YaqlScalar len(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.StrLength, op1);
		}
		public static YaqlScalar charFn(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Char, op1);
		}
		public static YaqlScalar ltrim(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.LTrim, op1);
		}
		public static YaqlScalar rtrim(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.RTrim, op1);
		}
		public static YaqlScalar ceiling(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Ceil, op1);
		}
		public static YaqlScalar round(YaqlScalar op1, YaqlScalar op2)
		{
			return new YaqlScalarFunction(SqlFunction.Round, op1, op2);
		}
		public static YaqlScalar replicate(YaqlScalar op1, YaqlScalar op2)
		{
			return new YaqlScalarFunction(SqlFunction.Repeat, op1, op2);
		}
		public static YaqlScalar floor(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Floor, op1);
		}
		public static YaqlScalar abs(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Abs, op1);
		}
		public static YaqlScalar count(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Count, op1);
		}
		public static YaqlScalar min(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Min, op1);
		}
		public static YaqlScalar max(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Max, op1);
		}
		public static YaqlScalar sum(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Sum, op1);
		}
		public static YaqlScalar upper(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.UpperCase, op1);
		}
		public static YaqlScalar lower(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.LowerCase, op1);
		}
		public static YaqlScalar datalength(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.DataLength, op1);
		}
		public static YaqlScalar nullIf(YaqlScalar op1, YaqlScalar op2)
		{
			return new YaqlScalarFunction(SqlFunction.NullIf, op1, op2);
		}
		public static YaqlScalar left(YaqlScalar op1, YaqlScalar op2)
		{
			return new YaqlScalarFunction(SqlFunction.Left, op1, op2);
		}
		public static YaqlScalar right(YaqlScalar op1, YaqlScalar op2)
		{
			return new YaqlScalarFunction(SqlFunction.Right, op1, op2);
		}
		public static YaqlScalar md5(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Md5, op1);
		}
		public static YaqlScalar md5Generic(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Md5Generic, op1);
		}
		public static YaqlScalar crc32(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Crc32, op1);
		}
		public static YaqlScalar cstr(YaqlScalar op1, bool? forceUnicode = null)
		{
			// forceUnicode is stored on the function node; null leaves it unset.
			return new YaqlScalarFunction(SqlFunction.CStr, op1)
				{
					ResultIsUnicode = forceUnicode
				};
		}
		public static YaqlScalar hex(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.Hex, op1);
		}
		public static YaqlScalar identCurrent(YaqlScalar op1)
		{
			return new YaqlScalarFunction(SqlFunction.IdentCurrent, op1);
		}
		public static YaqlScalar identReseed(YaqlScalar op1, YaqlScalar op2)
		{
			return new YaqlScalarFunction(SqlFunction.IdentReseed, op1, op2);
		}
		public static YaqlScalar isNullFunction(YaqlScalar op1, YaqlScalar op2)
		{
			return new YaqlScalarFunction(SqlFunction.IsNull, op1, op2);
		}
		public static YaqlScalar dateAdd(YaqlScalar op1, YaqlScalar op2, SqlDateInterval interval)
		{
			return new YaqlDateAdd(op1, op2, interval);
		}
		public static YaqlScalar datePart(SqlDateInterval interval, YaqlScalar op1)
		{
			// Only Hour, Minute, Day, Month and Year map to a function; any other interval throws
			// NotImplementedException as soon as the expression is built, before any SQL is
			// generated.
			switch (interval)
			{
				case SqlDateInterval.Hour:
					return new YaqlScalarFunction(SqlFunction.DatePartHour, op1);
				case SqlDateInterval.Minute:
					return new YaqlScalarFunction(SqlFunction.DatePartMinute, op1);
				case SqlDateInterval.Day:
					return new YaqlScalarFunction(SqlFunction.DatePartDay, op1);
				case SqlDateInterval.Month:
					return new YaqlScalarFunction(SqlFunction.DatePartMonth, op1);
				case SqlDateInterval.Year:
					// Year is mapped to the year function.
					return new YaqlScalarFunction(SqlFunction.DatePartYear, op1);
				default:
					throw new NotImplementedException("DatePart for INTERVAL " + interval.ToString());
			}
		}

		public static YaqlCondition isNull(this YaqlScalar scalar)
		{
			return new ConditionOnScalar(scalar, ConditionOnScalar.OpCode.IsNull);
		}
		public static YaqlCondition isNotNull(this YaqlScalar scalar)
		{
			return new ConditionOnScalar(scalar, ConditionOnScalar.OpCode.IsNotNull);
		}

		public static YaqlCondition parethesis(YaqlCondition condition)
		{
			return new ConditionInParenthesis(condition);
		}

		public static YaqlScalar parethesisScalar(YaqlScalar scalar)
		{
			return new ScalarInParenthesis(scalar);
		}

		public static YaqlCondition not(YaqlCondition condition)
		{
			return new ConditionNot(condition);
		}

		public static YaqlScalar convert(YaqlScalar param, SqlDbType dbType, int size = 0)
		{
			return new YaqlConvertScalar(dbType, param, size);
		}

		public static YaqlConditionCompanyMask companyIdEq(int cid, bool hasCompanyMask = false, string alias = null, bool forWrite = false)
		{
			// The cast selects the IEnumerable<int> overload; a bare null would match both the
			// List<CompanyHeader> and the IEnumerable<int> overloads.
			return companyIdEq(cid, (IEnumerable<int>)null, hasCompanyMask, alias, forWrite);
		}

		public static YaqlConditionCompanyMask companyIdEq(
			int cid,
			List<Model.CompanyHeader> allCompanies,
			bool hasCompanyMask = false,
			string alias = null,
			bool forWrite = false)
		{
			// With a company list, the parent chain of cid is computed from it; without one,
			// parents stay null, the same as the first overload.
			var parents = allCompanies == null ? null : Model.CompanyHeader.getParentsChain(cid, allCompanies);
			return companyIdEq(cid, parents, hasCompanyMask, alias, forWrite);
		}

		public static YaqlConditionCompanyMask companyIdEq(
			int cid,
			IEnumerable<int> parents,
			bool hasCompanyMask = false,
			string alias = null,
			bool forWrite = false)
		{
			// forWrite picks the rights mask stored on the condition: MASK_READWRITE when true,
			// MASK_READ otherwise.
			return new ConditionCompanyId(cid, parents, hasCompanyMask, alias)
			{
				RequestedRights = forWrite ? Model.ValrirexDb.MASK_READWRITE : Model.ValrirexDb.MASK_READ
			};
		}

		public static YaqlJoinCommon innerJoin(YaqlTable srcTable, YaqlCondition condition)
		{
			// Unlike join, this takes an already built YaqlTable, such as a subquery, and always
			// uses INNER.
			return new YaqlJoinCommon(srcTable) { Join = YaqlJoinType.INNER, Condition = condition };
		}

		public static YaqlScalar @default(string columnName)
		{
			return new YaqlDefault(columnName);
		}

		/// <summary>
		/// Sentinel default for the aliases of eq&lt;T1,T2&gt;, compared by value: leaving the
		/// argument out selects the declaring type's name, while an explicit null gives a column
		/// with no alias.
		/// </summary>
		private const string nameOfDeclaringType = "<declaring_type_name>";
		/// <summary>
		/// Creates column-to-column equality condition
		/// </summary>
		/// <typeparam name="T1">Column type</typeparam>
		/// <typeparam name="T2">Column type</typeparam>
		/// <param name="alias1">Table alias for the column of <typeparamref name="T1"/>.
		/// If missing, the name of the type declaring <typeparamref name="T1"/> is used.</param>
		/// <param name="alias2">Table alias for the column of <typeparamref name="T2"/>.
		/// If missing, the name of the type declaring <typeparamref name="T2"/> is used.</param>
		public static YaqlCondition eq<T1,T2>(string alias1 = nameOfDeclaringType, string alias2 = nameOfDeclaringType)
		{
			var type1 = typeof(T1);
			// With the default alias, T1 (and below, T2) must be a nested type, because
			// DeclaringType.Name is read.
			var type1alias = nameOfDeclaringType.Equals(alias1) ? type1.DeclaringType.Name : alias1;
			var type2 = typeof(T2);
			var type2alias = nameOfDeclaringType.Equals(alias2) ? type2.DeclaringType.Name : alias2;

			// Both columns reach eq<U> as scalars, so constant returns the second column unchanged
			// and the result compares column to column.
			return Yaql.eq(
				Yaql.column(type1.Name, type1alias), 
				Yaql.column(type2.Name, type2alias));
		}

		public static YaqlSchemaTable schemaTable(string tableName, string alias = null)
		{
			return new YaqlSchemaTable(tableName, alias);
		}
	}
}
