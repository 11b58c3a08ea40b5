/*
 * Exception whose message is always the fixed text "User Cancel" and which carries no other data.
 */
using System;

namespace JALMEFEN.BulkInsert
{
    public class CancelException : Exception
	{
		public CancelException(): base("User Cancel")
		{}
	}
}
