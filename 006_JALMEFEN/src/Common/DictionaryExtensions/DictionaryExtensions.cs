using System;
using System.Collections.Generic;

namespace JALMEFEN.Common.DictionaryExtensions
{
	public static class DictionaryExtensions
	{
		/// <summary>
		/// Sets <paramref name="key"/> to <see langword="default"/> value of <typeparamref name="TValue"/> if it is not in dictionary and returns it's value.
		/// </summary>
		/// <returns>The element with the specified key in the <paramref name="dict"/> or newly added element if <paramref name="key"/> is not in the <paramref name="dict"/>.</returns>
		public static TValue GetOrAddDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
			where TValue : new()
		{
			TValue result;
			if (!dict.TryGetValue(key, out result))
			{
				// This requires TValue to have a parameterless constructor. For a reference type,
				// every missing key gets its own new instance, which is stored before it is
				// returned, so later changes to the returned value are seen through the
				// dictionary.
				result = new TValue();
				dict.Add(key, result);
			}
			return result;
		}
		/// <summary>
		/// Swaps the values stored under two keys. If a key is missing and getDefaultValue is null,
		/// this returns false and the dictionary is left unchanged. If a factory is given, it is
		/// called once for each missing key and the missing key gets added. When the two keys are
		/// equal, the writes leave that key's value as it was.
		/// </summary>
		public static bool ExchangeKeys<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey leftKey, TKey rightKey, Func<TValue> getDefaultValue = null)
		{
			TValue leftValue;
			if (!dict.TryGetValue(leftKey, out leftValue))
			{
				if (getDefaultValue == null)
				{
					return false;
				}

				leftValue = getDefaultValue();
			}

			TValue rightValue;
			if (!dict.TryGetValue(rightKey, out rightValue))
			{
				if (getDefaultValue == null)
				{
					return false;
				}

				rightValue = getDefaultValue();
			}

			// Both values are read before either write, so neither read can see a value already
			// overwritten by the swap.
			dict[leftKey] = rightValue;
			dict[rightKey] = leftValue;

			return true;
		}
	}
}
