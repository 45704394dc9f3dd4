/*
 * A horizontal box with two labels, one packed at the start and one at the end. Only the second
 * label is exposed, so callers can update its text.
 */
using Gtk;

namespace com.garmevan.console.accountsview
{
	public partial class AccountsView
	{
		private class TabLabelDouble : HBox
		{
			private readonly Label _text1;
			private readonly Label _text2;

			public TabLabelDouble(string text1, string text2) : base(false, 2)
			{
				// Create text label
				_text1 = new Label(text1);
				_text2 = new Label(text2);
				PackStart(_text1);
				PackEnd(_text2);
				ShowAll();
			}

			public Label Text2
			{
				get { return _text2; }
			}
		}
	}
}
