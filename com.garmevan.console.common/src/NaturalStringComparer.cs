namespace com.garmevan.console.common {

    /// <summary>
    /// String comparer implementation that sorts a file system listing in a natural order.
    /// </summary>
    public static class NaturalStringComparer {
        /// <summary>
        /// Null is compared as an empty string, so null and empty values sort together, with
        /// natural numeric order such as file2 before file10.
        /// </summary>
        public static int Compare(string a, string b) {
            // Handle null here
            return SafeNativeMethods.StrCmpLogicalW(a??"", b??"");
        }
    }
}
