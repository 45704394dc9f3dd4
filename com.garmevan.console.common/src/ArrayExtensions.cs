namespace com.garmevan.console.common
{
    /// <summary>
    /// Extension methods for arrays.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// The last element of the array; an empty array throws IndexOutOfRangeException.
        /// </summary>
        public static T LastItem<T>(this T[] array)
        {
            return array[array.Length - 1];
        }
    }
}
