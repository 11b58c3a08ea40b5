using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using System.Linq;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// Used to fetch schema from db into program memory. Can also flush all memory caching the schema. 
	/// </summary>
	public class RefreshMetadata : BatchAttributeBase
	{
		private static readonly string[] aliases = new string[] { "RefreshMetadata" };
		public override string[] Aliases { get { return aliases; } }

		/// <summary>
		/// When set, cached schema is to be discarded rather than only refreshed from the database.
		/// </summary>
		public bool FlushMetadata;
	}
}
