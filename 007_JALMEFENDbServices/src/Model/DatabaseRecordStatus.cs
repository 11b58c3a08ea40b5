/*
 * Record status flags; Empty (0) means no flag is set.
 */
using System;

namespace JALMEFEN.DbServices.Model
{
	[Flags]
	public enum DatabaseRecordStatus
	{
		Empty = 0,

		Archived = 1
	}
}
