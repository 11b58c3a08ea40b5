/*
 * Stores values under composite keys of two to five parts, with each class nesting the next
 * smaller one, so one extra key part adds one dictionary level. TryGetValueNested and AddNested
 * both split the tuple the same way: Item1 selects the outer entry and the remaining items go to
 * the nested level, down to a plain Dictionary keyed by the last item. A lookup fails as soon as
 * any level lacks its key part. Adds obtain each intermediate level through GetOrAddDefault, so
 * only the innermost Dictionary.Add can reject a key.
 */
using System.Collections.Generic;
using JALMEFEN.Common.DictionaryExtensions;

namespace JALMEFEN.Common
{
	[PXInternalUseOnly]
	public class NestedDictionary<T2, T1, TValue> : Dictionary<T2, Dictionary<T1, TValue>>
	{
		public bool TryGetValueNested((T2, T1) keyTuple, out TValue value)
		{
			// The out value must be assigned on every path, and it stays default when the outer
			// key is missing.
			value = default(TValue);

			// Short-circuit: the inner lookup runs only when the outer key matched, and it writes
			// the final value itself.
			if (this.TryGetValue(keyTuple.Item1, out var inner)
			    && inner.TryGetValue(keyTuple.Item2, out value))
			{
				return true;
			}

			return false;
		}

		public void AddNested((T2, T1) keyTuple, TValue value)
		{
			// Dictionary.Add throws when the full key already exists, and any outer levels
			// obtained through GetOrAddDefault stay in place.
			this.GetOrAddDefault(keyTuple.Item1).Add(keyTuple.Item2, value);
		}
	}

	[PXInternalUseOnly]
	public class NestedDictionary<T3, T2, T1, TValue> : Dictionary<T3, NestedDictionary<T2, T1, TValue>>
	{
		public bool TryGetValueNested((T3, T2, T1) keyTuple, out TValue value)
		{
			value = default(TValue);

			// For key (a, b, c), a selects the outer entry and (b, c) is looked up by the two-part
			// class.
			if (this.TryGetValue(keyTuple.Item1, out var inner)
			    && inner.TryGetValueNested((keyTuple.Item2, keyTuple.Item3), out value))
			{
				return true;
			}

			return false;
		}

		public void AddNested((T3, T2, T1) keyTuple, TValue value)
		{
			// The tuple loses its first item at each level until the two-part class adds the last
			// key part.
			this.GetOrAddDefault(keyTuple.Item1).AddNested((keyTuple.Item2, keyTuple.Item3), value);
		}
	}

	[PXInternalUseOnly]
	public class NestedDictionary<T4, T3, T2, T1, TValue> : Dictionary<T4, NestedDictionary<T3, T2, T1, TValue>>
	{
		public bool TryGetValueNested((T4, T3, T2, T1) keyTuple, out TValue value)
		{
			value = default(TValue);

			if (this.TryGetValue(keyTuple.Item1, out var inner)
			    && inner.TryGetValueNested((keyTuple.Item2, keyTuple.Item3, keyTuple.Item4), out value))
			{
				return true;
			}

			return false;
		}

		public void AddNested((T4, T3, T2, T1) keyTuple, TValue value)
		{
			this.GetOrAddDefault(keyTuple.Item1).AddNested((keyTuple.Item2, keyTuple.Item3, keyTuple.Item4), value);
		}
	}

	[PXInternalUseOnly]
	public class NestedDictionary<T5, T4, T3, T2, T1, TValue> : Dictionary<T5, NestedDictionary<T4, T3, T2, T1, TValue>>
	{
		public bool TryGetValueNested((T5, T4, T3, T2, T1) keyTuple, out TValue value)
		{
			value = default(TValue);

			if (this.TryGetValue(keyTuple.Item1, out var inner)
			    && inner.TryGetValueNested((keyTuple.Item2, keyTuple.Item3, keyTuple.Item4, keyTuple.Item5), out value))
			{
				return true;
			}

			return false;
		}

		public void AddNested((T5, T4, T3, T2, T1) keyTuple, TValue value)
		{
			this.GetOrAddDefault(keyTuple.Item1)
				.AddNested((keyTuple.Item2, keyTuple.Item3, keyTuple.Item4, keyTuple.Item5), value);
		}
	}
}
