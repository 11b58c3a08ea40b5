using JALMEFEN.BulkInsert.DataTransfer.RowTransforms;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.ValrirexDb;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.BulkInsert.DataTransfer
{
	/// <summary>
	/// Represents database point as implementation of <see cref="ITableAdapter"/> interface.
	/// Includes not only rows from specified table but also these rows from specified company ancestors which are not marked
	/// as deleted in target company
	/// </summary>
	public class DbTableAdapterForSnapshot : ITableAdapter
	{
		/// <summary>
		/// Empty mask assigned to rows taken from parent companies.
		/// </summary>
		private static readonly byte[] EmptyByteArray = new byte[0];
		protected readonly TableHeader header;
		private readonly YaqlTable srcTableQuery;
		protected readonly PointDbmsBase Point;
		protected List<CompanyHeader> Hierarchy;
		protected int? SrcCompany;

		public DbTableAdapterForSnapshot(PointDbmsBase point, YaqlTable srcTable, TableHeader header, List<CompanyHeader> hierarchy, int? srcCompany)
		{
			Point = point;
			this.header = header;
			Hierarchy = hierarchy;
			srcTableQuery = srcTable;
			SrcCompany = srcCompany;
		}

		public bool UseNativeImport
		{
			get { return true; }
			set { /* no need to implement */}
		}

		/// <summary>
		/// Replaces NoteId for the removed records on the fly instead of its parents
		/// </summary>
		public bool ReplaceNoteIdForRemovedRows { get; set; }

		/// <summary>
		/// Reads data from the specified source table for specified company. Data from parent companies is also included
		/// </summary>
		/// <param name="restriction">Filters source records</param>
		public IEnumerable<object[]> ReadRows(YaqlCondition restriction, Dictionary<string, object> requiredValues = null, IEnumerable<YaqlScalar> projection = null)
		{
			// ReadRows returns the table's own rows with their mask forced to DefaultMask. When
			// the table has a mask column, it also returns rows that exist in ancestor companies
			// but were deleted in the source company or its intermediate ancestors.
			int ixMask = Header.IndexOfColumn(ColumnRole.Mask);
			int ixNoteId = Header.IndexOfColumn(ColumnRole.NoteId);

			// The company filter is applied only when a source company is given and the table has
			// a BranchId-role column. Otherwise all companies' rows are read.
			var companyRestriction = SrcCompany.HasValue && Header.IndexOfColumn(ColumnRole.BranchId) >= 0 ? 
				Yaql.companyIdEq(SrcCompany.Value, includeMask: ixMask >= 0) : 
				Yaql.trueCondition;
			var readAdapter = Point.createTableAdapter(srcTableQuery, header);
			// first, read exsisting records
			if (ixMask >= 0)
			{
				foreach (object[] row in readAdapter.ReadRows(Yaql.and(restriction, companyRestriction), requiredValues, projection))
				{
					row[ixMask] = DefaultMask;
					yield return row;
				}
			}
			else
			{
				foreach (object[] row in readAdapter.ReadRows(Yaql.and(restriction, companyRestriction), requiredValues, projection))
				{
					yield return row;
				}
			}
			// Tables without a CompanyMask column have no inherited rows, so reading stops after
			// the own rows.
			if (ixMask < 0)
				yield break;

			// second, read rows lost in parent companies over hierarchy
			if (SrcCompany.HasValue)
			{
				foreach(object[] row in ReadRemovedRows(restriction, ixMask, SrcCompany.Value, ixNoteId, requiredValues, projection))
				{
					yield return row;
				}
			}
			else
			{
				// With no source company, each company in the hierarchy contributes its own
				// removed rows.
				foreach (object[] row in Hierarchy.SelectMany(comp=>ReadRemovedRows(restriction, ixMask, comp.Id, ixNoteId, requiredValues, projection)))
					yield return row;
			}
		}

		private IEnumerable<object[]> ReadRemovedRows(YaqlCondition restriction, int ixMask, int srcCompany, int ixNoteId, Dictionary<string, object> requiredValues, IEnumerable<YaqlScalar> projection)
		{
			// A company with no parents has nothing to inherit.
			var parents = CompanyHeader.getParentsChain(srcCompany, Hierarchy);
			if (parents.Count == 0)
				yield break;
			List<int> children = new List<int> { srcCompany };
			// Walks outward through the ancestors. Each ancestor's deleted rows are read relative
			// to the source company plus every ancestor already visited, which is why the children
			// list grows by one each step.
			for (int i = 0; i < parents.Count; i++)
			{
				YaqlTableQuery deletedQuery = ValrirexDbKeeperBase.GetDeletedRecordsProjection(Header, children.ToArray(), parents[i]);
				var adapter = (DbmsTableAdapter)Point.createTableAdapter(deletedQuery, header);
				foreach (var row in adapter.ReadRows(restriction, requiredValues, projection))
				{
					row[ixMask] = EmptyByteArray;
					// A fresh NoteID keeps an inherited row from sharing its ancestor's note
					// identifier.
					if (ReplaceNoteIdForRemovedRows && ixNoteId > -1)
						row[ixNoteId] = Guid.NewGuid();
					yield return row;
				}
				children.Insert(0, parents[i]);
			}
		}

		private static readonly byte[] DefaultMask = new byte[] { 0xAA };

		public int WriteRows(IEnumerable<object[]> rows, bool exclusiveWrite = false, Action<int> transferObserver = null)
		{
			throw new InvalidOperationException("DbTableAdapterForSnapshot is designed to read data from database only");
		}

		public string TableName
		{
			get { return header.Name; }
		}
	
		public TableHeader Header
		{
			get { return header; }
		}

		public bool AppendMode
		{
			get { return false; }
			set { /* no need to implement */ }
		}

		public void SetIncomingDataColumns(List<TableColumn> columns)
		{
			throw new InvalidOperationException("DbTableAdapterForSnapshot is designed to read data from database only");
		}
	}

	internal class MsgNotLocalizable
	{
		public const string CantSetValue = "Can't set value '{0}' into column '{1}'.";
		public const string CantSetNullValue = "Can't set null value into column '{0}'.";
		public const string DatabaseLocked = "The Database has been locked by another update process.";
	}
}
