using System;
using Gtk;

namespace com.garmevan.console.guiutil
{
	/// <summary>
	/// The search text of a list's filter box and the store columns it is matched against; used as
	/// (part of) the visible function of a TreeModelFilter.
	/// </summary>
	public class Filter
	{
		private readonly int[] columns;

		public Filter(int[] columns)
		{
			this.columns = columns;
		}

		/// <summary>
		/// The text typed in the filter box; null until something has been typed.
		/// </summary>
		public string FilterText { get; set; }

		/// <summary>
		/// True when no text is set, or when one of the columns contains the text, ignoring case.
		/// </summary>
		public bool FilterColumns(TreeModel model, TreeIter iter)
		{
			if (string.IsNullOrEmpty(FilterText))
				return true;

			foreach (int column in columns)
			{
				string value = model.GetValue(iter, column)?.ToString();
				if (value != null && value.IndexOf(FilterText, StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}

			return false;
		}
	}
}
