using System;
using com.garmevan.console.common;
using Gtk;

namespace com.garmevan.console.guiutil
{
	/// <summary>
	/// Builds the search box that a view puts on its toolbar to filter one of its lists.
	/// </summary>
	public static class FilteringUI
	{
		/// <summary>
		/// Hands a text entry with a clear button to addWidget and returns the Filter it drives;
		/// every change of the text updates Filter.FilterText and then calls onChanged. name says
		/// what the list holds (for the tooltip), columns are the store columns to search.
		/// </summary>
		public static Filter CreateFilteringUI(string name, Action<Widget> addWidget, Tooltips tooltips, System.Action onChanged, params int[] columns)
		{
			Filter filter = new Filter(columns);

			HBox box = new HBox(false, 2);
			Entry entry = new Entry { WidthChars = 20 };
			tooltips.SetTip(entry, "Type to filter the " + name + " list", null);
			Button clear = new Button(new Image(ImageStock.ClearSearchFilter.Filename)) { Relief = ReliefStyle.None };
			tooltips.SetTip(clear, "Clear the filter", null);

			entry.Changed += (sender, e) =>
			{
				filter.FilterText = entry.Text;
				onChanged();
			};
			clear.Clicked += (sender, e) => entry.Text = string.Empty;

			box.PackStart(entry, false, false, 0);
			box.PackStart(clear, false, false, 0);
			box.ShowAll();

			addWidget(box);
			return filter;
		}
	}
}
