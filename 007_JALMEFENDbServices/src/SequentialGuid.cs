using System;
using System.Security.Cryptography;

namespace JALMEFEN.DbServices
{
	/// <summary>
	/// Makes GUIDs that sort in the order they were made under SQL Server's uniqueidentifier order,
	/// which compares bytes 10 to 15 first.
	/// </summary>
	public static class SequentialGuid
	{
		private static readonly object _lock = new object();
		private static long _last;

		public static Guid Generate()
		{
			long ticks;
			lock (_lock)
			{
				ticks = Math.Max(DateTime.UtcNow.Ticks, _last + 1);
				_last = ticks;
			}

			var bytes = new byte[16];
			RandomNumberGenerator.Fill(bytes.AsSpan(0, 10));
			var time = BitConverter.GetBytes(ticks);
			for (int i = 0; i < 6; i++)
			{
				bytes[10 + i] = time[5 - i];
			}
			return new Guid(bytes);
		}
	}
}
