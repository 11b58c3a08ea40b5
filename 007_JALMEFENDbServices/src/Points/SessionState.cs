using System;

namespace JALMEFEN.DbServices.Points
{
	/// <summary>
	/// Session settings a command needs on its connection; an adapter applies each flag once.
	/// </summary>
	[Flags]
	public enum SessionState
	{
		Default = 0,
		SetDateTimeFormat = 1,
		DisableForeignKeys = 2,
		DisableUniqueIndices = 4,
		Transaction = 8,
		BeSafe = 64,
	}
}
