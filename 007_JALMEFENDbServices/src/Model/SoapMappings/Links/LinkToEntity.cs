/*
 * Links a part's entity mapping to the entity row it belongs to by matching the entity id inside
 * mapping text of the form E/id/…, and it is nested only from target to source. In SQL the join is
 * a LIKE pattern. In memory, LinkColumnToParent turns a child's mapping string into an
 * EntityMappingBuilder tied to the parent's id reference, so SelectProjectionForNesting and
 * rowsEqual must read the entity id from either form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JALMEFEN.DbServices.Model.Configuration;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.ImportExport;
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.DbServices.Model.SoapMappings.Links
{
	/// <summary>
	/// Defines a link that fetches the entity of which target is a part.
	/// This entity mapping link has to be behind a guard state
	/// that ensures that all parts come from the same entity version.
	/// </summary>
	public class LinkToEntity : LinkBaseToEntity
	{
		public LinkToEntity(string sourceTable, string targetTable, IEnumerable<System.Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable, null)
		{
			if (columns != null)
				Columns.AddRange(columns);
		}

		public override bool CanPreventNestingOf(TableLinkBase otherLink, LinkDirection direction)
		{
			return false;
		}

		public override bool CanBeNested(LinkDirection direction)
		{
			return direction == LinkDirection.TargetToSource;
		}

		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose)
		{
			switch (purpose)
			{
				case TraversingTask.ExistingDataCollection: return direction == LinkDirection.TargetToSource;
				case TraversingTask.DesicionMakerPass: return direction == LinkDirection.TargetToSource;
				case TraversingTask.OrderTopological: return direction == LinkDirection.TargetToSource;
				case TraversingTask.CompareAgainstXmlInMemory: return direction == LinkDirection.TargetToSource;
				default: return false;
			}
		}

		public override YaqlCondition GetJoinToFollowLink(LinkDirection direction, string sourceAlias, string targetAlias)
		{
			if (direction != LinkDirection.TargetToSource && direction != LinkDirection.SourceToTarget)
				throw new InvalidOperationException(
					"Cannot build a join link without a definite direction");
			// Both branches build the same pattern with the column roles swapped: the mapping
			// column must match 'E/' + id text + '/%'. For source id 12 that matches E/12/… but
			// not E/123/…, because the slash must come right after the id.
			if (direction != LinkDirection.SourceToTarget)
			{
				return Yaql.and(
					Columns.Select(pair => Yaql.like<YaqlScalar>(
						Yaql.column(pair.Item1, targetAlias),
						Yaql.concat(
							Yaql.constant("E/", SqlDbType.Variant),
							Yaql.cstr(Yaql.column(pair.Item2, sourceAlias), true),
							Yaql.constant("/%", SqlDbType.Variant)))));
			}
			else
			{
				return Yaql.and(
					Columns.Select(pair => Yaql.like<YaqlScalar>(
						Yaql.column(pair.Item2, targetAlias),
						Yaql.concat(
							Yaql.constant("E/", SqlDbType.Variant),
							Yaql.cstr(Yaql.column(pair.Item1, sourceAlias), true),
							Yaql.constant("/%", SqlDbType.Variant)))));
			}
		}

		public override IEnumerable<object[]> SelectProjectionForNesting(IEnumerable<object[]> rows, List<TableColumn> columns, LinkSide linkSide)
		{
			// Keys are replaced by entity ids only when this side is the EntityMapping table;
			// every other table uses the base projection.
			if (!GetTableNameFor(linkSide).Equals(nameof(ExportMetaTable.EntityMapping)))
			{
				foreach (object[] d in base.SelectProjectionForNesting(rows, columns, linkSide))
					yield return d;
			}
			else
			{
				IEnumerable<string> columnNames = GetColumnNamesFor(linkSide);
				int[] indexesMaster = columnNames.Select(cn => columns.FindIndex(c => c.Name.Equals(cn, StringComparison.OrdinalIgnoreCase))).ToArray();
				foreach (object[] row in rows)
				{
					object[] res = new object[1];
					// Only the first key column is read. Splitting "E/7/rest" into at most three
					// pieces gives "E", "7" and "rest", so piece 1 is the entity id, yielded as
					// text.
					if (row[indexesMaster[0]] is string str)
					{
						string[] mapping = str.Split(EntitySplitter, 3);
						res[0] = mapping[1];
						yield return res;
					}
					if (row[indexesMaster[0]] is EntityMappingBuilder builder)
					{
						// A builder yields the old value of its first non-null variable part;
						// First throws if every part is null.
						PxDataReference<int> entityRef = builder.variableParts.First(p => p != null);
						res[0] = entityRef.GetOldValue();
						yield return res;
					}
				}
			}
		}

		public override bool CanExcludeColumnInNestedXmlNode(string columnName, LinkSide side)
		{
			// Source-side columns stay in the nested node; target-side ones follow the base rule.
			return side != LinkSide.Source && base.CanExcludeColumnInNestedXmlNode(columnName, side);
		}

		/// <summary>
		/// A parent key that is not yet a reference is wrapped and written back into the parent
		/// row, so later children of that parent reuse one reference object.
		/// </summary>
		protected override void LinkColumnToParent(int ixRefd, object[] parentRow, int ixThis, object[] row)
		{
			// instead of having serial ids, entity mapping is stored in the staging table.
			// Entity mapping is stored as a row, declared in TableMapping EntityMapping
			if (!(parentRow[ixRefd] is PxDataReference<int> PxParentId))
				parentRow[ixRefd] = PxParentId = new PxDataReferenceIdentityExternal(parentRow[ixRefd]);
			row[ixThis] = new EntityMappingBuilder(row[ixThis] as string, PxParentId);
		}

		public override List<object[]> SelectJoinedRows(PxDataRows mainTable, PxDataRows linkedTable, object[] dataRow, LinkDirection dir, OnDemandIndexSet onDemandIndex = null)
		{
			if (dir == LinkDirection.SourceToTarget)
				return base.SelectJoinedRows(mainTable, linkedTable, dataRow, dir, onDemandIndex);

			int[] colsInMain = GetColumnNamesFor(dir.Origin()).Select(mainTable.IndexOfColumn).ToArray();
			int[] colsInLinked = GetColumnNamesFor(dir.Destination()).Select(linkedTable.IndexOfColumn).ToArray();
			if (colsInLinked.Length != colsInMain.Length)
				throw new InvalidOperationException("Projections have different number of key columns compared to the row passed");

			// Scans every linked row and keeps those whose key columns match under rowsEqual.
			return linkedTable.Rows.Where(row => rowsEqual(row, colsInLinked, dataRow, colsInMain)).ToList();
		}

		static bool rowsEqual(object[] row1, int[] r1_indices, object[] row2, int[] r2_indices)
		{
			for (int i = 0; i < r2_indices.Length; i++)
			{
				object value1 = row1[r1_indices[i]];
				object e1;
				// A builder's EntityId token position also indexes its variable parts, so the same
				// index selects the entity reference.
				if (value1 is EntityMappingBuilder builder)
				{
					// EntityMappingBuilder contains a variable part at a specified position
					// Entity Id should always have same position
					int id = -1;
					for (int j = 0; j < builder.mapping.Length; j++)
					{
						if (builder.mapping[j].Token == EntityMappingToken.EntityId)
						{
							id = j;
							break;
						}
					}
					e1 = builder.variableParts[id];
				}
				else
				{
					// A plain string is parsed and its EntityId text is converted to an int, so id
					// 42 compares as the int 42.
					EntityMappingPart[] mapping = EntityMappingEncoder.ParseMapping(value1 as string).ToArray();
					int id = -1;
					for (int j = 0; j < mapping.Length; j++)
					{
						if (mapping[j].Token == EntityMappingToken.EntityId)
						{
							id = j;
							break;
						}
					}
					object rawId = mapping[id].GetValue();
					e1 = rawId is string idText ? int.Parse(idText, System.Globalization.CultureInfo.InvariantCulture) : rawId;
				}
				object e2 = row2[r2_indices[i]];

				// If e1 is a data reference, its Equals makes the decision; otherwise
				// e2.Equals(e1) does. Two nulls count as equal, one null as unequal.
				bool result = e1 != null && e2 != null
					? e1 is PxDataReference ? e1.Equals(e2) : e2.Equals(e1)
					: e2 == e1;

				if (result == false)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Splits stored mapping strings at each slash.
		/// </summary>
		public static readonly char[] EntitySplitter = new[]{'/'};
	}
}
