/*
 * SQL Server adapter built on the shared base. It wraps either a caller's connection or one it
 * creates from a connection string, and binds command parameters by value. It can hand its open
 * connection to another owner, and it switches date parsing to year-month-day when the session
 * state asks for it.
 */
using System.Data;
using JALMEFEN.DbServices.Points.DbmsBase;
using Microsoft.Data.SqlClient;

namespace JALMEFEN.DbServices.Points.MsSql
{
	public class DbAdapterMsSql : DbAdapterBase
	{
		public DbAdapterMsSql(IDbConnection connection, IDbTransaction tran = null)
			: base(connection as SqlConnection, false, tran)
		{
		}

		public DbAdapterMsSql(string connectionString) : base(new SqlConnection(connectionString), true)
		{
		}

		public override void AddParameter(IDbCommand command, string name, object value)
		{
			SqlCommand cmd = command as SqlCommand;
			cmd.Parameters.AddWithValue(name, value);
		}

		/// <summary>
		/// Clears isOurOwnConnection before returning the open connection, so this adapter no
		/// longer treats that connection as its own.
		/// </summary>
		internal SqlConnection __giveAwayConnection()
		{
			isOurOwnConnection = false;
			return getOpenConnection() as SqlConnection;
		}

		protected override void applySessionState(SessionState state)
		{
			if (state.HasFlag(SessionState.SetDateTimeFormat))
			{
				using (IDbCommand cmd = createCommand())
				{
					cmd.CommandText = "SET DATEFORMAT ymd";
					cmd.ExecuteNonQuery();
				}
			}
		}
	}
}
