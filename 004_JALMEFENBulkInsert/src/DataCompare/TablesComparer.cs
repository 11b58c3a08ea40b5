/*
 * Produces the row commands that would turn the rows read from a source adapter (t1) into the
 * content of an in-memory table (dt2). Source rows with no dt2 match become deletes, changed rows
 * become updates or delete-plus-insert, and unmatched dt2 rows become inserts. Rows are paired by
 * primary key through an index on dt2. A reference-identity set tracks the dt2 rows not yet
 * consumed, and whatever remains at the end is inserted. An empty CompanyMask byte array marks a
 * row as deleted, and ColumnsEqual decides cell equality by column role and type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.BulkInsert.DataCompare.Commands;
using JALMEFEN.DbServices.Model.ValrirexDb;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.BulkInsert.DataCompare
{
	public class TablesComparer
	{
		public static byte[] emptyBytes = new byte[0];
		/// <summary>
		/// Used as the mask when a table has no CompanyMask column, so every row of that table
		/// counts as present.
		/// </summary>
		public static byte[] defaultMask = { 0xaa };

		private const int HeaderMismatchFlags = 0x3DF;

		/// <summary>
		/// Rows are tracked by reference, so two dt2 rows with identical contents stay separate
		/// entries in notFound.
		/// </summary>
		public class RefereceEqualsComparer : IEqualityComparer<object[]>
		{
			public bool Equals(object[] x, object[] y)
			{
				return x == y;
			}

			public int GetHashCode(object[] obj)
			{
				return obj.GetHashCode();
			}
		}

		public static List<RowCommandBase> Compare(ITableAdapter t1, YaqlCondition t1Filter, PxDataTable dt2, Point point, out int cntRows, bool[] excludeColumnByPosition = null)
		{
			var t1h = t1.Header;
			var t2h = dt2.Header;

			var differenceResult = EntitiesComparer.tableEquals(t1h, t2h, (point as PointDbmsBase)?.Scripter, true);
			// Any bit of HeaderMismatchFlags set in the header comparison result aborts the whole
			// comparison.
			if (((int)differenceResult & HeaderMismatchFlags) != 0)
				throw new InvalidOperationException($"Tables don't have matching headers, difference is: {differenceResult}");

			var index = new OnDemandIndexSet(dt2, null);
			var changes = new List<RowCommandBase>();
			// Holds every dt2 row until it is paired or emitted; the rows left over become inserts
			// at the end.
			var notFound = new HashSet<object[]>(dt2.Rows, new RefereceEqualsComparer());
			int[] t1Pk = t1.Header.GetPrimaryKey().ToColumnNumbers(t1.Header.Columns, true);
			// Maps each source key column to the dt2 column with the same name.
			int[] t2pk = t1Pk.Select(x => dt2.Header.IndexOfColumn(t1.Header.Columns[x].Name)).ToArray();
			int iMask1 = t1.Header.IndexOfColumn("CompanyMask"), iMask2 = dt2.Header.IndexOfColumn("CompanyMask");
			// Without a primary key, every dt2 row is a candidate for every source row.
			bool noIndex = t2pk.Length == 0;
			int indexOfKeyInRow = dt2.Header.Columns.FindIndex(c => c.Identity);
			cntRows = 0;
			foreach (object[] r in t1.ReadRows(t1Filter))
			{
				cntRows++;
				byte[] mask = iMask1 >= 0 ? (byte[])r[iMask1] : defaultMask;
				if (mask.Length == 0)
				{
					// Записи нет - пропускаем
					continue;
				}

				// поищем соответствующие строки по первичному ключу
				var candidates = noIndex ? dt2.Rows : index.FindRowsMatching(t2pk, r, t1Pk);
				if (candidates == null)
				{
					//Строка была удалена в dt2
					changes.Add(new CmdRowDelete(dt2.Header, t1Pk.Select(x => r[x]).ToArray(), t2pk, true));
					continue;
				}
				int rowsFound = 0;
				foreach (object[] s in candidates)
				{
					byte[] maskS = iMask2 >= 0 ? (byte[])s[iMask2] : defaultMask;
					if (maskS.Length == 0)
					{
						changes.Add(new CmdRowInsert(dt2.Header, s));
						notFound.Remove(s);
						// Строка помечена в t2 как удаленная, но надо ее вставить
						continue;
					}

					// найдена строка с такими же значениями первичных ключей
					if (rowsFound == 0 && notFound.Contains(s))
					{
						// A candidate is compared only while rowsFound is 0, and only an emitted
						// update raises it. Any other candidate, or one already consumed, falls to
						// the else branch and becomes an insert.
						bool rowEquals = true;
						object[] rowPk = null;
						List<Tuple<object, int>> differentCells = null;
						int cc = dt2.Header.Columns.Count;
						int indexOfPk = 0;
						for (int i = 0; i < cc; i++)
						{
							TableColumn column = dt2.Header.Columns[i];
							if (column.Role == ColumnRole.CompanyId)
								continue; // столбец CompanyID не сравниваем
							if (excludeColumnByPosition != null && excludeColumnByPosition[i])
								continue;
							int t1i = t1.Header.IndexOfColumn(column.Name);
							bool valueEquals = ColumnsEqual(r[t1i], s[i], column);
							bool isPk = false;
							if (!noIndex)
							{
								// indexOfPk moves forward once the scan passes the current key
								// column. For t2pk {0,2}, i = 1 moves it to slot 1, so column 2 is
								// then recognised as a key. This relies on t2pk being in ascending
								// order.
								if (t2pk[indexOfPk] < i && indexOfPk + 1 < t2pk.Length)
									indexOfPk++;
								isPk = i == t2pk[indexOfPk];
							}
							if (isPk)
							{
								rowPk ??= new object[t2pk.Length];
								rowPk[indexOfPk] = r[t1i];
								rowEquals = rowEquals && valueEquals;
							}
							else if (!valueEquals)
							{
								differentCells ??= new List<Tuple<object, int>>();
								// A differing identity column marks the whole row as unequal,
								// which leads to delete plus insert instead of an update.
								if (i == indexOfKeyInRow)
									rowEquals = false;
								differentCells.Add(Tuple.Create(s[i], i));
							}
						}

						// A differing key or identity produces a delete by the source key followed
						// by an insert of the dt2 row. Otherwise the differing cells, carrying
						// dt2's values, become a single update.
						if (!rowEquals)
						{
							changes.Add(new CmdRowDelete(dt2.Header, rowPk, t2pk, true));
							changes.Add(new CmdRowInsert(dt2.Header, s));
						}
						else if (differentCells != null && differentCells.Count > 0)
						{
							changes.Add(new CmdRowUpdate(dt2.Header, differentCells.ToArray(), rowPk, t2pk));
							rowsFound++;
						}
					}
					else
					{
						// остальные строки добавляются независимо от равенства
						changes.Add(new CmdRowInsert(dt2.Header, s));
					}

					notFound.Remove(s);
				}
			}

			//Если строка осталась сзади - она должна быть вставлена
			changes.AddRange(notFound.Select(r => new CmdRowInsert(dt2.Header, r)));
			return changes;
		}

		public static bool RowsEqual(object[] r, object[] s, List<TableColumn> columns)
		{
			return RowsEqual(r, s, columns, new HashSet<int>());
		}

		public static bool RowsEqual(object[] r, object[] s, List<TableColumn> columns, HashSet<int> columnsToSkip)
		{
			int n = columns.Count;
			for (int i = 0; i < n; i++)
			{
				// columnsToSkip holds column positions; the remaining cells are compared pairwise,
				// stopping at the first mismatch.
				if (columnsToSkip.Contains(i))
					continue;
				if (!ColumnsEqual(r[i], s[i], columns[i]))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Сравнивает содержимое столбца в соответствии с его типом.
		/// </summary>
		public static bool ColumnsEqual(object a, object b, TableColumn column)
		{
			// Values that are identical or Equals-equal match; past this point, a single null
			// means the values differ.
			if (a == b || (Equals(a, b)))
				return true;
			if (a == null || b == null)
				return false;
			switch (column.Role)
			{
				// эти столбцы всегда различны, поэтому не проверяем
				case ColumnRole.Id:
				case ColumnRole.CompanyId:
				case ColumnRole.TimeStamp:
				case ColumnRole.Unbound:
					return true;
				// Company masks compare only on being empty or not, which means both rows are
				// present or both are deleted.
				case ColumnRole.MaskOfCompanyID:
					return ((byte[])a).Length != 0 == (((byte[])b).Length != 0);
			}

			if (column.Type == SqlDbType.VarBinary || column.Type == SqlDbType.Binary)
			{
				var la = a as byte[];
				var lb = b as byte[];
				if (la == null && lb == null)
					return true;
				if (la == null || lb == null)
					return false;
				int l = la.Length;
				if (lb.Length != l)
					return false;
				for (int i = 0; i < l; i++)
				{
					if (la[i] != lb[i])
						return false;
				}

				return true;
			}

			if (column.Type == SqlDbType.DateTime)
			{
				var da = a as DateTime?;
				var db = b as DateTime?;
				if (!da.HasValue && !db.HasValue)
					return true;
				if (!da.HasValue || !db.HasValue)
					return false;
				var d1 = da.Value;
				var d2 = db.Value;
				// DateTime values match down to the whole second; for example, 10:00:00.100 and
				// 10:00:00.900 count as equal.
				if (d1.Date != d2.Date)
					return false;
				// Time of day in seconds
				if (d1.Hour != d2.Hour || d1.Minute != d2.Minute || d1.Second != d2.Second)
					return false;
				return true;
			}

			if (column.Type == SqlDbType.Bit)
			{
				try
				{
					// Bit values are compared after conversion, so 1 and true match; a value that
					// cannot be converted counts as a difference.
					bool bita = Convert.ToBoolean(a);
					bool bitb = Convert.ToBoolean(b);
					return bita == bitb;
				}
				catch
				{
					return false;
				}
			}

			// A value of any other type that reaches here has already failed Equals, so it
			// differs.
			return false;
		}

		private static PxDataTable transformTableToMatch(PxDataTable dt1, TableHeader tableHeader)
		{
			return dt1;
		}
	}
}
