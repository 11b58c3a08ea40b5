/*
 * Byte-sized database object kinds; StoredProcedure aliases Procedure.
 */
namespace JALMEFEN.DbServices.Model
{
	public enum EntityType : byte
	{
		Unknown = 0,

		Function = 1,

		Procedure = 2,

		StoredProcedure = Procedure,

		View = 3,

		Trigger = 4,

		Table = 5
	}
}
