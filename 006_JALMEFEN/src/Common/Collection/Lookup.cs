/*
 * Maps each key to a set of distinct values, keeping one HashGroup per key in a dictionary, so a
 * key may exist with no values. The same data is exposed three ways: as groupings for ILookup, as
 * flat key-value LinkEntry links for ICollection, and through key and value queries. Key equality
 * uses the key comparer of the dictionary, and value equality uses the value comparer inside each
 * group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.Common.Collection;

public class Lookup<TKey, TValue> : ILookup<TKey, TValue>, IEnumerable<IGrouping<TKey, TValue>>, IEnumerable, ICollection<LinkEntry<TKey, TValue>>, IEnumerable<LinkEntry<TKey, TValue>>
{
	/// <summary>
	/// A value set that also carries its key, so the dictionary's groups can be handed out directly
	/// as IGrouping instances.
	/// </summary>
	private class HashGroup : HashSet<TValue>, IGrouping<TKey, TValue>, IEnumerable<TValue>, IEnumerable
	{
		public TKey Key { get; }

		public HashGroup(TKey key, IEqualityComparer<TValue> valueComparer)
			: base(valueComparer)
		{
			Key = key;
		}
	}

	private readonly IEqualityComparer<TKey> _keyComparer;

	private readonly IEqualityComparer<TValue> _valueComparer;

	private readonly Dictionary<TKey, HashGroup> _lookup;

	public Lookup(IEqualityComparer<TKey>? keyComparer = null, IEqualityComparer<TValue>? valueComparer = null)
	{
		_keyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
		_valueComparer = valueComparer ?? EqualityComparer<TValue>.Default;
		_lookup = new Dictionary<TKey, HashGroup>(_keyComparer);
	}

	IEnumerator<LinkEntry<TKey, TValue>> IEnumerable<LinkEntry<TKey, TValue>>.GetEnumerator()
	{
		// Passes Denormalize each pair's group as the values and a selector that pairs the key
		// with one of those values into a LinkEntry.
		return _lookup.Denormalize<KeyValuePair<TKey, HashGroup>, TValue, LinkEntry<TKey, TValue>>(
			(KeyValuePair<TKey, HashGroup> pair) => pair.Value,
			(KeyValuePair<TKey, HashGroup> pair, TValue value) => LinkEntry.Make(pair.Key, value)).GetEnumerator();
	}

	public IEnumerator<IGrouping<TKey, TValue>> GetEnumerator()
	{
		return _lookup.Values.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	/// <summary>
	/// Add a key value to the collection
	/// Transfer the key value to a group of 0 items
	/// </summary>
	public void Add(TKey key)
	{
		// Registers the key with an empty group, and leaves an existing group as it is.
		if (!_lookup.ContainsKey(key))
		{
			_lookup[key] = new HashGroup(key, _valueComparer);
		}
	}

	public void Add(LinkEntry<TKey, TValue> link)
	{
		Add(link.Left, link.Right);
	}

	/// <summary>
	/// Add a value to a key group
	/// </summary>
	public void Add(TKey key, TValue value)
	{
		// Values that are equal under the value comparer are stored once per key, because each
		// group is a hash set.
		if (_lookup.ContainsKey(key))
		{
			_lookup[key].Add(value);
		}
		else
		{
			_lookup[key] = new HashGroup(key, _valueComparer) { value };
		}
	}

	public bool Remove(TKey key)
	{
		return _lookup.Remove(key);
	}

	/// <summary>
	/// Removes the value from link groups
	/// </summary>
	/// <param name="value">Value to remove</param>
	/// <returns>true if the value was removed from at least one key group</returns>
	public bool Remove(TValue value)
	{
		// Uses the non-short-circuit | so the value is removed from every group, not only the
		// first one that held it; groups left empty keep their key.
		return _lookup.Aggregate(seed: false, (bool agg, KeyValuePair<TKey, HashGroup> pair) => agg | pair.Value.Remove(value));
	}

	public bool Remove(LinkEntry<TKey, TValue> link)
	{
		return Remove(link.Left, link.Right);
	}

	public bool Remove(TKey key, TValue value)
	{
		HashGroup group;
		// Removing the last value of a key leaves the key registered with an empty group.
		return _lookup.TryGetValue(key, out group) && group.Remove(value);
	}

	public bool Contains(TKey key)
	{
		return _lookup.ContainsKey(key);
	}

	public bool Contains(TValue value)
	{
		return _lookup.Any((KeyValuePair<TKey, HashGroup> pair) => pair.Value.Contains(value));
	}

	public bool Contains(LinkEntry<TKey, TValue> link)
	{
		return Contains(link.Left, link.Right);
	}

	public bool Contains(TKey key, TValue value)
	{
		HashGroup group;
		return _lookup.TryGetValue(key, out group) && group.Contains(value);
	}

	public void CopyTo(LinkEntry<TKey, TValue>[] array, int arrayIndex)
	{
		foreach (LinkEntry<TKey, TValue> link in (IEnumerable<LinkEntry<TKey, TValue>>)this)
		{
			array[arrayIndex++] = link;
		}
	}

	/// <summary>
	/// Number of keys in the collection
	/// </summary>
	public int Count => _lookup.Count;

	/// <summary>
	/// Seen as a collection of links, the count is the number of key-value pairs, unlike the public
	/// Count, which counts keys.
	/// </summary>
	int ICollection<LinkEntry<TKey, TValue>>.Count => CountLinks;

	public int CountKeys => _lookup.Count;

	/// <summary>
	/// Walks every group on each call; for example, groups of 2, 0 and 3 values give 5.
	/// </summary>
	public int CountLinks => _lookup.Sum((KeyValuePair<TKey, HashGroup> hs) => hs.Value.Count);

	public IEnumerable<TKey> Keys => _lookup.Keys;

	public IEnumerable<TValue> Values => _lookup.SelectMany((KeyValuePair<TKey, HashGroup> e) => e.Value);

	public bool IsReadOnly => false;

	public void Clear()
	{
		_lookup.Clear();
	}

	public IEnumerable<TValue> this[TKey key]
	{
		get
		{
			HashGroup group;
			_lookup.TryGetValue(key, out group);
			// An unknown key yields an empty sequence instead of throwing, and a known key yields
			// its group itself, so later changes show through.
			return (IEnumerable<TValue>)group ?? Enumerable.Empty<TValue>();
		}
	}
}
