using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace JALMEFEN.Common.Collection;

[PXInternalUseOnly]
public abstract class KList<Key, Value> : ICollection<Value>
{
	public const int DefaultCapacity = 4;

	private readonly bool isIgnoreDuplicateKey;

	private IEqualityComparer<Key> comparer;

	private ICollection<Value> list;

	private List<Value>? writableList;

	private ReadOnlyCollection<Value>? readOnlyList;

	protected abstract Key GetKeyForItem(Value item);

	/// <summary>Initializes a new instance of the KeyedCollection class that uses the default equality comparer and has the default initial capacity.</summary>
	protected KList()
		: this(null, DefaultCapacity, false)
	{
	}

	/// <summary>Initializes a new instance of the KeyedCollection class that uses the specified equality comparer and initial capacity.</summary>
	/// <param name="comparer">The equality comparer to use to determine whether keys are equal. Specify null to use the default equality comparer, that is, EqualityComparer&lt;Key&gt;.Default.</param>
	/// <param name="capacity">The initial capacity.</param>
	protected KList(IEqualityComparer<Key>? comparer, int capacity, bool ignoreDuplicateKey)
	{
		// A writable instance has writableList set and readOnlyList null; IsReadOnly and every
		// mutator test these two fields.
		writableList = new List<Value>(capacity);
		list = writableList;
		isIgnoreDuplicateKey = ignoreDuplicateKey;
		this.comparer = comparer ?? EqualityComparer<Key>.Default;
	}

	/// <summary>
	/// The read-only path wraps the source's storage rather than copying it, so later changes to
	/// the source show through this view.
	/// </summary>
	protected KList(KList<Key, Value> source, bool isReadOnly)
	{
		comparer = source.comparer;
		isIgnoreDuplicateKey = source.isIgnoreDuplicateKey;
		if (isReadOnly)
		{
			// When the source is itself read-only, its wrapper is reused as is.
			readOnlyList = ((source.writableList != null) ? source.writableList.AsReadOnly() : source.readOnlyList);
			list = readOnlyList;
		}
		else
		{
			writableList = new List<Value>(source.list.Count);
			list = writableList;
			// Runs before the items are re-added, so a derived class can set up its state before
			// OnAddItem is called for each one.
			OnInitBySource(source);
			for (int i = 0; i < source.Count; i++)
			{
				Add(source[i]);
			}
		}
	}

	protected virtual void OnInitBySource(KList<Key, Value> source)
	{
	}

	/// <summary>Gets the generic equality comparer that is used to determine equality of keys for the collection.</summary>
	/// <returns>The generic equality comparer that is used to determine equality of keys for the collection.</returns>
	protected IEqualityComparer<Key> Comparer => comparer;

	/// <summary>Gets the element with the specified index.</summary>
	/// <param name="index">The zero-based index of the element to get.</param>
	/// <returns>The element with the specified index.</returns>
	public Value this[int index] => (writableList != null) ? writableList[index] : readOnlyList[index];

	/// <summary>Gets the item associated with the specified key.</summary>
	/// <param name="key">The key of the item to get.</param>
	/// <returns>The item associated with the specified key. If the specified key is not found, a get operation throws a KeyNotFoundException.</returns>
	/// <exception cref="T:System.Collections.Generic.KeyNotFoundException">A value for the given key not found</exception>
	public virtual Value this[Key key]
	{
		// Returns the first match in list order; throws KeyNotFoundException when no item matches.
		get
		{
			for (int i = 0; i < Count; i++)
			{
				Value val = this[i];
				Key keyForItem = GetKeyForItem(val);
				if (comparer.Equals(key, keyForItem))
				{
					return val;
				}
			}
			throw new KeyNotFoundException();
		}
	}

	public virtual bool TryGetValue(Key key, out Value value)
	{
		for (int i = 0; i < Count; i++)
		{
			Value val = this[i];
			Key keyForItem = GetKeyForItem(val);
			if (comparer.Equals(key, keyForItem))
			{
				value = val;
				return true;
			}
		}
		value = default(Value);
		return false;
	}

	/// <summary>Adds an element to the end of the KeyedCollection.</summary>
	/// <param name="item">The object to be added.</param>
	/// <exception cref="T:System.ArgumentException">Key is already in the KeyedCollection or item has a null key. </exception>
	public void Add(Value item)
	{
		// A read-only view has no writableList, so adding to it throws NotSupportedException.
		if (writableList == null)
		{
			throw new NotSupportedException();
		}
		Key keyForItem = GetKeyForItem(item);
		// Null keys are rejected before the duplicate check, so OnAddItem never sees a null key.
		if (keyForItem == null)
		{
			throw new ArgumentException("The key for an item is null.", "item");
		}
		// OnAddItem returns false for a duplicate when duplicates are ignored; the item is then
		// dropped silently.
		if (OnAddItem(keyForItem, item))
		{
			writableList.Add(item);
		}
	}

	/// <summary>
	/// A missing key throws unless the collection ignores duplicate keys, in which case the call
	/// does nothing.
	/// </summary>
	public void Remove(Key key)
	{
		try
		{
			Value item = this[key];
			RemoveItem(item);
		}
		catch (KeyNotFoundException)
		{
			if (!IsIgnoreDuplicateKey)
			{
				throw;
			}
		}
	}

	public void Remove(params Key[] keys)
	{
		for (int i = 0; i < keys.Length; i++)
		{
			Remove(keys[i]);
		}
	}

	/// <summary>
	/// Removes every item whose key is not in excludeKeys; items with a null key are always kept.
	/// </summary>
	public void RemoveAll(params Key[] excludeKeys)
	{
		// Sorts the caller's array in place, which BinarySearch requires; this uses the default
		// ordering, not the comparer.
		Array.Sort(excludeKeys);
		// Goes backward so removals do not shift the indexes still to be visited.
		for (int i = Count - 1; i >= 0; i--)
		{
			Value val = this[i];
			Key keyForItem = GetKeyForItem(val);
			if (keyForItem != null && Array.BinarySearch(excludeKeys, keyForItem) < 0)
			{
				RemoveItem(val);
			}
		}
	}

	/// <summary>Removes all elements from the KeyedCollection.</summary>
	public void Clear()
	{
		if (writableList == null)
		{
			throw new NotSupportedException();
		}
		OnClear();
	}

	/// <summary>Inserts an element into the KeyedCollection at the specified index.</summary>
	/// <param name="index">The zero-based index at which item should be inserted.</param>
	/// <param name="item">The object to be inserted.</param>
	/// <exception cref="T:System.ArgumentOutOfRangeException">index is less than zero.-or-index is greater than Count, the number of elements in the collection.</exception>
	/// <exception cref="T:System.ArgumentException">Key is already in the KeyedCollection or item has a null key. </exception>
	public void Insert(int index, Value item)
	{
		if (writableList == null)
		{
			throw new NotSupportedException();
		}
		Key keyForItem = GetKeyForItem(item);
		if (keyForItem == null)
		{
			throw new ArgumentException("The key for an item is null.", "item");
		}
		if (OnAddItem(keyForItem, item))
		{
			writableList.Insert(index, item);
		}
	}

	/// <summary>Copies the entire KeyedCollection to a compatible one-dimensional Array, starting at the specified index of the target array.</summary>
	/// <param name="array">The one-dimensional Array that is the destination of the elements copied from the KeyedCollection. The Array must have zero-based indexing.</param>
	/// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
	/// <exception cref="T:System.ArgumentOutOfRangeException">index is less than zero.-or-index is greater than Count, the number of elements in the collection.</exception>
	/// <exception cref="T:System.ArgumentNullException">array is null.</exception>
	/// <exception cref="T:System.ArgumentException">array is multidimensional; or array does not have zero-based indexing; or the type of the elements in the KeyedCollection is not compatible with the destination array; the type of the source is Key or Value; the destination array is Object array. </exception>
	public void CopyTo(Value[] array, int arrayIndex)
	{
		list.CopyTo(array, arrayIndex);
	}

	/// <summary>Gets the number of items contained in the KeyedCollection.</summary>
	/// <returns>The number of items contained in the KeyedCollection.</returns>
	public int Count => list.Count;

	/// <summary>Gets a value indicating whether the KeyedCollection is read-only.</summary>
	/// <returns>true if the KeyedCollection is read-only; otherwise, false.</returns>
	public bool IsReadOnly => readOnlyList != null;

	/// <summary>Determines whether the KeyedCollection contains an element with the specified key.</summary>
	/// <param name="key">The key to locate in the KeyedCollection.</param>
	/// <returns>true if the KeyedCollection contains an element with the key; otherwise, false.</returns>
	public virtual bool Contains(Key key)
	{
		for (int i = 0; i < Count; i++)
		{
			Key keyForItem = GetKeyForItem(this[i]);
			if (comparer.Equals(key, keyForItem))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>Sorts the elements in the entire KeyedCollection using the default comparer.</summary>
	/// <exception cref="T:System.InvalidOperationException">The default comparer is not found.</exception>
	public void Sort()
	{
		// Throws NullReferenceException on a read-only view, since writableList is null there.
		writableList.Sort();
	}

	/// <summary>
	/// Unlike the key indexer, returns default(Value) instead of throwing when the key is missing.
	/// </summary>
	protected virtual Value GetItem(Key key)
	{
		for (int i = 0; i < Count; i++)
		{
			Key keyForItem = GetKeyForItem(this[i]);
			if (comparer.Equals(key, keyForItem))
			{
				return this[i];
			}
		}
		return default(Value);
	}

	public int IndexOf(Value item)
	{
		return (writableList != null) ? writableList.IndexOf(item) : readOnlyList.IndexOf(item);
	}

	public int IndexOf(Key key)
	{
		return IndexOf(this[key]);
	}

	protected virtual void SetItem(int index, Value item)
	{
		// Removing first keeps the old item's key from counting as a duplicate when the new item
		// is inserted.
		RemoveItem(this[index]);
		Insert(index, item);
	}

	/// <summary>
	/// Hook for derived classes; returning false skips the insertion without an error.
	/// </summary>
	protected virtual bool OnAddItem(Key key, Value item)
	{
		if (Contains(key))
		{
			if (isIgnoreDuplicateKey)
			{
				return false;
			}
			throw new ArgumentException("Duplicate item key");
		}
		return true;
	}

	protected bool IsIgnoreDuplicateKey => isIgnoreDuplicateKey;

	public void Move(int index, int newIndex)
	{
		MoveItem(this[index], newIndex);
	}

	public void Move(Key key, int index)
	{
		MoveItem(this[key], index);
	}

	/// <summary>
	/// The before key must exist, or the indexer throws KeyNotFoundException.
	/// </summary>
	public void MoveBefore(Key key, Key before)
	{
		Value val = this[before];
		if (val != null)
		{
			// The target index is read before the moving item is removed, so it is shifted down
			// by one when the item sits ahead of the target.
			Move(key, (writableList != null) ? (writableList.IndexOf(val) - ((writableList.IndexOf(this[key]) < writableList.IndexOf(val)) ? 1 : 0)) : 0);
		}
	}

	public void MoveAfter(Key key, Key after)
	{
		Value val = this[after];
		if (val != null)
		{
			Move(key, (writableList != null) ? (writableList.IndexOf(val) + ((writableList.IndexOf(this[key]) <= writableList.IndexOf(val)) ? 0 : 1)) : 0);
		}
	}

	protected virtual void OnClear()
	{
		writableList.Clear();
	}

	protected virtual bool OnRemoveItem(Key key, Value item)
	{
		return item != null;
	}

	/// <summary>
	/// Only OnAddItem and OnRemoveItem run, so derived classes can re-index the item; the list
	/// order is left as it is.
	/// </summary>
	protected void ChaneItemKey(Value item, Key newKey)
	{
		if (!ContainsItem(item))
		{
			throw new ArgumentException("The item does not exist.");
		}
		Key keyForItem = GetKeyForItem(item);
		if (!comparer.Equals(keyForItem, newKey))
		{
			OnAddItem(newKey, item);
			OnRemoveItem(keyForItem, item);
		}
	}

	protected bool RemoveItem(Value item)
	{
		if (writableList == null)
		{
			throw new NotSupportedException();
		}
		// A derived class can veto the removal; the base version refuses null items.
		if (!OnRemoveItem(GetKeyForItem(item), item))
		{
			return false;
		}
		return writableList.Remove(item);
	}

	protected bool ContainsItem(Value item)
	{
		return list.Contains(item);
	}

	private void MoveItem(Value item, int index)
	{
		if (IsReadOnly)
		{
			throw new NotSupportedException();
		}
		if (item != null)
		{
			// Remove then Insert, so newIndex is counted after the item has been taken out.
			writableList.Remove(item);
			writableList.Insert(index, item);
		}
	}

	public IEnumerator<Value> GetEnumerator()
	{
		return list.GetEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return list.GetEnumerator();
	}

	bool ICollection<Value>.Contains(Value item)
	{
		return ContainsItem(item);
	}

	bool ICollection<Value>.Remove(Value item)
	{
		return RemoveItem(item);
	}
}
