using System;
using System.Data;
using System.Globalization;
using System.Text;
using MySqlConnector;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Points.MySql
{
	public class DbAdapterMySql : DbAdapterBase
	{
		private readonly string connectionString;
		
		/// <summary>
		/// Used as a hardcoded value for MYSQL due the timestamps stored as NULL in the MariaDB tables.
		/// </summary>
		internal const string DefaultDateTime = "0000-00-00 00:00:00.000000";

		public DbAdapterMySql(IDbConnection connection, IDbTransaction tran = null) : base(connection, false, tran)
		{
			// Only an exact MySqlConnection is accepted; a subclass is rejected too.
			if (typeof(MySqlConnection) != connection.GetType())
			{
				throw new InvalidOperationException("Wrong connection type for mysql adapater");
			}
		}

		/// <summary>
		/// Creates a ready for use MySqlDbAdapter
		/// </summary>
		/// <param name="connectionString">A string that identifies a database connection</param>
		public DbAdapterMySql(string connectionString) : base(new MySqlConnection(connectionString), true, null)
		{
			// Kept so EnsureMaxAllowedPacket can open a new connection after resetting the pools.
			this.connectionString = connectionString;
		}
		protected override void applySessionState(SessionState state)
		{
			// These settings apply only to the current session.
			if (state.HasFlag(SessionState.DisableForeignKeys))
			{
				using (var cmd = createCommand())
				{
					cmd.CommandText = "SET FOREIGN_KEY_CHECKS = 0";
					cmd.ExecuteNonQuery();
				}
			}
			if (state.HasFlag(SessionState.DisableUniqueIndices))
			{
				using (var cmd = createCommand())
				{
					cmd.CommandText = "SET UNIQUE_CHECKS = 0";
					cmd.ExecuteNonQuery();
				}
			}
		}

		
		public override void AddParameter(IDbCommand command, string name, object value)
		{
			(command as MySqlCommand)?.Parameters.AddWithValue(name, value);
		}

		/// <summary>
		/// Fetch a value of a column depending on its datatype
		/// </summary>
		public static object ReadColumnSt(IDataReader reader, System.Data.SqlDbType dataType, int iColumn)
		{
			if (reader.IsDBNull(iColumn)) return null;
			switch (dataType)
			{
				//  It is important to achieve identical string representation for t-sql timestamps
				//  because all methods of retrieving the value produce these strings,
				//  moreover the string form is also used for inserting converted dumps
				case System.Data.SqlDbType.Timestamp: 
					// Timestamps come back as UTF-8 text bytes, not a binary row version, so every
					// read path produces the same string form.
					return TimeStampFromValue(reader.GetDateTime(iColumn));
				case System.Data.SqlDbType.DateTime:
					return reader.GetDateTime(iColumn);
				case System.Data.SqlDbType.Bit:
					return reader.GetBoolean(iColumn);
				case System.Data.SqlDbType.UniqueIdentifier:
					return reader.GetGuid(iColumn);
				case System.Data.SqlDbType.Float:
				case System.Data.SqlDbType.Real:
					return reader.GetValue(iColumn);
				default:
					return reader.GetValue(iColumn);
			}
		}

		public static byte[] TimeStampFromValue(DateTime? dateWithMicrosec)
		{
			if (dateWithMicrosec == null)
			{
				// A null value becomes eight zero bytes, which TimeStampToString then reads as
				// DefaultDateTime.
				return new byte[8];
			}

			return Encoding.UTF8.GetBytes(dateWithMicrosec.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture));
		}

		public static string TimeStampToString(byte[] value)
		{
			if (value == null)
				return null;
			DateTime parsedDateTime;
			// Any bytes not in the exact microsecond format map to DefaultDateTime.
			if (!TryTimeStampToDateTime(value, out parsedDateTime))
				return DefaultDateTime; //if the datetime is default then MariaDB will store an empty value, so we use a hardcoded value.
			
			return parsedDateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
		}

		private static bool TryTimeStampToDateTime(byte[] value, out DateTime result)
		{
			return DateTime.TryParseExact(
				Encoding.UTF8.GetString(value),
				"yyyy-MM-dd HH:mm:ss.ffffff",
				DateTimeFormatInfo.InvariantInfo,
				DateTimeStyles.None,
				out result
			);
		}

		/// <summary>
		///  To avoid "Packets larger than max_allowed_packet are not allowed."
		///  https://dev.mysql.com/blog-archive/maximum-packet-size-what-you-need-to-know/
		///  Set the specified size to GLOBAL max_allowed_packet
		/// </summary>
		internal void EnsureMaxAllowedPacket(int sizeInBytes)
		{
			long value;
			var command = "SET GLOBAL max_allowed_packet = " + sizeInBytes;
			using (var maxAllowedPacketCmd = this.createCommand())
			{
				maxAllowedPacketCmd.CommandText = "SELECT @@max_allowed_packet";
				// The server value is widened to long before comparing, so large packet sizes
				// compare correctly.
				value = (long)Convert.ChangeType(maxAllowedPacketCmd.ExecuteScalar(), typeof(long));
				// Nothing is changed when the server already allows at least the requested size.
				if (value >= sizeInBytes)
					return;
				// A connection passed in from outside cannot be reopened here, so the change is
				// refused.
				if (!this.isOurOwnConnection)
				{
					throw new InvalidOperationException(
						"We won't be able to reopen the mySQL connection after setting up max_allowed_packet, because it has been provided by some external code");
				}

				maxAllowedPacketCmd.CommandText = command;
				maxAllowedPacketCmd.ExecuteNonQuery();
			}

			// A GLOBAL setting is not seen by existing sessions, so the connection is dropped and
			// pools cleared to force a new session.
			this.connection.Close();
			this.connection.Dispose();
			this.connection = null;
			MySqlConnection.ClearAllPools();
			// The new connection is created but not opened here.
			this.connection = new MySqlConnection(this.connectionString);
		}
	}
}
