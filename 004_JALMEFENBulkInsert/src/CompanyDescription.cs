/*
 * Holds one company's identifiers, type, parent link, key and read-only flag, and builds such a
 * record from a CompanyHeader by copying those fields across one to one; the chain of parent IDs
 * is left for callers to fill.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model;

namespace JALMEFEN.BulkInsert
{
	public class CompanyDescription
	{
		public int CompanyID { get; set; }

		public string CompanyCD { get; set; }

		public string Type { get; set; }

		public int? ParentID { get; set; }

		public List<int> ParentsChain { get; set; }

		public string Key { get; set; }

		public bool? IsReadOnly { get; set; }


		public CompanyDescription()
		{
			// ParentsChain starts as an empty list, so callers can add to it without a null check;
			// fromDbServicesCompany runs this constructor too and leaves the chain empty.
			ParentsChain = new List<int>();
		}

	  public static CompanyDescription fromDbServicesCompany(CompanyHeader company)
	    => new CompanyDescription()
	    {
	      CompanyCD = company.Cd,
	      CompanyID = company.Id,
	      IsReadOnly = company.IsReadonly,
	      Key = company.Key,
	      ParentID = company.ParentId,
	      Type = company.Type
	    };
	}
}
