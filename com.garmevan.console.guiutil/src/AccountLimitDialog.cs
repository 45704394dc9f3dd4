/*
 * Modal OK/Cancel dialog that asks for a size, possibly fractional, and exposes it as that number
 * times 1024 rounded to an int. Typing is filtered as it is inserted: the separator the current
 * culture does not use is swapped for the one it does, and a single character other than a digit,
 * dot or comma, or a second separator, is removed again.
 */
using System;
using System.Drawing;
using Gtk;
using Rectangle = Gdk.Rectangle;

namespace com.garmevan.console.guiutil
{
	public class AccountLimitDialog : SaveLayoutDialog
	{
		private readonly string decimalSymbol = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
		private readonly Entry _limit;
		private readonly string illegalDecimalSymbol;

		public int Limit
		{
			// Parsing uses the current culture, so "1.5" with a dot separator gives 1536; empty
			// text makes double.Parse throw.
			get { return Convert.ToInt32(double.Parse(_limit.Text) * 1024.0); }
			// Up to three decimals are kept, so 1536 shows as "1.5" and 1000 as "0.977".
			set { _limit.Text = (value / 1024.0).ToString("######0.###"); }
		}

		private void _limit_TextInserted(object o, TextInsertedArgs args)
		{
			// The handler unhooks itself while it rewrites Text, since that rewrite would
			// otherwise raise this event again; the finally block reattaches it.
			TextInsertedHandler Delegate = _limit_TextInserted;
			_limit.TextInserted -= Delegate;
			try
			{
                var localistedChar = args.Text.Replace(illegalDecimalSymbol, decimalSymbol);
                _limit.Text = _limit.Text.Replace(illegalDecimalSymbol, decimalSymbol);
                int decimalSymbolIndex = _limit.Text.IndexOf(decimalSymbol, StringComparison.Ordinal);
				// && binds tighter than ||: the first clause rejects a single inserted character
				// outside digits, dot and comma, the second a separator when another one already
				// follows the first.
				if (args.Length == 1 && "1234567890.,".IndexOf(localistedChar, StringComparison.Ordinal) == -1 || localistedChar == decimalSymbol && _limit.Text.IndexOf(decimalSymbol, decimalSymbolIndex + 1, StringComparison.Ordinal) != -1)
				{
					_limit.Text = _limit.Text.Remove(args.Position - 1, 1);
					_limit.Position--;
				}
			}
			finally
			{
				_limit.TextInserted += Delegate;
			}
		}

		public AccountLimitDialog(string title, Gtk.Window owner) : base(title, owner, new object[4]
		{
			Stock.Ok,
			ResponseType.Ok,
			Stock.Cancel,
			ResponseType.Cancel
		})
		{
			var table = new Table(2u, 1u, false)
			{
				RowSpacing = 5u,
				ColumnSpacing = 5u
			};
			table.BorderWidth = 10u;
			Table table2 = table;
			var label = new Label("Enter a new size in GB:")
			{
				Xalign = 0f,
				Yalign = 1f
			};
			table2.Attach(label, 0u, 1u, 0u, 1u);
			_limit = new Entry(int.MaxValue)
			{
				ActivatesDefault = true
			};
			_limit.TextInserted += _limit_TextInserted;
			table2.Attach(_limit, 0u, 1u, 1u, 2u);
			label.MnemonicWidget = _limit;
			base.VBox.PackStart(table2, false, false, 0u);
			base.TypeHint = Gdk.WindowTypeHint.Menu;
			Default = ActionArea.Children[1];
            base.DefaultResponse = ResponseType.Ok;
			illegalDecimalSymbol = decimalSymbol == "." ? "," : ".";
		}
	}
}
