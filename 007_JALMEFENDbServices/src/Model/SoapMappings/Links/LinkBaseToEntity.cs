/*
 * Base for links that join a table to the entity mapping table. By default such a link is never
 * nested, never blocks nesting of another link and is not followed for any traversal task, and
 * subclasses override only what they need.
 */
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.ImportExport.Links;

namespace JALMEFEN.DbServices.Model.SoapMappings.Links
{
	/// <summary>
	/// Represents a table as a part of entity mapping table
	/// </summary>
	public abstract class LinkBaseToEntity : TableLinkBase
	{
		protected LinkBaseToEntity(string sourceTable, string targetTable, IEnumerable<System.Tuple<string, string>> columns = null)
			: base(sourceTable, targetTable)
		{
			if (columns != null)
				Columns.AddRange(columns);
		}

		public override bool CanPreventNestingOf(TableLinkBase otherLink, LinkDirection direction)
		{
			return false;
		}

		public override bool CanBeNested(LinkDirection direction)
		{
			return false;
		}

		public override bool CanFollowLink(LinkDirection direction, TraversingTask purpose)
		{
			switch (purpose)
			{
				case TraversingTask.ExistingDataCollection: return false;
				case TraversingTask.CompareAgainstXmlInMemory: return false;
				default: return false;
			}
		}

		public override string GetLinkType()
		{
			// For example, LinkToEntityField reports itself as MappingToEntityField.
			return GetType().Name.Replace("Link", "Mapping");
		}
	}
}
