namespace JALMEFEN.DbServices.QueryObjectModel
{
	/// <summary>
	/// Marks a condition on the company of a row (its CompanyID and company mask).
	/// </summary>
	public interface YaqlConditionCompanyMask : YaqlCondition
	{
	}
}
