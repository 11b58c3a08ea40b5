/*
 * Wraps a Dictionary so that a null key can hold a value, which Dictionary itself rejects. The
 * null key's entry lives in its own flag and value fields, and every member first sends null keys
 * there and all other keys to the inner dictionary. Count, Keys, Values, CopyTo and enumeration
 * merge the two and place the null entry first. For a non-nullable value-type TKey, key == null is
 * never true, so everything goes to the inner dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.Common
{
	public class NullableDictionary<TKey, TValue> : IDictionary<TKey, TValue>
	{
		private readonly Dictionary<TKey, TValue> _internal;

		/// <summary>
		/// True while the null key has an entry; _nullValue is only meaningful then.
		/// </summary>
		private bool _hasNull;
		private TValue _nullValue;

		public NullableDictionary()
		{
			_internal = new Dictionary<TKey, TValue>();
		}

		public NullableDictionary(int capacity)
		{
			_internal = new Dictionary<TKey, TValue>(capacity);
		}

		/// <summary>
		/// The comparer applies only to non-null keys, because null keys never reach the inner
		/// dictionary.
		/// </summary>
		public NullableDictionary(IEqualityComparer<TKey> comparer)
		{
			_internal = new Dictionary<TKey, TValue>(comparer);
		}

		public void Add(TKey key, TValue value)
		{
			// A null key replaces any earlier null-key value instead of throwing, unlike the inner
			// Add.
			if (key == null)
			{
				_hasNull = true;
				_nullValue = value;
			}
			else
			{
				_internal.Add(key, value);
			}
		}

		public bool ContainsKey(TKey key)
		{
			if (key == null)
			{
				return _hasNull;
			}

			return _internal.ContainsKey(key);
		}

		public ICollection<TKey> Keys
		{
			get
			{
				if (_hasNull)
				{
					// With a null entry this returns a read-only snapshot with default first;
					// otherwise it returns the inner dictionary's live key collection.
					return _internal.Keys.Prepend(default).ToList().AsReadOnly();
				}

				return _internal.Keys;
			}
		}

		public bool Remove(TKey key)
		{
			if (key == null)
			{
				// Reports whether a null entry existed, and clears the stored value so it is no
				// longer referenced.
				var hadNull = _hasNull;
				_hasNull = false;
				_nullValue = default;
				return hadNull;
			}

			return _internal.Remove(key);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			if (key == null)
			{
				// This assigns the out value explicitly, because no inner lookup runs for a null
				// key.
				value = _hasNull ? _nullValue : default;
				return _hasNull;
			}

			return _internal.TryGetValue(key, out value);
		}

		public ICollection<TValue> Values
		{
			get
			{
				if (_hasNull)
				{
					// The null entry's value comes first, matching the order used by Keys and
					// enumeration.
					return _internal.Values.Prepend(_nullValue).ToList().AsReadOnly();
				}

				return _internal.Values;
			}
		}

		public TValue this[TKey key]
		{
			get
			{
				if (key == null)
				{
					if (_hasNull) return _nullValue;

					throw new KeyNotFoundException();
				}

				return _internal[key];
			}
			set
			{
				if (key == null)
				{
					_hasNull = true;
					_nullValue = value;
				}
				else _internal[key] = value;
			}
		}

		public void Add(KeyValuePair<TKey, TValue> item)
		{
			if (item.Key == null)
			{
				Add(item.Key, item.Value);
			}
			else
			{
				((IDictionary<TKey, TValue>)_internal).Add(item);
			}
		}

		public void Clear()
		{
			_internal.Clear();
			_hasNull = false;
			_nullValue = default(TValue);
		}

		public bool Contains(KeyValuePair<TKey, TValue> item)
		{
			if (item.Key == null)
			{
				// A null-key pair matches only when a null entry exists and its value equals the
				// pair's value under the default comparer.
				return _hasNull && EqualityComparer<TValue>.Default.Equals(_nullValue, item.Value);
			}

			return _internal.Contains(item);
		}

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
		{
			if (_hasNull)
			{
				// With a null entry and arrayIndex 2, the null pair goes to slot 2 and the inner
				// pairs start at slot 3.
				array[arrayIndex++] = new KeyValuePair<TKey, TValue>(default(TKey), _nullValue);
			}
			((IDictionary<TKey, TValue>)_internal).CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// With 3 inner entries and a null entry, Count is 4.
		/// </summary>
		public int Count => _internal.Count + (_hasNull ? 1 : 0);

		public bool IsReadOnly => false;

		public bool Remove(KeyValuePair<TKey, TValue> item)
		{
			// The pair is removed only when both the key and the value match; a key with a
			// different value is left in place.
			return TryGetValue(item.Key, out TValue val)
				   && EqualityComparer<TValue>.Default.Equals(item.Value, val)
				   && Remove(item.Key);
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			if (_hasNull) return GetEnumeratorWithNull();

			return _internal.GetEnumerator();
		}

		private IEnumerator<KeyValuePair<TKey, TValue>> GetEnumeratorWithNull()
		{
			// The null pair is yielded lazily ahead of the inner entries.
			yield return new KeyValuePair<TKey, TValue>(default(TKey), _nullValue);
			foreach (var kvp in _internal)
			{
				yield return kvp;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEqualityComparer<TKey> Comparer => _internal.Comparer;
	}
}
