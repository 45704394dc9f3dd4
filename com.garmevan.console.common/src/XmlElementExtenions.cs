using System;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Parsing of enum values from the text of their [Description].
    /// </summary>
    public static class XmlElementExtenions
    {
        /// <summary>
        /// Finds the member of T whose description (or name, when it has none) equals text,
        /// ordinal and case-sensitive. Returns false, with result set to default(T), when no
        /// member matches.
        /// </summary>
        public static bool TryParseFromDescription<T>(string text, out T result) where T : struct, Enum
        {
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                if (value.GetDescription() == text)
                {
                    result = value;
                    return true;
                }
            }
            result = default(T);
            return false;
        }
    }
}
