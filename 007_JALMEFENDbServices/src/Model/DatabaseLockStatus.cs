/*
 * Plain data holder for a database lock's reason, host and times.
 */
using System;

namespace JALMEFEN.DbServices.Model
{
	public class DatabaseLockStatus
	{
		public PXLockoutReason Reason;
		public string Host;
		public DateTime LockDate;
		public DateTime DbNow;
	}
}
