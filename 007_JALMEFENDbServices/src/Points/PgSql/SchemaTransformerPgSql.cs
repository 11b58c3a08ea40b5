/*
 * Adds nothing to SchemaTransformerBase; PostgreSQL uses the base transformation as inherited.
 */
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.PgSql
{
	public class SchemaTransformerPgSql : SchemaTransformerBase
	{
		public SchemaTransformerPgSql()
		{
		}
	}
}
