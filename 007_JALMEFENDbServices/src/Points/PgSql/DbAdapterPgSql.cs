/*
 * Gives the shared database adapter base a PostgreSQL connection through Npgsql. It adds
 * parameters to Npgsql commands and converts timestamp values. A timestamp is stored as the UTF-8
 * bytes of a DateTime written in the round-trip "o" format, and turned back into a DateTime or a
 * string by parsing that format exactly.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Npgsql;
using JALMEFEN.DbServices.Model.Native;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Text;
using IDbConnection = System.Data.IDbConnection;
using IDbTransaction = System.Data.IDbTransaction;

namespace JALMEFEN.DbServices.Points.PgSql
{
	public class DbAdapterPgSql : DbAdapterBase
	{
		/// <summary>
		/// Returned by TimeStampToString when the bytes do not parse as a round-trip date.
		/// </summary>
		internal const string DefaultDateTime = "0000-00-00 00:00:00.000000";

		/// <summary>
		/// A connection that is not an NpgsqlConnection reaches the base as null.
		/// </summary>
		public DbAdapterPgSql(IDbConnection connection, IDbTransaction trans = null)
			: base(connection as NpgsqlConnection, false, trans)
		{
		}

		/// <summary>
		/// Builds its own connection from the string, and passes true where the other constructor
		/// passes false.
		/// </summary>
		public DbAdapterPgSql(string connectionString)
			: base(new NpgsqlConnection(connectionString), true, null)
		{
		}

		public override void AddParameter(IDbCommand command, string name, object value)
		{
			NpgsqlCommand cmd = command as NpgsqlCommand;
			// For a command that is not an NpgsqlCommand, no parameter is added and no error is
			// raised.
			cmd?.Parameters.AddWithValue(name, value);
		}

		/// <summary>
		/// Ouptut convertor for the cases where 
		///  - We read DATETIME that holds rowVersion during table back-up
		///  - We read timestamp data type
		/// </summary>
		public static object ReadColumnSt(IDataReader reader, SqlDbType dataType, int iColumn)
		{
			if (reader.IsDBNull(iColumn))
				return null;

			switch (dataType)
			{
				case SqlDbType.Timestamp:
					// The column is read as a DateTime and re-encoded as bytes, so a Timestamp
					// column is returned as byte[] and not as DateTime.
					return TimeStampFromValue(reader.GetDateTime(iColumn));
				case SqlDbType.DateTime:
					return reader.GetDateTime(iColumn);
				case SqlDbType.Bit:
					return reader.GetBoolean(iColumn);
				case SqlDbType.UniqueIdentifier:
					return reader.GetGuid(iColumn);
				default:
					return reader.GetValue(iColumn);
			}
		}

		public static byte[] TimeStampFromValue(DateTime? dateWithMicrosec)
		{
			if (dateWithMicrosec == null)
				return new byte[8];
			// The "o" format yields 27 characters for an unspecified DateTimeKind, 28 for UTC (a
			// trailing Z) and 33 for local time (an offset such as +02:00).
			var roundTripString = dateWithMicrosec.Value.ToString("o");
			return Encoding.UTF8.GetBytes(roundTripString);
		}

		public static string TimeStampToString(byte[] value)
		{
			if (value == null)
				return null;
			if (!TryTimeStampToDateTime(value, out DateTime dateTime))
				return DefaultDateTime;
			return dateTime.ToString("o");
		}

		public static bool TryTimeStampToDateTime(byte[] value, out DateTime result)
		{
			result = DateTime.MinValue;
			if (value == null)
				return false;
			var dateTimeString = Encoding.UTF8.GetString(value);
			var dateFormat = "o";
			// RoundtripKind keeps the Kind that the string encodes, so the Kind written by
			// TimeStampFromValue comes back after parsing.
			return DateTime.TryParseExact(dateTimeString, dateFormat,
				DateTimeFormatInfo.InvariantInfo, DateTimeStyles.RoundtripKind, out result);
		}
	}
}
