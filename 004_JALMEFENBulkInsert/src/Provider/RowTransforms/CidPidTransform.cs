/*
 * Writes the public pid field into ParentCompanyID when that column exists, and then lets the base
 * set CompanyID to the constructor's value.
 */
using JALMEFEN.DbServices.Model.Entities;
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
	public class CidPidTransform : CidTransform
	{
		/// <summary>
		/// Read on every row, so changing it between rows changes what later rows receive.
		/// </summary>
		public int pid;

		protected int ixParentCompanyID;

		public CidPidTransform(int newCid) : base(newCid)
		{
		}

        public override List<TableColumn> TransformHeader(List<TableColumn> original)
        {
            this.ixParentCompanyID = TableHeader.IndexOfColumn(original, "ParentCompanyID");
            return base.TransformHeader(original);
        }
		public override object[] TransformRow(object[] row)
        {
            if (ixParentCompanyID >= 0)
                row[ixParentCompanyID] = pid;

            return base.TransformRow(row);
        }
    }
}
