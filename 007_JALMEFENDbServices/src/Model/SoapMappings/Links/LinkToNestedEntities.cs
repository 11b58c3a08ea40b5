/*
 * Links a source table whose first key column holds entity mapping strings to the entities those
 * strings name, and it is followed only source to target during existing-data collection. On the
 * source side it builds synthetic rows that carry just the distinct entity ids, while the target
 * side uses the base projection.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Model.SoapMappings.Links
{
	/// <summary>
	/// Defines a link that fetches one or more entities.
	/// </summary>
	public class LinkToNestedEntities : LinkBaseToEntity
	{
		public LinkToNestedEntities(string sourceTable, string targetTable, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable, null)
		{
			if (columns != null)
				Columns.AddRange(columns);
		}

		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose)
		{
			return purpose == TraversingTask.ExistingDataCollection &&
					direction == LinkDirection.SourceToTarget;
		}

		public override PxDataProjection MakeProjectionOf(PxDataTable pxTable, IEnumerable<object[]> rows, LinkSide linkSide)
		{
			if (linkSide == LinkSide.Target)
				return base.MakeProjectionOf(pxTable, rows, linkSide);

			int col = pxTable.IndexOfColumn(Columns[0].Item1);
			int columnCount = pxTable.Columns.Count;

			// The set keeps each id once, so three mappings that name entity 5 give a single
			// projection row.
			HashSet<int> ids = new HashSet<int>();
			foreach (object[] r in rows)
			{
				foreach (EntityMappingPart p in EntityMappingEncoder.ParseMapping(r[col] as string).ToArray().Where(p => p.Token == EntityMappingToken.EntityId))
					ids.Add(p.Value);
			}

			List<object[]> fkSet = new List<object[]>(ids.Count);
			foreach (int id in ids)
			{
				// Only the key column is filled, and every other cell stays null.
				object[] r = new object[columnCount];
				r[col] = id;
				fkSet.Add(r);
			}

			return pxTable.MakeProjectionOf(fkSet, GetColumnNamesFor(linkSide));
		}
	}
}
