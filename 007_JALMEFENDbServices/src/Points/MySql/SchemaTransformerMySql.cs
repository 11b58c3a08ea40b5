/*
 * Gives each index a MySQL-specific adjustment before the base index visit. AdjustIndex has an
 * empty body, so each index reaches the base visit unchanged.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MySql
{
	public class SchemaTransformerMySql : SchemaTransformerBase
	{
		protected override void VisitIndex(TableIndex index, IEnumerable<TableColumn> columns)
		{
			AdjustIndex(index, columns);
			base.VisitIndex(index, columns);
			return;
		}

		internal static void AdjustIndex(TableIndex index, IEnumerable<TableColumn> columns)
		{
		}

	}
}
