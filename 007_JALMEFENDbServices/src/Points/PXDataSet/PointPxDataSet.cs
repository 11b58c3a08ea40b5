/*
 * Presents an in-memory PxDataSet model as a Point. Schema is built on first access from the
 * model's table headers, is marked complete and then receives its data versions; the result is
 * cached. Table access wraps model tables in PxDataTableAdapter. Native saves append rows to a
 * model table and create that table first if it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;

namespace JALMEFEN.DbServices.Points.PXDataSet
{
	public class PointPxDataSet : Point
	{
		private readonly PxDataSet Model;

		/// <summary>
		///     Construct a point over dataset from given Points.PxDataSet model.
		///     Created model will remain unchanged.
		/// </summary>
		public PointPxDataSet(PxDataSet model)
		{
			this.Model = model;
		}

		private JALMEFEN.DbServices.Model.Schema.DataSchema schema;

		public IDataSchema Schema
		{
			get
			{
				if (schema != null)
					return schema;
				// Versions is assigned the lazy iterator from getDataVersions, so the Version
				// table is read each time Versions is enumerated.
				schema = new DataSchema();
				foreach (TableHeader t in this.Model.Schema)
					schema.AddOrUpdate(t);
				schema.schemaReadComplete();
				schema.Versions = getDataVersions();
				return schema;
			}
		}

		public ITableAdapter GetTable(string tableName, FileMode mode = FileMode.Open)
		{
			return new PxDataTableAdapter(this.Model.GetTable(tableName));
		}

		public IEnumerable<object[]> ReadTableRows(TableHeader table)
		{
			return this.Model.GetTable(table.Name).Rows;
		}

		public int SaveTableNative(TableHeader header, IEnumerable<object[]> rows)
		{
			int count = 0;

			var table = this.Model.GetTable(header.Name);
			// The new table takes the given header, so the rows added next must follow that
			// header's column order.
			if (table == null)
				this.Model.Add(table = new PxDataTable(header, null));
			foreach (object[] row in rows)
			{
				// Count includes every row handed to AddRow, so it equals the number of rows
				// supplied.
				count++;
				table.AddRow(row);
			}

			return count;
		}

		/// <summary>
		/// Reads version rows from a table named "Version". A missing table yields nothing.
		/// Enumeration stops at the first null row, or when any of the three columns cannot be
		/// found by name.
		/// </summary>
		public IEnumerable<DataVersion> getDataVersions(bool checkDbExists = true)
		{
			var versionTable = this.Model.GetTable("Version");
			if (versionTable == null)
				yield break;
			foreach (object[] versionRow in versionTable.Rows)
			{
				var componentNameIndex = versionTable.Header.IndexOfColumn("ComponentName");
				var componentTypeIndex = versionTable.Header.IndexOfColumn("ComponentType");
				var versionIndex = versionTable.Header.IndexOfColumn("Version");

				if (versionRow == null || componentNameIndex < 0 || componentTypeIndex < 0 || versionIndex < 0)
					break;

				yield return new DataVersion
				{
					ComponentName = (string)versionRow[componentNameIndex],
					ComponentType = (ComponentType)versionRow[componentTypeIndex],
					Version = (string)versionRow[versionIndex]
				};
			}
		}
	}
}
