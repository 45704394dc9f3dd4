/*
 * Collects settings for a new group: its role (backup group or collection of groups), name,
 * storage limit, create key and default account size. Handlers on the name, key and role controls
 * filter input and keep the OK response disabled until the required fields are valid. The caller
 * runs the dialog through RunDialog and then reads the properties. Account size is shown in GB but
 * read and written in units of 1/1024 GB, and Password returns a new random string on every read.
 */
using Gtk;
using com.garmevan.console.common;
using System;
using System.Security.Cryptography;
using System.Globalization;
using Enums = com.garmevan.console.accountsview.Enums;

namespace com.garmevan.console.guiutil
{
	public class GroupAddDialog : SaveLayoutDialog
	{
		readonly Entry _accountSize;
		readonly Entry _createKey;
		readonly Entry _groupname;
		readonly SpinButton _maxTotal;
		readonly RadioButton rbBackupGroup;
		readonly RadioButton rbContainerGroup;
		/// <summary>
		/// Shown when the create key is longer than 50 characters. OnShown hides it again, because
		/// the ShowAll call in the constructor makes it visible.
		/// </summary>
		Label warnLabel;

		public Enums.GroupingType GroupingType => Enums.GroupingType.Account;

		/// <summary>
		/// A storage limit of 0 counts as automatic.
		/// </summary>
		public bool IsAutomatic => MaxTotal == 0;
	    
        public GroupAddDialog(string title, Window owner) : base(title, owner, Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel)
        {
            // OK starts disabled, and only the change handlers enable it, once a name has been
            // entered.
            SetResponseSensitive(ResponseType.Ok, false);

            var hbox = new HBox(false, 8)
            {
                BorderWidth = 8
            };
            VBox.PackStart(hbox, false, false, 0);

            var image = new Image(ImageStock.GroupNew.Name, IconSize.Dialog);
            hbox.PackStart(image, false, false, 0);

            var table = new Table(7, 2, false) { RowSpacing = 5, ColumnSpacing = 5 };
            hbox.PackStart(table, true, true, 0);

            var lbl = new Label("Role");
            lbl.SetAlignment(0.0f, 1.0f);
            table.Attach(lbl, 0, 1, 0, 1);

            // Because it is the first button in its group, this one starts active, so the backup
            // role is the default.
            rbBackupGroup = new RadioButton("Backup Group");
            rbBackupGroup.Toggled += OnBackupGroupToggled;
            table.Attach(rbBackupGroup, 1, 2, 0, 1);

            rbContainerGroup = new RadioButton(rbBackupGroup, "Collection (of groups)");
            table.Attach(rbContainerGroup, 1, 2, 1, 2);

            lbl = new Label("Name");
            lbl.SetAlignment(0.0f, 1.0f);
            table.Attach(lbl, 0, 1, 2, 3);

            _groupname = new Entry();
            _groupname.Changed += OnNameEntryChanged;
            _groupname.ActivatesDefault = true;
            _groupname.Text = string.Empty;
            _groupname.MaxLength = 100;
            table.Attach(_groupname, 1, 2, 2, 3);
            lbl.MnemonicWidget = _groupname;

            lbl = new Label("Storage Limit (GB)");
            lbl.SetAlignment(0.0f, 1.0f);
            table.Attach(lbl, 0, 1, 3, 4);

            // The range is 0 to 1,000,000 in steps of 1, with a starting value of 10.
            _maxTotal = new SpinButton(0, 1000*1000, 1);
            _maxTotal.Value = 10;
            _maxTotal.ActivatesDefault = true;
            table.Attach(_maxTotal, 1, 2, 3, 4);
            lbl.MnemonicWidget = _maxTotal;

            lbl = new Label("Create Key");
            lbl.SetAlignment(0.0f, 1.0f);
            table.Attach(lbl, 0, 1, 4, 5);

            _createKey = new Entry();
            _createKey.ActivatesDefault = true;
            _createKey.Changed += OnKeyEntryChanged;
            table.Attach(_createKey, 1, 2, 4, 5);
            lbl.MnemonicWidget = _createKey;

            warnLabel = new Label("Max 50 chars");
            warnLabel.ModifyFg(StateType.Normal, new Gdk.Color(255, 0, 0));
            warnLabel.SetAlignment(1.0f, 1.0f);
            table.Attach(warnLabel, 0, 1, 4, 5);

            lbl = new Label(ResMan.GetString("Def_Account_Size") + " (GB):");
            lbl.SetAlignment(0.0f, 1.0f);
            table.Attach(lbl, 0, 1, 5, 6);

            _accountSize = new Entry(1000);
            _accountSize.Text = "1";
            _accountSize.TextInserted += _accountSize_TextInserted;
            _accountSize.ActivatesDefault = true;
            _accountSize.PopulatePopup += PopulatePopupHandler;
            table.Attach(_accountSize, 1, 2, 5, 6);
            lbl.MnemonicWidget = _accountSize;

            hbox.ShowAll();

            _groupname.GrabFocus();

            TypeHint = Gdk.WindowTypeHint.Menu;

            // The second child of the action area becomes the default widget, so pressing Enter in
            // any entry that has ActivatesDefault set triggers it.
            var okButton = ActionArea.Children[1];
            okButton.CanDefault = true;

            DefaultResponse = ResponseType.Ok;
            Default = okButton;
        }

        protected override void OnShown()
        {
            base.OnShown();
            this.warnLabel.Hide();
        }

        /// <summary>
        /// Toggled fires both when the backup button becomes active and when it becomes inactive.
        /// The key and account size fields can only be edited for backup groups, and OK is checked
        /// again because whether a key is required depends on the role.
        /// </summary>
        void OnBackupGroupToggled(object sender, EventArgs e)
		{
			this._createKey.Sensitive = rbBackupGroup.Active;
			this._accountSize.Sensitive = rbBackupGroup.Active;
			OnNameEntryChanged(sender, e);
		}

		void _accountSize_TextInserted(object o, TextInsertedArgs args)
		{
			// The handler detaches itself while it edits the text, so its own change to Text
			// cannot call it again; the finally block reattaches it even if the edit throws.
			var ma = new TextInsertedHandler(_accountSize_TextInserted);
			_accountSize.TextInserted -= ma;
			try
			{
				// Only single-character inserts are checked. A character other than a digit or
				// '.', or a '.' that leaves two dots in the text, is removed again. For example,
				// typing '.' after "1.5" gives "1.5.", and the new dot is removed.
				if ((args.Length == 1 && "1234567890.".IndexOf(args.Text) == -1) ||
					(args.Text == "." && _accountSize.Text.IndexOf(".", _accountSize.Text.IndexOf(".") + 1) != -1))
				{
					// Deletes the character at args.Position - 1 and then moves the cursor back by
					// one.
					_accountSize.Text = _accountSize.Text.Remove(args.Position - 1, 1);
					_accountSize.Position = _accountSize.Position - 1;
				}
			}
			finally
			{
				_accountSize.TextInserted += ma;
			}
		}

		/// <summary>
		/// Runs each time the entry's context menu is built and removes its last three items, so
		/// the menu must hold at least three.
		/// </summary>
		protected static void PopulatePopupHandler(object o, PopulatePopupArgs args)
		{
			// Remove unwanted menu items
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
			args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
		}

		public string GroupName
		{
			get => _groupname.Text.Trim();
            set => _groupname.Text = value;
        }

		public string CreateKey
		{
			get => _createKey.Text.Trim();
            set => _createKey.Text = value;
        }

		public string Password
		{
			get
			{
				// Each read draws 10 fresh random bytes, so two reads give different values. The
				// Base64 form of 10 bytes is always 16 characters and ends in "==".
				var bytes = new byte[10];
				var rnd = new RNGCryptoServiceProvider();
				rnd.GetBytes(bytes);
				return Convert.ToBase64String(bytes);
			}
		}

		public int MaxTotal
		{
			get => _maxTotal.ValueAsInt;
            set
            {
	            // Values below 10 are also written into the spin button, and any value becomes the
	            // new upper limit. For example, MaxTotal = 5 gives value 5 and range 0–5, while
	            // MaxTotal = 500 keeps the current value and sets the range to 0–500.
	            if (value < 10)
		            _maxTotal.Value = value;
	            _maxTotal.SetRange(0, value);
            }
        }

		public int AccountSize
		{
			// Parses with '.' as the decimal point whatever the locale, then multiplies by 1024.
			// "1.5" gives 1536, and the default "1" gives 1024. Empty or unparsable text makes
			// double.Parse throw.
			get => Convert.ToInt32(double.Parse(_accountSize.Text, CultureInfo.InvariantCulture) * 1024);
            // This is the inverse of the getter: 1536 is shown as "1.5", with at most three
            // decimals.
            set => _accountSize.Text = (value / 1024.0).ToString("######0.###", CultureInfo.InvariantCulture);
        }

		public bool AdminGroup => rbContainerGroup.Active;

		public int RunDialog()
		{
			var result = Run();
			return result;
		}

		void OnNameEntryChanged(object sender, EventArgs e)
		{
			// Assigning the filtered text raises Changed again. On that second pass nothing is
			// left to remove, so the text is not set again.
			var filtered = FilterChars(this._groupname.Text);
			if (filtered != this._groupname.Text)
				this._groupname.Text = filtered;
			// Should not have to enter a create key if you only want to create a container
			this.SetResponseSensitive(
                ResponseType.Ok,
				this._groupname.Text.Trim() != ""
				&& (
                    (this._createKey.Text.Trim() != string.Empty && this._createKey.Text.Length <= 50)
                    || !rbBackupGroup.Active
                )
            );
		}

		void OnKeyEntryChanged(object sender, EventArgs e)
		{
			// The length is counted before trimming, so spaces count toward the 50-character
			// limit.
			if (_createKey.Text.Length > 50)
				warnLabel.Visible = true;
			else warnLabel.Visible = false;

			// OK is enabled only for a non-blank name together with a non-blank key of at most 50
			// characters.
			SetResponseSensitive(
                ResponseType.Ok,
				_groupname.Text.Trim() != ""
				&& _createKey.Text.Trim() != string.Empty
				&& _createKey.Text.Length <= 50
            );
		}

		/// <summary>
		/// Removes every occurrence of each listed character; for example, "a/b_c!" becomes "abc".
		/// </summary>
		static string FilterChars(string s)
		{
			s = s.Replace("*", "");
			s = s.Replace("/", "");
			s = s.Replace("\\", "");
			s = s.Replace("<", "");
			s = s.Replace(">", "");
			s = s.Replace("|", "");
			s = s.Replace("\'", "");
			s = s.Replace("\"", "");
			s = s.Replace("?", "");
			s = s.Replace(":", "");
			s = s.Replace("_", "");
			s = s.Replace("&", "");
			s = s.Replace("#", "");
			s = s.Replace("@", "");
			s = s.Replace("!", "");
			return s;
		}
	}
}
