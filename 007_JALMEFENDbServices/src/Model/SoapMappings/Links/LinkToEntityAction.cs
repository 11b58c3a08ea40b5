using System.Collections.Generic;

namespace JALMEFEN.DbServices.Model.SoapMappings.Links
{
	/// <summary>
	/// Defines a link that fetches one or more actions, whose entity mappings are grouped by target
	/// </summary>
	public class LinkToEntityAction : LinkBaseToEntity
	{
		public LinkToEntityAction(string sourceTable, string targetTable, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> columns = null)
			: base (sourceTable, targetTable, columns)
		{
		}
	}
}
