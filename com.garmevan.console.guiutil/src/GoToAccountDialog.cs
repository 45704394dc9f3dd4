/*
 * Asks for a group path, account name or account GUID. Ok is enabled only when the typed text is
 * within the length bounds and differs from the name last set through AccountName. A "..." button
 * opens a search dialog that queries the active account server for groups or accounts and lists
 * their paths. Choosing a row and pressing Ok copies that path into the entry. The entry's Changed
 * and KeyRelease handlers both recompute whether Ok is enabled.
 */
using System;
using System.Linq;
using com.garmevan.REST;
using Gtk;
using Gdk;
using com.garmevan.console.common;
using Window = Gtk.Window;


namespace com.garmevan.console.guiutil
{
	public class GoToAccountDialog : SaveLayoutDialog
	{
		private readonly Entry _accountName;
		string oldName;
		SearchObjectDialog collectionPicker;
		ListStore groupPickerStore;
		private readonly Window _mainWindow;

		public GoToAccountDialog (string title, Window owner) : 
		base (title, owner, Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel)
		{
		
			this._mainWindow = owner;
			uint top = 0;
			uint bottom = 1;
			
			Table ipsTable = new Table (2, 2, false) {
				RowSpacing = 5,
				ColumnSpacing = 5,
				BorderWidth = 10
			};

			Label pcName = new Label ("Group Path, Account Name or Account GUID:"); 
			pcName.SetAlignment (0f, 1f);
			ipsTable.Attach (pcName, 0, 1, top, bottom);

			
			// Caps the entry at 250 characters, which matches the upper bound in both enabling
			// checks.
			_accountName = new Entry (250){ActivatesDefault = true};
			_accountName.SetSizeRequest(300, -1);
			_accountName.Changed += OnChanged;
			_accountName.KeyReleaseEvent += OnKeyRelease;    
			ipsTable.Attach (_accountName, 0, 1, bottom, bottom + 1);
			pcName.MnemonicWidget = _accountName;

			Button btnPickAdminGroups = new Button();
			btnPickAdminGroups.Label = "...";
			btnPickAdminGroups.Pressed += btnPickAdminGroups_Pressed;
			ipsTable.Attach(btnPickAdminGroups, 1, 2, bottom, bottom +1);

			VBox.PackStart (ipsTable, false, false, 0);
			

			TypeHint = WindowTypeHint.Menu;

			Default = ActionArea.Children [1];
			DefaultResponse = ResponseType.Ok;
		}

		
		void OnKeyRelease(object o, KeyReleaseEventArgs args)
		{ 
			// Recomputed after each key release: Ok needs 3 to 250 characters of raw text, and the
			// trimmed text must differ from oldName, ignoring case.
			SetResponseSensitive (ResponseType.Ok, _accountName.Text.Length < 251 && _accountName.Text.Length > 2 && !_accountName.Text.Trim().Equals(oldName, StringComparison.OrdinalIgnoreCase));
		}
		
		public string AccountName
		{
			get => _accountName.Text.Trim();
			// The text is written before oldName is updated, so the Changed event it raises
			// compares against the previous name. The final call then disables Ok regardless,
			// until the user enters a different value.
			set
			{
				_accountName.Text = value;
				oldName = value;
				SetResponseSensitive(ResponseType.Ok, false);
			}
		}

		void OnChanged (object sender, EventArgs e)

		{
			 
			// Same rule as OnKeyRelease, except that it needs at least 4 characters.
			SetResponseSensitive (ResponseType.Ok, _accountName.Text.Length < 251 && _accountName.Text.Length > 3 && !_accountName.Text.Trim().Equals(oldName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The callback runs for each search request. Blank search text is ignored, and account
		/// results are turned into "BackupGroup\AccountName" paths. The store is refilled only when
		/// results arrive, and a result count equal to the page size brings up a notice that only
		/// those rows came back. Errors are shown in an info dialog.
		/// </summary>
		void btnPickAdminGroups_Pressed(object sender, EventArgs e)
		{
			groupPickerStore = new ListStore(typeof(string));
			AccountServerInfo nsi = AccountServerManager.Instance.ActiveServer;
			collectionPicker = new SearchObjectDialog("Search", _mainWindow, groupPickerStore,
				(o, args) =>
				{
					if(string.IsNullOrWhiteSpace(collectionPicker.SearchText))
						return;
					try
					{
						dtoGroupPath[] groups = null;
						if(collectionPicker.GroupSearch)
						{
							AsGroupsApi asGroups = new AsGroupsApi(AccountServerManager.Instance.ActiveServer);
							groups = asGroups.GroupSearch(collectionPicker.SearchText, nsi.OdataPageSize);
						}
						else
						{   
							AsAccountsApi asAccounts = new AsAccountsApi(AccountServerManager.Instance.ActiveServer);
							var accounts = asAccounts.AccountSearch(collectionPicker.SearchText, nsi.OdataPageSize);
							if(accounts != null)
								groups = accounts.Select(account => new dtoGroupPath { GroupPath = account.BackupGroup + "\\" + account.AccountName}).ToArray();
						}
						if(groups != null)
						{
							collectionPicker.m_okBtn.Sensitive = groups.Length != 0;
							groupPickerStore.Clear();
							foreach(var group in groups)
								groupPickerStore.AppendValues(group.GroupPath);

							if(groups.Length == nsi.OdataPageSize)
								DialogUtils.ShowInfoDialog(_mainWindow, $"Only the first {nsi.OdataPageSize} rows were returned", false);
						}
					}
					catch(Exception ex)
					{
						DialogUtils.ShowInfoDialog(_mainWindow, ex.Message, false);
					}
				}, true);
			var result = collectionPicker.Run();

			if (result == (int)ResponseType.Ok)
			{
				// Without a selected row, iter stays TreeIter.Zero and the entry is left
				// unchanged.
				collectionPicker.ListView.Selection.GetSelected(out TreeIter iter);
				if(!iter.Equals(TreeIter.Zero))
				{
					_accountName.Text = (string)groupPickerStore.GetValue(iter, 0);
				}
			}
			collectionPicker.Destroy();
		}
	}
}
