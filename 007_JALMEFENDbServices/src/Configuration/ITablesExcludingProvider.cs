using System.Collections.Generic;

namespace JALMEFEN.DbServices.Configuration
{
	/// <summary>
	/// Names tables that are not copied with a company's data.
	/// </summary>
	public interface ITablesExcludingProvider
	{
		IEnumerable<string> GetExcludedFromCopyingTables();
	}
}
