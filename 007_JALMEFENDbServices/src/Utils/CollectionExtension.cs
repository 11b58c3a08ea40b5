/*
 * Adds each item of a sequence through ICollection.Add, so the target collection's own handling of
 * duplicates applies.
 */
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Utils
{
	static class CollectionExtension
	{
		internal static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> values)
		{
			foreach (var value in values)
			{
				collection.Add(value);
			}
		}
	}
}
