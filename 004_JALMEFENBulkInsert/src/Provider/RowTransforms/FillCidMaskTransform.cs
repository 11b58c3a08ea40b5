/*
 * Sets CompanyID to the constructor value and CompanyMask to a default mask that is built once
 * from the company count.
 */
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using System.Collections.Generic;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
	public class FillCidMaskTransform : CidTransform
	{
		private readonly byte[] defaultMask;
		private int ixCompanyMask;

		public FillCidMaskTransform(int cntCompanies, int value) : base(value)
		{
			defaultMask = ValrirexDb.GetDefaultCompanyMask(cntCompanies, 2);
		}

        public override List<TableColumn> TransformHeader(List<TableColumn> original)
        {
            // The base call locates CompanyID first; the mask column is then found in the same
            // header.
            original = base.TransformHeader(original);
			ixCompanyMask = TableHeader.IndexOfColumn(original, "CompanyMask");
			return original;
		}
		public override object[] TransformRow(object[] row)
		{
			if (ixColumn >= 0)
				row[ixColumn] = Value;

			if (ixCompanyMask >= 0)
				row[ixCompanyMask] = defaultMask;

			return row;
		}
	}
}
