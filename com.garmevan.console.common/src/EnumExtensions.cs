using System;
using System.Linq;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Helpers for enums whose members carry a [Description].
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The descriptions of all members of T in the order of their values (as Enum.GetValues
        /// gives them), so index i of a combo box filled from it is the member with value i when
        /// the values run 0..n-1. A member without a description gives its name.
        /// </summary>
        public static string[] GetDescriptions<T>() where T : struct, Enum
        {
            return Enum.GetValues(typeof(T)).Cast<T>().Select(value => value.GetDescription()).ToArray();
        }
    }
}
