using System.Collections.Generic;

namespace JALMEFEN.DbServices.Scripting.Attributes
{
	/// <summary>
	/// An attribute written in a comment before a script batch.
	/// </summary>
	public interface IBatchAttribute
	{
		string[] Aliases { get; }

		void ReadParameters(List<KeyValuePair<string, string>> parameters);

		string ToAttributeString();
	}
}
