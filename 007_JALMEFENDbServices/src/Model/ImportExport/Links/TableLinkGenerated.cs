/*
 * Abstract link between a source and a target table whose subclasses must produce a generated
 * value for a given column name.
 */
namespace JALMEFEN.DbServices.Model.ImportExport.Links
{
	public abstract class TableLinkGenerated : TableLinkBase
	{
		public abstract object GenerateValueFor(string columnName);
		public TableLinkGenerated(string sourceTable, string targetTable) : base(sourceTable, targetTable) {}
	}
}
