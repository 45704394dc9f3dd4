/*
 * Provides a managed natural-order string comparison that returns only -1, 0 or 1.
 */
namespace com.garmevan.console.common
{
    internal static class SafeNativeMethods
    {
        /// <summary>
        /// Natural, case-insensitive order: runs of digits compare by their number, so "file2"
        /// sorts before "file10".
        /// </summary>
        public static int StrCmpLogicalW(string a, string b)
        {
            // i and j advance separately because digit runs of different lengths are consumed
            // whole from each string.
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are trimmed, so "007" equals "7"; a shorter digit string is
                    // the smaller number, and equal lengths compare digit by digit.
                    string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length)
                        return na.Length < nb.Length ? -1 : 1;
                    int c = string.CompareOrdinal(na, nb);
                    if (c != 0)
                        return c < 0 ? -1 : 1;
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0)
                        return c < 0 ? -1 : 1;
                    i++;
                    j++;
                }
            }
            // When one string runs out, the one with characters left sorts after, so "abc"
            // precedes "abc1". Neither argument may be null.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
