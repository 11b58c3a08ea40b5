using System.Data;
using JALMEFEN.DbServices.Model.Entities;

namespace JALMEFEN.DbServices.Points.Npgsql
{
	/// <summary>
	/// Types of PostgreSQL values, which are compared only with values of the same type.
	/// </summary>
	public static class PostgresDataType
	{
		/// <summary>
		/// The type a constant must have to be compared with the column.
		/// </summary>
		public static SqlDbType mapDataTypeFromSqlType(TableColumn column)
		{
			return column.Type;
		}
	}
}
