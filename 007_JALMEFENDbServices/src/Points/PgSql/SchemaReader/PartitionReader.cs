/*
 * Supplies the catalog queries that list partitions of partitioned tables in the current schema;
 * PartitionReaderBase runs them through Load and LoadForTable.
 */
using JALMEFEN.DbServices.Points.DbmsBase;

namespace JALMEFEN.DbServices.Points.PgSql.SchemaReader
{
	public sealed class PartitionReader : PartitionReaderBase
	{
		/// <summary>
		/// Returns one parent and child name pair per partition. Parents must have relkind 'p' and
		/// must not themselves be partitions; rows are sorted by parent, then child.
		/// </summary>
		protected override string Query => @"SELECT parent.relname AS parent, child.relname AS child
FROM pg_inherits
        JOIN pg_class parent ON pg_inherits.inhparent = parent.oid
        JOIN pg_class child ON pg_inherits.inhrelid = child.oid
        JOIN pg_namespace nmsp_parent ON nmsp_parent.oid = parent.relnamespace
        JOIN pg_namespace nmsp_child ON nmsp_child.oid = child.relnamespace
where nmsp_parent.nspname = current_schema() and parent.relkind = 'p' and parent.relispartition = FALSE
order by parent.relname, child.relname";

		/// <summary>
		/// Same filter for a single parent; {0} takes the table name inside the quotes, and both
		/// sides are lowered so the match ignores case.
		/// </summary>
		protected override string QueryForTable => @"SELECT parent.relname AS parent, child.relname AS child
FROM pg_inherits
        JOIN pg_class parent ON pg_inherits.inhparent = parent.oid
        JOIN pg_class child ON pg_inherits.inhrelid = child.oid
        JOIN pg_namespace nmsp_parent ON nmsp_parent.oid = parent.relnamespace
        JOIN pg_namespace nmsp_child ON nmsp_child.oid = child.relnamespace
where nmsp_parent.nspname = current_schema() and parent.relkind = 'p' and parent.relispartition = FALSE
and lower(parent.relname)=lower('{0}')";
	}
}
