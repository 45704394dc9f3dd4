using System;
using System.Collections.Generic;

namespace com.garmevan.console.common
{
    public static class Extensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
                action(item);
        }

        /// <summary>
        /// The value parsed as a bool; a missing or unparsable value gives defaultValue.
        /// </summary>
        public static bool GetValueOrDefault(this IDictionary<string, string> dictionary, string key, bool defaultValue)
        {
            return dictionary.TryGetValue(key, out var text) && bool.TryParse(text, out var value) ? value : defaultValue;
        }
    }
}
