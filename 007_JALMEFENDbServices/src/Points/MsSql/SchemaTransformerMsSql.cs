using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.MsSql
{
	/// <summary>
	/// Adds nothing to the base transformer: the schema model is the SQL Server one, so indexes
	/// need no adjustment.
	/// </summary>
	public class SchemaTransformerMsSql : SchemaTransformerBase
	{
	}
}
