/*
 * A dictionary that maps each key to a list of values, so values added under the same key are
 * grouped in insertion order.
 */
using System.Collections.Generic;

namespace JALMEFEN.DbServices
{
    public class MultiMap<TKey, TValue> : Dictionary<TKey, List<TValue>>
    {

        public MultiMap()
        {
        }
        public MultiMap(IEqualityComparer<TKey> rowComparer)
            :base(rowComparer)
        {
         
        }

        /// <summary>
        /// Hides Dictionary.Add, so adding under an existing key appends instead of throwing, and
        /// the list is created on first use. Calls through a Dictionary-typed reference still reach
        /// the base Add.
        /// </summary>
        public new void Add(TKey key, TValue value)
        {
            List<TValue> values = null;
            if (!TryGetValue(key, out values))
            {
                values = new List<TValue>();
                base.Add(key, values);
            }
            values.Add(value);
        }

        /// <summary>
        /// One shared read-only empty list per closed generic type. It is returned for missing
        /// keys, so callers never get null and cannot add to it.
        /// </summary>
        static readonly IEnumerable<TValue> EmptyList = (new List<TValue>(0)).AsReadOnly();
        internal IEnumerable<TValue> TryGetValueOrEmptyEnumerable(TKey key)
        {
            List<TValue> values;
            if (!TryGetValue(key, out values))
            {
                return EmptyList;
            }
            return values;
        }
    }
}
