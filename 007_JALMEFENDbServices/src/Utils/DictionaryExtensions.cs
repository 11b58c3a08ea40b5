using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices.Utils
{
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Checks if a key is already present, and returns the corresponding value.
        /// If not, returns the default value passed
        /// </summary>
        /// <param name="key">Key of the dictionary</param>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // An existing value wins; the passed value is discarded.
            if (dictionary.TryGetValue(key, out var result))
                return result;
            dictionary.Add(key, value);
            return value;
        }

        /// <summary>
        /// Checks if a key is already present, and returns the corresponding value.
        /// If not, computes the default value from the given valueFactory
        /// </summary>
        /// <param name="key">Key of the dictionary</param>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            if (dictionary.TryGetValue(key, out var result))
                return result;
            // The factory runs only when the key is missing. On a ConcurrentDictionary-typed
            // receiver, the class's own GetOrAdd is called instead of this extension.
            result = valueFactory(key);
            dictionary.Add(key, result);
            return result;
        }
    }
}
