/*
 * Validates filter specifications. A spec is split on semicolons and commas, and it is valid only
 * if every part passes isValidFilter on its own.
 */
using System;

namespace com.garmevan.console.backupagentsview
{
	public class Filter
	{
		public static bool isValidFilterSpec(string filter)
		{
			if (string.IsNullOrEmpty(filter))
			{
				return false;
			}

			// For example, "*.doc;*.xls" gives two parts, and both pass. A trailing separator, as
			// in "*.doc;", leaves an empty part, which makes the whole spec invalid.
			string[] part = filter.Split(new char[] { ';', ',' });
			for (int i = 0; i < part.Length; ++i)
			{
				if (!isValidFilter(part[i]))
				{
					return false;
				}
			}
			return true;
		}

		public static bool isValidFilter(string filter)
		{
			if (filter == null)
			{
				return false;
			}
			filter = filter.Trim();
			if (filter.Length == 0)
			{
				return false;
			}

			int starPos = filter.IndexOf('*');
			int ndx = filter.IndexOf('.');
			// A star is allowed only as the first character: "*.txt" passes, while "a*.txt" is
			// rejected.
			if (starPos > 0)
			{
				return false;
			}
			if (starPos == -1 && ndx < 0)
			{
				return true;
			}

			return true;
		}
	}
}
