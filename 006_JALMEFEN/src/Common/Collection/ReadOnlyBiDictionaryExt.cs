/*
 * Extension that copies a read-only dictionary into a ReadOnlyBiDictionary for lookups by key or
 * by value.
 */
using System.Collections.Generic;

namespace JALMEFEN.Common.Collection;

[PXInternalUseOnly]
public static class ReadOnlyBiDictionaryExt
{
	public static ReadOnlyBiDictionary<TK, TV> ToBiDictionary<TK, TV>(this IReadOnlyDictionary<TK, TV> dict)
	{
		return new ReadOnlyBiDictionary<TK, TV>(dict);
	}
}
