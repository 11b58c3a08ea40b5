using System.Collections.Generic;

namespace JALMEFEN.DbServices.Model.SoapMappings.Links
{
	/// <summary>
	/// Defines a link that fetches one or more entity fields, whose entity mappings are grouped by entity id
	/// </summary>
	public class LinkToEntityField : LinkBaseToEntity
	{
		public LinkToEntityField(string sourceTable, string targetTable, System.Collections.Generic.IEnumerable<System.Tuple<string, string>> columns = null)
			: base (sourceTable, targetTable, columns)
		{
		}
	}
}
