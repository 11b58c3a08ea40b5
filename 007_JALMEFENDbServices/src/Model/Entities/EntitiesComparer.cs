using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Diagnostics
#if NETFRAMEWORK
				.CodeAnalysis;
#else
				.Contracts;
#endif
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Model.Entities
{
	public static class EntitiesComparer
	{
		private readonly static Dictionary<string, int> specialColumns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
			{{"CompanyID", CompanyColumnMask}, {"DatabaseRecordStatus", DatabaseRecordStatus}};

		/// <summary>The result of comparison between <paramref name="asIs" /> and <paramref name="toBe" /> objects </summary>
		[Flags]
		public enum Result
		{
			/// <summary>The objects are equal in semantics. </summary>
			Equals,

			/// <summary>Object <paramref name="toBe" /> is missing in <paramref name="asIs" />. </summary>
			TableDoesNotExist,

			/// <summary>The number of columns in <paramref name="asIs" /> is less than in <paramref name="toBe" />. </summary>
			TableHasLessColumns,

			/// <summary>Column from table <paramref name="toBe" /> has another position in <paramref name="asIs" />. </summary>
			ColumnOnWrongPlace = 1 << 2,

			/// <summary>The nullability constraint of the column in <paramref name="asIs" /> differs from that of the column in <paramref name="toBe" />. </summary>
			ColumnOfWrongNullability = 1 << 3,

			/// <summary>The type of the column in <paramref name="asIs" /> differs from that of the column in <paramref name="toBe" />. </summary>
			ColumnOfWrongType = 1 << 4,

			/// <summary>The column in <paramref name="asIs" /> has special User Defined Type MICROSOFT.SQLSERVER.TYPES.SQLDATETIME</summary>
			ColumnOfWrongTypeForSmallDateTime = 1 << 5,

			/// <summary>The column's size/precision/scale of the column in <paramref name="asIs" /> is less than that of the column in <paramref name="toBe" />. </summary>
			ColumnOfWrongSize = 1 << 6,

			/// <summary>The number of non-custom columns in <paramref name="asIs" /> is less than in <paramref name="toBe" />. </summary>
			TableHasLessNonCustomColumns = 1 << 7,

			/// <summary>The number of non-custom columns in <paramref name="asIs" /> is greater than in <paramref name="toBe" />. </summary>
			TableHasMoreNonCustomColumns = 1 << 8,

			/// <summary>The column in <paramref name="asIs" /> has another default constraint than that of the column in <paramref name="toBe" />. </summary>
			ColumnOfWrondDefault = 1 << 9,

			/// <summary>The mask for column structure differences </summary>
			MaskForColumnsStructure = TableDoesNotExist | TableHasLessColumns | ColumnOnWrongPlace | ColumnOfWrongNullability | ColumnOfWrongType | ColumnOfWrongSize | TableHasLessNonCustomColumns | TableHasMoreNonCustomColumns | ColumnOfWrondDefault,

			/// <summary>Object <paramref name="toBe" /> is missing in <paramref name="asIs" />. </summary>
			IndexMissing = 1 << 10,

			/// <summary>The number of columns in the index/primary key of <paramref name="asIs" /> is less than in that of <paramref name="toBe" />. </summary>
			IndexSizesDiffer = 1 << 11,

			/// <summary>A column in the index/primary key of <paramref name="asIs" /> differs from that of the one in <paramref name="toBe" />. </summary>
			IndexColumnsDiffer = 1 << 12,

			/// <summary>The index of <paramref name="asIs" /> differs in Alternative Name and Company ID from corresponding index in <paramref name="toBe" />. </summary>
			IndexMatchedByAltname = 1 << 13,

			/// <summary>Foreign key <paramref name="toBe" /> is missing in <paramref name="asIs" />. </summary>
			ForeignKeyMissing = 1 << 15,

			/// <summary>The number of columns in the foreign key of <paramref name="asIs" /> differs from that of the one in <paramref name="toBe" />. </summary>
			ForeignKeySizesDiffer = 1 << 16,

			/// <summary>A referential pair (parent key, referenced key) of the foreign key from <paramref name="asIs" /> differs from that of the one in <paramref name="toBe" />. </summary>
			ForeignKeyColumnsDiffer = 1 << 17,

			/// <summary>One of the tables has no identity column. </summary>
			OneTableHasNoIdentity = 1 << 20,

			/// <summary>The columns are used as indetity in the tables <paramref name="asIs" /> and <paramref name="toBe" />. </summary>
			IdentityColumnIsDifferent = 1 << 21,

			/// <summary>The foreign key from <paramref name="asIs" /> references another table (<paramref name="toBe" />). </summary>
			ForeignKeyReferencesOtherTable = 1 << 22,
			IsUniqueDiffer = 1 << 23,
			HasInvalidPartitions = 1 << 24,
			IndexColumnsOrderDirectionDiffer = 1 << 25,
			IndexMsSqlIncludeDiffer = 1 << 26,
			IsPkFlagDiffer = 1 << 27,

			/// <summary>Defaults differ; the same bit as <see cref="ColumnOfWrondDefault"/>. </summary>
			DefaultsDiffer = ColumnOfWrondDefault,

			/// <summary>Defaults differ only in how PostgreSQL quotes them. </summary>
			MultipleQuotedDefaultsPostgres = 1 << 28,
		}

		public static Result compareIndices(this TableIndex asIsPk, TableIndex toBePk)
		{
			if (asIsPk == null && toBePk == null)
				return Result.Equals;

			if (asIsPk == null || toBePk == null)
				return Result.IndexMissing;

			if (asIsPk.IsUnique != toBePk.IsUnique)
				return Result.IsUniqueDiffer;

			if (asIsPk.IsPrimaryKey != toBePk.IsPrimaryKey)
				return Result.IsPkFlagDiffer;

			if (!string.Equals(asIsPk.Name, toBePk.Name, StringComparison.OrdinalIgnoreCase) && IsNoteIDIndex(asIsPk) && IsNoteIDIndex(toBePk))
				return Result.IndexColumnsDiffer;

			bool nameInsteadOfCompanyIDDiffer = false;
			int tobeSpecialMask = 0;
			int asIsSpecialMask = 0;
			bool iscompareWithDataType = asIsPk.CompareWithDataType || toBePk.CompareWithDataType;

			for (int colToBeIx = 0, colAsIsIx = 0; ; )
			{
				string columnToBe = null;
				for (; colToBeIx < toBePk.Columns.Count && specialColumns.TryGetValue(columnToBe = toBePk.Columns[colToBeIx++].Name, out var maskOfSpecialColumnInTobe);)
				{
					tobeSpecialMask |= maskOfSpecialColumnInTobe;
					columnToBe = null;
				}

				string columnAsIs = null;
				for (; colAsIsIx < asIsPk.Columns.Count && specialColumns.TryGetValue(columnAsIs = asIsPk.Columns[colAsIsIx++].Name, out var maskOfSpecialColumnInAsIs);)
				{
					asIsSpecialMask |= maskOfSpecialColumnInAsIs;
					columnAsIs = null;
				}

				if (columnAsIs == null && columnToBe == null)
					break;

				if (columnAsIs == null || columnToBe == null)
					return Result.IndexSizesDiffer;

				if (!columnAsIs.Equals(columnToBe, StringComparison.OrdinalIgnoreCase))
				{
					var altCName = columnAsIs.StartsWith("Company") ? columnAsIs.Substring("Company".Length) : "Company" + columnAsIs;
					if (!columnToBe.Equals(altCName, StringComparison.OrdinalIgnoreCase))
						return Result.IndexColumnsDiffer;
					nameInsteadOfCompanyIDDiffer = true;
				}
				else
				{
					if (toBePk.Columns[colToBeIx - 1].IsDesc != asIsPk.Columns[colAsIsIx - 1].IsDesc)
					{
						return Result.IndexColumnsOrderDirectionDiffer; // such difference only affects MSSQL PK indices, but it's not checked separately
					}
					if (iscompareWithDataType && toBePk.Columns[colToBeIx - 1].DbType != asIsPk.Columns[colAsIsIx - 1].DbType)
						return Result.IndexColumnsDiffer;
				}
			}

			if (asIsSpecialMask != tobeSpecialMask)
				return Result.IndexColumnsDiffer;

			if ((asIsPk.mssqlIncludedColumns == null) ^ (toBePk.mssqlIncludedColumns == null))
				return Result.IndexMsSqlIncludeDiffer;

			if (asIsPk.mssqlIncludedColumns != null && toBePk.mssqlIncludedColumns != null)
			{
				bool theSame = asIsPk.mssqlIncludedColumns.Count == toBePk.mssqlIncludedColumns.Count;
				if (theSame)
				{
					theSame = !asIsPk.mssqlIncludedColumns.Except(toBePk.mssqlIncludedColumns, StringComparer.OrdinalIgnoreCase).Any();
				}
				if (!theSame)
					return Result.IndexMsSqlIncludeDiffer;
			}

			return nameInsteadOfCompanyIDDiffer ? Result.IndexMatchedByAltname : Result.Equals;
		}

		internal static Result compareIndices(this TableIndex asIsPk, TableIndex toBePk, SqlScripterBase scripter)
		{
			if (asIsPk == null && toBePk == null)
				return Result.Equals;

			if (asIsPk == null || toBePk == null)
				return Result.IndexMissing;

			if (asIsPk.IsUnique != toBePk.IsUnique)
				return Result.IsUniqueDiffer;

			if (asIsPk.IsPrimaryKey != toBePk.IsPrimaryKey)
				return Result.IsPkFlagDiffer;

			if (asIsPk.CompareBySqlText || toBePk.CompareBySqlText)
			{
				if (scripter.TestScriptSingleIndex(asIsPk).Equals(scripter.TestScriptSingleIndex(toBePk), StringComparison.OrdinalIgnoreCase))
					return Result.Equals;
			}
			return compareIndices(asIsPk, toBePk);
		}

		public static bool IsIndexAppropriateForFk(TableIndex index, TableForeignKey fk)
		{
			if (index.Columns.Count != fk.Columns.Count)
				return false;

			for (int i = index.Columns.Count - 1; i >= 0; i--)
				if (String.Compare(fk.Columns[i].Item1, index.Columns[i].Name, StringComparison.OrdinalIgnoreCase) != 0)
					return false;

			return true;
		}

		public static Result compareReferences(this TableForeignKey fk1, TableForeignKey fk2, bool ignoreOrder = true)
		{
			if (fk1 == null && fk2 == null)
				return Result.Equals;

			if (fk1 == null || fk2 == null)
				return Result.ForeignKeyMissing;

			if (!String.Equals(fk1.ParentTable, fk2.ParentTable, StringComparison.OrdinalIgnoreCase))
				return Result.ForeignKeyReferencesOtherTable;

			if (!String.Equals(fk1.ReferencedTable, fk2.ReferencedTable, StringComparison.OrdinalIgnoreCase))
				return Result.ForeignKeyReferencesOtherTable;

			if (fk1.Columns.Count != fk2.Columns.Count)
				return Result.ForeignKeySizesDiffer;

			if (ignoreOrder)
			{
				for (int i = 0; i < fk1.Columns.Count; i++)
				{
					// find a fit for every column
					bool found = false;
					for (int j = 0; j < fk2.Columns.Count; j++)
					{
						if (fk1.Columns[i].Item1.Equals(fk2.Columns[j].Item1, StringComparison.OrdinalIgnoreCase)
							&& fk1.Columns[i].Item2.Equals(fk2.Columns[j].Item2, StringComparison.OrdinalIgnoreCase))
						{
							found = true;
							break;
						}
					}
					if (!found)
						return Result.ForeignKeyColumnsDiffer;
				}
			}
			else
			{
				for (int i = 0; i < fk1.Columns.Count; i++)
					if (!fk1.Columns[i].Item1.Equals(fk2.Columns[i].Item1, StringComparison.OrdinalIgnoreCase) ||
					    !fk1.Columns[i].Item2.Equals(fk2.Columns[i].Item2, StringComparison.OrdinalIgnoreCase))
						return Result.ForeignKeyColumnsDiffer;
			}

			return Result.Equals;
		}

		public static Result tableEquals(this TableHeader asIs, TableHeader toBe, DialectScripter scripter, bool forDelta = false)
		{
			return tableEquals(asIs, toBe, (a, b) => a == b, scripter, forDelta);
		}

		public class IsCustomFunc
		{
			public IsCustomFunc(TableHeader toBe, bool forDelta)
			{
				ColumnIdentity = toBe.Columns.FirstOrDefault(c => c.Identity);
				HasIdentity = ColumnIdentity != null && ColumnIdentity.Name != "ID"; //ID column will be marked as identity even if it is not
				if (toBe.HasCompanyMask() || forDelta)
					IsCustomColumn = HasIdentity
										 ? new Func<TableColumn, bool>(c =>
											c.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase) ||
											c.Name.Equals("CompanyMask", StringComparison.OrdinalIgnoreCase) ||
											c.Name.Equals("Company" + ColumnIdentity.Name, StringComparison.OrdinalIgnoreCase))
										 : new Func<TableColumn, bool>(c =>
											c.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase) ||
											c.Name.Equals("CompanyMask", StringComparison.OrdinalIgnoreCase));
				else
					IsCustomColumn = c => c.Name.StartsWith("Usr", StringComparison.OrdinalIgnoreCase) &&
										  !c.Name.Equals("UsrCompanyMask", StringComparison.OrdinalIgnoreCase);
			}

			public readonly TableColumn ColumnIdentity;
			public readonly bool HasIdentity;
			public readonly Func<TableColumn, bool> IsCustomColumn;
		}

		public static Result tableEquals(this TableHeader asIs, TableHeader toBe, Func<SqlDbType, SqlDbType, bool> areDbTypesEquals, DialectScripter scripter, bool forDelta = false)
		{
			if (asIs == null)
				return Result.TableDoesNotExist;

			Result res = Result.Equals;

			IsCustomFunc asIsIsCustomFunc = new IsCustomFunc(asIs, forDelta);
			IsCustomFunc toBeIsCustomFunc = new IsCustomFunc(toBe, forDelta);

			int asIsColumnsCount = asIs.Columns.Count;
			int toBeColumnsCount = toBe.Columns.Count;

			if (asIsColumnsCount < toBeColumnsCount)
				return Result.TableHasLessColumns;

			for (int i = 0; i < toBeColumnsCount; i++)
			{
				TableColumn colToBe = toBe.Columns[i];

				TableColumn colAsIs = asIs.Columns.FirstOrDefault(col => String.Compare(col.Name, colToBe.Name, StringComparison.OrdinalIgnoreCase) == 0);
				if (colAsIs == null)
				{
					if (colToBe.Identity)
					{
						string identityName = "Company" + colToBe.Name;
						colAsIs = asIs.Columns.FirstOrDefault(col => String.Compare(col.Name, identityName, StringComparison.OrdinalIgnoreCase) == 0);
					}
					if (colAsIs == null)
						return Result.TableHasLessColumns;
				}

				// if the column is exists, we trust configuration tool and we do not check if another column exists in another place

				if (colAsIs.IsNullable != colToBe.IsNullable && colToBe.Type != SqlDbType.Timestamp && !colToBe.Name.Equals("NoteID", StringComparison.OrdinalIgnoreCase))
					res |= Result.ColumnOfWrongNullability;

				if (!areDbTypesEquals(colAsIs.Type, colToBe.Type))
				{
					// the check works via UDT value (no assembly ref), consider the case when SqlDateTime exists w/o types defined in this assembly
					bool anyIndexReferencesColumn = asIs.Indices.Any(index => index.Columns.Any(c => c.Name.Equals(colAsIs.Name, StringComparison.OrdinalIgnoreCase)));
					if (colToBe.Type == SqlDbType.SmallDateTime && colAsIs.Type == SqlDbType.Udt && !anyIndexReferencesColumn)
						res |= Result.ColumnOfWrongTypeForSmallDateTime;
					else
						res |= Result.ColumnOfWrongType;
				}

				if (colAsIs.isVariableLengthType() || colAsIs.isFixedLengthType())
				{
					if (colAsIs.Size > 0 && colAsIs.Size < colToBe.Size || colToBe.hasMaxLength() && !colAsIs.hasMaxLength())
					{
						if (!colAsIs.Name.Equals("CompanyMask", StringComparison.OrdinalIgnoreCase))
							res |= Result.ColumnOfWrongSize;
					}
				}

				if (colAsIs.usesPrecision())
				{
					if (colAsIs.Precision < colToBe.Precision ||
						colAsIs.Scale < colToBe.Scale)
					{
						res |= Result.ColumnOfWrongSize;
					}
				}

				if (scripter != null && !scripter.IsValidColumnDefault(colAsIs))
				{
					res |= Result.ColumnOfWrondDefault;
				}
			}

			var toBeNonCustomCount = toBe.Columns.Count(c => !toBeIsCustomFunc.IsCustomColumn(c));
			var asIsNonCustomCount = asIs.Columns.Count(c => !asIsIsCustomFunc.IsCustomColumn(c));
			if (asIsNonCustomCount < toBeNonCustomCount)
				res |= Result.TableHasLessNonCustomColumns;
			else if (asIsNonCustomCount > toBeNonCustomCount)
				res |= Result.TableHasMoreNonCustomColumns;

			res |= asIs.GetPrimaryKey().compareIndices(toBe.GetPrimaryKey());

			var asIsIdentityColumn = asIs.Columns.FirstOrDefault(c => c.Identity);
			var asIsHasIdentity = asIsIdentityColumn != null && !asIsIdentityColumn.Name.Equals("ID", StringComparison.OrdinalIgnoreCase); //ID column will be marked as identity even if it is not

			if (toBeIsCustomFunc.HasIdentity != asIsHasIdentity)
				res |= Result.OneTableHasNoIdentity;
			else if (asIsHasIdentity)
			{
				if (!(asIsIdentityColumn.Name.Equals(toBeIsCustomFunc.ColumnIdentity.Name, StringComparison.OrdinalIgnoreCase) || asIsIdentityColumn.Name.Equals("Company" + toBeIsCustomFunc.ColumnIdentity.Name, StringComparison.OrdinalIgnoreCase)))
					res |= Result.IdentityColumnIsDifferent;
			}

			if (scripter != null && scripter.hasInvalidPartitions(asIs))
			{
				res |= Result.HasInvalidPartitions;
			}

			return res;
		}

		private static bool IsNoteIDIndex(TableIndex index)
		{
			return index.Columns.Count == 2 && index.Columns.Any(c => c.Name == "CompanyID") && index.Columns.Any(c => c.Name == "NoteID");
		}

		private const int CompanyColumnMask = 0x0001;
		private const int DatabaseRecordStatus = 0x0000;
	}
}
