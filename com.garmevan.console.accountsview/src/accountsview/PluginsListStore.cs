/*
 * Keeps plugin names in a one-column string list that can be ordered and printed. Stores are
 * ordered by the string in their first row only, and ToString joins every row with commas, for
 * example "a,b,c".
 */
using System;
using System.Text;

using Gtk;

namespace com.garmevan.console.accountsview
{
	public partial class AccountsView
	{
		/// <summary>
		/// A subclass of Gtk.ListStore, with added features to support ordering.
		/// </summary>
		private class PluginsListStore : ListStore, IComparable
		{
			/// <summary>
			/// Default constructor.
			/// </summary>
			public PluginsListStore() : base(typeof(string))
			{
			}

			#region IComparable implementation

			public int CompareTo(object obj)
			{
				// A comparison with anything that is not a PluginsListStore returns 0, as if the
				// two were equal.
				if (!(obj is PluginsListStore)) {
					return 0;
				}

				PluginsListStore otherStore = (PluginsListStore)obj;

				TreeIter iter;
				string s1;
				if (GetIterFirst(out iter)) {
					s1 = GetValue(iter, 0) as string;
				} else {
					s1 = null;
				}

				string s2;
				if (otherStore.GetIterFirst(out iter)) {
					s2 = otherStore.GetValue(iter, 0) as string;
				} else {
					s2 = null;
				}

				// An empty store counts as null; string.CompareTo(null) returns a positive value,
				// so an empty store sorts before a non-empty one.
				if (s1 != null)
					return s1.CompareTo(s2);
				else if (s2 != null)
					return -s2.CompareTo(s1);

				return 0;
			}

			#endregion

			public override string ToString()
			{
				TreeIter iter;

				if (GetIterFirst(out iter)) {
					StringBuilder sb = new StringBuilder();
					bool atFirst = true;
					do {
						if (!atFirst) {
							sb.Append(",");
						}
						atFirst = false;

						string toAppend = GetValue(iter, 0) as string;

						// A null row still gets its comma, so the rows "a", null and "b" give
						// "a,,b".
						if (toAppend != null) {
							sb.Append(toAppend);
						}
					} while (IterNext(ref iter));
					return sb.ToString();
				}
				return string.Empty;
			}
		}
	}
}
