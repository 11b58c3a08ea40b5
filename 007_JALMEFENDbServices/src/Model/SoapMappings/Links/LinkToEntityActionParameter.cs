using System.Collections.Generic;

namespace JALMEFEN.DbServices.Model.SoapMappings.Links
{
	/// <summary>
	/// Defines a link that fetches one or more action parameters, whose entity mappings are grouped by action id
	/// </summary>
	public class LinkToEntityActionParameter : LinkBaseToEntity
	{
		public LinkToEntityActionParameter(string sourceTable, string targetTable, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> columns = null)
			: base (sourceTable, targetTable, columns)
		{
		}
	}
}
