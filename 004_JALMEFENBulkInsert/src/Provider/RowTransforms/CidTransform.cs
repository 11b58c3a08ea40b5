/*
 * Sets every row's CompanyID column to one fixed integer.
 */
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.BulkInsert.Provider.RowTransforms
{
	public class CidTransform : AssignColumn<int>
	{
		public CidTransform(int value = default) : base("CompanyID", value)
		{
		}
	}
}
