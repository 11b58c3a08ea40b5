/*
 * Streams the rows of a YaqlTableQuery through a database adapter taken from a point; Open must
 * come before Fetch. In plain mode Open runs the query once. With a sequence of key lists, the
 * query runs once per list, with that list as the required values for SQL generation and
 * OnNextCompany raised before each run. Fetch moves to the next list whenever the current reader
 * runs dry, and Close, also called by Dispose, releases the enumerator, reader, command and
 * adapter.
 */
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points.DbmsBase;
using System;
using System.Collections.Generic;
using System.Data;

namespace JALMEFEN.DbServices.QueryObjectModel
{
	public class YaqlCursor : IDisposable
	{
		public event Action OnNextCompany;

		public YaqlCursor(YaqlTableQuery query)
		{
			Query = query;
		}

		public YaqlCursor(
			YaqlTableQuery query,
			IEnumerable<List<KeyValuePair<string, object>>> smartExecKeys)
			: this(query)
		{
			Query = query;
			// The enumerator is taken once here and advanced only by OpenNextCompany; a null
			// sequence selects plain mode.
			SmartExecKeys = smartExecKeys?.GetEnumerator();
		}

		public bool isOpen()
		{
			return Adapter != null;
		}

		public void Open(PointDbmsBase point, out string query)
		{
			Point = point;
			Adapter = point.getAdapter(false);
			Command = Adapter.createCommand();

			var sqlgenOptions = new SqlGenerationOptions(null);
			sqlgenOptions.ParenthesisAroundQuery = false;

			if (SmartExecKeys == null)
			{
				Command.CommandText = query = Query.ToSql(point.Scripter, sqlgenOptions);
				DataReader = Command.ExecuteReader();
			}
			else
			{
				// The result is ignored; if there are no keys at all, DataReader stays null, and
				// Fetch then returns no rows.
				OpenNextCompany(out query);
			}
		}

		bool OpenNextCompany(out string query)
		{
			SqlGenerationOptions sqlgenOptions = new SqlGenerationOptions(null);
			sqlgenOptions.ensureRequiredDictionary();
			sqlgenOptions.ParenthesisAroundQuery = false;

			bool keyExist = SmartExecKeys.MoveNext();
			if (keyExist)
			{
				// The previous reader is released before the same command runs again.
				if (DataReader != null)
				{
					DataReader.Dispose();
				}

				OnNextCompany?.Invoke();

				foreach (var item in SmartExecKeys.Current)
				{
					// Each key list fully replaces the required values, since sqlgenOptions is
					// created anew for every call.
					sqlgenOptions.RequiredValues.Add(item.Key, item.Value);
				}

				Command.CommandText = query = Query.ToSql(Point.Scripter, sqlgenOptions);
				DataReader = Command.ExecuteReader();
			}
			else
			{
				query = "-- (all companies have been processed)";
			}

			return keyExist;
		}

		public object[] Fetch(out string nextIteration)
		{
			nextIteration = null;
			for (; ; )
			{
				// The loop passes over key lists whose query returns no rows; nextIteration ends
				// up holding the SQL of the last query opened, the end text once the lists run
				// out, or null if no new query was opened.
				if (DataReader != null && DataReader.Read())
				{
					break;
				}
				if (SmartExecKeys != null && OpenNextCompany(out nextIteration))
				{
					continue;
				}
				return null;
			}

			var count = Query.Columns.Count;
			var result = new object[count];
			// DBNull becomes null; the array length follows Query.Columns.Count.
			for (int i = 0; i < count; i++)
			{
				result[i] = DataReader.IsDBNull(i)
					? null
					: DataReader.GetValue(i);
			}
			return result;
		}

		public void Close()
		{
			// Each resource is set to null after disposal, so a second Close does nothing.
			if (SmartExecKeys != null)
			{
				SmartExecKeys.Dispose(); 
				SmartExecKeys = null;
			}
			if (DataReader != null)
			{
				DataReader.Dispose(); DataReader = null;
			}
			if (Command != null)
			{
				Command.Dispose(); Command = null;
			}
			if (Adapter != null)
			{
				Adapter.Dispose(); Adapter = null;
			}
		}

		public void Dispose()
		{
			Close();
		}

		protected readonly YaqlTableQuery Query;
		private IDbCommand Command;
		private DbAdapterBase Adapter;
		private PointDbmsBase Point;
		private IDataReader DataReader;
		private IEnumerator<List<KeyValuePair<string, object>>> SmartExecKeys;
	}
}
