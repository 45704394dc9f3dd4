using System.Collections.Generic;

namespace com.garmevan.console.accountsview
{
	/// <summary>Dictionary look-ups with a fallback value.</summary>
	internal static class DictionaryExtensions
	{
		/// <summary>The value stored under key, or defaultValue when there is none.</summary>
		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
		{
			return dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
		}
	}
}
