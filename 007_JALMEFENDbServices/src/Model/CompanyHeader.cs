using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Model
{
	public class CompanyHeader : IComparable<CompanyHeader>
	{
		public int Id;
		public string Cd;
		public int? ParentId;
		public int? Sequence;
		public string Type;
		public string Key;
		public bool IsReadonly;
		public bool IsTemplate;
		public bool IsSnapshot
		{
			get
			{
				return this.Id < 0;
			}
		}

		/// <summary>
		/// Companies with a sequence sort first by it, then the rest by id. Subtraction assumes
		/// values far enough apart from int limits not to overflow.
		/// </summary>
		public int CompareTo(CompanyHeader other)
		{
			if (Sequence != null && other.Sequence != null)
				return Sequence.Value - other.Sequence.Value;
			if ((Sequence != null) == (other.Sequence != null))
				return Id - other.Id;
			return Sequence != null ? -1 : 1;
		}

		public override string ToString()
		{
			return $"Company #{Id}, '{Cd}', parent={ParentId}";
		}

		/// <summary>
		/// Returns the parent of the given company
		/// </summary>
		/// <param name="cid">Company for which to return immediate parent</param>
		/// <param name="allCompanies">List of all companies</param>
		public static int? getParent(int cid, List<CompanyHeader> allCompanies)
		{
			for (var i = 0; i < allCompanies.Count; i++)
			{
				if (allCompanies[i].Id == cid)
					return allCompanies[i].ParentId;
			}
			return null;
		}

		/// <summary>
		/// Retuns the chain of parents, the last being the direct parent
		/// </summary>
		/// <param name="cid">Company for which to return all parents</param>
		/// <param name="allCompanies">List of all companies</param>
		public static List<int> getParentsChain(int cid, List<CompanyHeader> allCompanies)
		{
			var result = new List<int>();
			int? currentId = cid;
			while (currentId != null)
			{
				var i = 0;
				for (; i < allCompanies.Count; i++)
				{
					if (allCompanies[i].Id == currentId)
					{
						if (currentId != cid)
							result.Add(currentId.Value);
						currentId = allCompanies[i].ParentId;
						break;
					}
				}
				if (i == allCompanies.Count)
					break;
			}
			return result;
		}

		/// <summary>
		/// Like getParentsChain but stops at the first company lacking a parent, and rejects a
		/// parent id of zero or below.
		/// </summary>
		public static List<int> GetParentsListForCompany(int companyID, List<CompanyHeader> companies)
		{
            List<int> result = new List<int>();
            int curCompany = companyID;
            while (curCompany > 0)
            {
                CompanyHeader curComp = companies.FirstOrDefault(c => c.Id == curCompany);
                if (curComp == null || curComp.ParentId == null)
                    break;//We are done

                curCompany = curComp.ParentId.Value;
                if (curCompany <= 0)
                    throw new InvalidOperationException("Parent company for " + curComp.Id.ToString() + " has bad value " + curCompany.ToString());

                result.Add(curCompany);
            }

            return result;
		}
	}
}
