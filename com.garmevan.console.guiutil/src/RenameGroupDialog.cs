/*
 * A save-layout dialog that asks for a new group name in one entry capped at 100 characters. Every
 * edit strips a fixed set of punctuation before validation, and key releases run the same check.
 * Ok is enabled only while the trimmed text is non-empty and differs, ignoring case, from the name
 * last assigned through GroupName. Assigning GroupName records that value as the old name and
 * disables Ok until the text changes.
 */
using System;
using Gtk;

namespace com.garmevan.console.guiutil
{
	public class RenameGroupDialog : SaveLayoutDialog
	{
		private readonly Entry _groupName;
		private string oldName;

		public RenameGroupDialog( string title, Window owner)
			:base( title, owner, 
				Stock.Ok, ResponseType.Ok, 
				Stock.Cancel, ResponseType.Cancel)
		{
			Table table = new Table(2, 1, false)
			{ 
				RowSpacing = 5, ColumnSpacing = 5,
				BorderWidth = 10 
			};

			var label = new Label("New Name:")
				{ Xalign = 0, Yalign = 1};
			table.Attach( label, 0, 1, 0, 1);

			_groupName = new Entry(100) 
			{
				ActivatesDefault = true
			};
			_groupName.SetSizeRequest(300, -1);
			_groupName.Changed += OnChanged;
			_groupName.KeyReleaseEvent+=OnKeyRelease;
			table.Attach( _groupName, 0, 1, 1, 2 );
			
			label.MnemonicWidget=_groupName;

			VBox.PackStart(table, false, false, 0);
			TypeHint = Gdk.WindowTypeHint.Menu;
			// The second action-area child becomes the default widget.
			Default = ActionArea.Children[1];
			DefaultResponse = ResponseType.Ok;
		}

		private void OnKeyRelease(object o, KeyReleaseEventArgs args)
		{
			// With old name "Team", typing " team " trims to "team", matches ignoring case, and
			// keeps Ok disabled; while oldName is still null, any non-blank text enables Ok.
			SetResponseSensitive(ResponseType.Ok, _groupName.Text.Length <= 100 && _groupName.Text.Trim().Length > 0 && !_groupName.Text.Trim().Equals(oldName, StringComparison.OrdinalIgnoreCase));
		}

		public string GroupName
		{
			// Returns the trimmed text, so surrounding spaces never reach the caller.
			get { return _groupName.Text.Trim(); }
			set
			{
				_groupName.Text = value;
				oldName = value;
				SetResponseSensitive(ResponseType.Ok, false);
			}
		}

		private void OnChanged(object sender, EventArgs e)
		{
			string st=FilterChars(_groupName.Text);
			if( st!=_groupName.Text)
			{
				// Assigning Text raises Changed again; that second pass finds nothing to strip, so
				// it does not repeat.
				_groupName.Text=st;
			}
			SetResponseSensitive(ResponseType.Ok, _groupName.Text.Length<=100 && _groupName.Text.Trim().Length>0 && !_groupName.Text.Trim().Equals(oldName, StringComparison.OrdinalIgnoreCase));
		}
		private string FilterChars(string s)
		{
			s=s.Replace("*", "");
			s=s.Replace("/", "");
			s=s.Replace("\\", "");
			s=s.Replace("<", "");
			s=s.Replace(">", "");
			s=s.Replace("|", "");
			s=s.Replace("'", "");
			s=s.Replace("\"", "");
			s=s.Replace("?", "");
			s=s.Replace(":", "");
			s=s.Replace("_", "");
			s=s.Replace("&", "");
			s=s.Replace("#", "");
			s=s.Replace("@", "");
			s=s.Replace("!", "");
			return s;
		}

		
	}
}
