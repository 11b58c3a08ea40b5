using System;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Model.Schema
{
	public class DataSchema : IDataSchema
	{
		/// <summary>
		/// Table names are matched ignoring case.
		/// </summary>
		protected IDictionary<string, TableHeader> tables = new Dictionary<string, TableHeader>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// When this is true, callers get a clone, so editing the returned header leaves the stored
		/// one unchanged.
		/// </summary>
		public bool ReturnClonesInsteadOfTables = true;

		public DataSchema()
		{
		}

		/// <summary>
		/// Versions are taken by reference, not copied, and AcquiredOn keeps the source value.
		/// </summary>
		public DataSchema(IDataSchema copyFrom)
		{
			foreach (TableHeader th in copyFrom)
				AddOrUpdate(th);
			AcquiredOn = copyFrom.AcquiredOn;
			Versions = copyFrom.Versions;
		}

		public IEnumerable<DataVersion> Versions { get; set; }

		/// <summary>
		/// Note that this may be different from DBMS last update, because the intermediate data schema
		/// may be derived from the one physically uploaded into DBMS, and this member will have a new value;
		/// but the physical data schema that was copied into, will have an old value.
		/// </summary>
		public DateTime AcquiredOn { get; private set; }

		public virtual TableHeader GetTable(string tableName)
		{
			// An unknown name returns null rather than throwing.
			return !tables.TryGetValue(tableName, out TableHeader th) ? null : !ReturnClonesInsteadOfTables ? th : th.GetL2Clone(null);
		}

		public virtual IEnumerable<string> GetTableNames()
		{
			return tables.Keys;
		}

		/// <summary>
		/// True means a duplicate key was entered
		/// </summary>
		public bool AddOrUpdate(TableHeader table)
		{
			string key = table.Name;
			bool result = tables.ContainsKey(key);
			// The lock is on the dictionary, so two different tables are not added at the same time.
			lock (tables)
			{
				// Presence is checked again inside the lock. The result is true when an existing
				// entry was replaced.
				result = tables.ContainsKey(key);
				if (result)
					tables.Remove(key);
				tables[key] = table;
			}
			return result;
		}

		public void schemaReadComplete()
		{
			// Records local time when the schema read finishes.
			AcquiredOn = DateTime.Now;
		}

		public void delete(string tableName)
		{
			tables.Remove(tableName);
		}

		public bool TableExists(string name)
		{
			return tables.ContainsKey(name);
		}

		internal void Clear()
		{
			tables.Clear();
		}

		public IEnumerator<TableHeader> GetEnumerator()
		{
			return tables.Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return tables.Values.GetEnumerator();
		}
	}
}
