using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Utils
{
	/// <summary>
	/// Yields each added item the given number of times, lazily.
	/// </summary>
	public class NtimesEnumerable<T> : IEnumerable<T>
	{
		private readonly List<KeyValuePair<T, int>> _items = new List<KeyValuePair<T, int>>();

		public void Add(T item, int times)
		{
			_items.Add(new KeyValuePair<T, int>(item, times));
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _items.SelectMany(p => Enumerable.Repeat(p.Key, p.Value)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
