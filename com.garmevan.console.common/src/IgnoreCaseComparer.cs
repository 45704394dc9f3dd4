/*
 * Orders strings alphabetically by invariant-culture rules, ignoring letter case, wherever an
 * IComparer<string> is accepted.
 */
using System.Collections.Generic;
using System.Globalization;

namespace com.garmevan.console.common {

    /// <summary>
    /// String comparer
    /// </summary>
    public class IgnoreCaseComparer : IComparer<string> {
        public int Compare(string x, string y) {
            return string.Compare(x, y, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
        }
    }
}
