namespace com.garmevan.console.common.DAL
{
    /// <summary>
    /// Appending to arrays so that the result stays an array (the time zone list of the retention
    /// page is kept as a string[]).
    /// </summary>
    public static class ArrayAppendExtensions
    {
        /// <summary>A new array: the elements of array, then item.</summary>
        public static T[] Append<T>(this T[] array, T item)
        {
            T[] result = new T[array.Length + 1];
            array.CopyTo(result, 0);
            result[array.Length] = item;
            return result;
        }

        /// <summary>A new array: the elements of array, then those of items.</summary>
        public static T[] Append<T>(this T[] array, T[] items)
        {
            T[] result = new T[array.Length + items.Length];
            array.CopyTo(result, 0);
            items.CopyTo(result, array.Length);
            return result;
        }
    }
}
