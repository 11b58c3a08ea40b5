/*
 * Copies a dictionary into two private dictionaries, one from keys to values and one from values
 * to keys, so lookups run in both directions. Later changes to the source are not seen.
 * Enumeration, Keys, Values and Count all come from the forward map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.Common.Collection;

public class ReadOnlyBiDictionary<TK, TV> : IReadOnlyDictionary<TK, TV>, IEnumerable<KeyValuePair<TK, TV>>, IEnumerable, IReadOnlyCollection<KeyValuePair<TK, TV>>
{
	private readonly Dictionary<TK, TV> _direct;

	private readonly Dictionary<TV, TK> _reversed;

	public ReadOnlyBiDictionary(IReadOnlyDictionary<TK, TV> dict)
	{
		_direct = dict.ToDictionary((KeyValuePair<TK, TV> kvp) => kvp.Key, (KeyValuePair<TK, TV> kvp) => kvp.Value);
		// ToDictionary throws on duplicate or null keys, so construction fails unless every value
		// is distinct and non-null.
		_reversed = dict.ToDictionary((KeyValuePair<TK, TV> kvp) => kvp.Value, (KeyValuePair<TK, TV> kvp) => kvp.Key);
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public IEnumerator<KeyValuePair<TK, TV>> GetEnumerator()
	{
		return _direct.GetEnumerator();
	}

	#region Public Properties

	public int Count => _direct.Count;

	#endregion

	#region Public Methods

	public bool ContainsKey(TK key)
	{
		return _direct.ContainsKey(key);
	}

	public bool ContainsValue(TV value)
	{
		return _reversed.ContainsKey(value);
	}

	public bool TryGetValue(TK key, out TV value)
	{
		return _direct.TryGetValue(key, out value);
	}

	public bool TryGetKey(TV value, out TK key)
	{
		return _reversed.TryGetValue(value, out key);
	}

	public TV GetValue(TK key)
	{
		return _direct[key];
	}

	public TK GetKey(TV value)
	{
		// Throws KeyNotFoundException for an unknown value, as the indexer does; TryGetKey is the
		// form that does not throw.
		return _reversed[value];
	}

	#endregion

	#region Public Indexers

	public TV this[TK key] => _direct[key];

	public TK this[TV value] => _reversed[value];

	#endregion

	#region Public Enumerables

	public IEnumerable<TK> Keys => _direct.Keys;

	public IEnumerable<TV> Values => _direct.Values;

	#endregion
}
