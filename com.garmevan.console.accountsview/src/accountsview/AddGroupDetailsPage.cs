/*
 * Builds and validates a wizard step that collects a new group's name, create key, storage limit,
 * default account size and the location where the group's new accounts go. The constructor records
 * the active account server's pool support and rights. InitializeComponent then builds the widgets
 * and, when locations may be listed, fills the location combo through blocking server calls. The
 * combo's entries are mirrored in _fsItems, and its Changed handler turns the chosen entry into
 * the Selected* properties that ValidatePage checks. Public properties read the live widgets once
 * they exist and fall back to constructor values before that.
 */
using System;
using System.Collections.Generic;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.REST;
using com.garmevan.REST.Structs;
using com.garmevan.rpc;
using Gdk;
using Gtk;
using System.Linq;
using CookComputing.XmlRpc;
using StoragePool = com.garmevan.console.guiutil.StoragePool;

namespace com.garmevan.console.accountsview
{
	public class AddGroupDetailsPage: WizardPage
	{
		private static readonly string stepDescription = null;
		private static readonly string stepName = ResMan.GetString("Add_Group");
		private const string step = "AddNewGroupDetailsPage";

		private Entry _groupname;
		private Entry _createKey;
		private RadioButton _storageLimitAutomatic;
		private RadioButton _storageLimitNotAutomatic;
		private SpinButton _storageLimitSize;
		private SpinButton _defaultAccountSize;
		private ComboBox _newAccountsLocation;
		private Label _errorMessage;
		/// <summary>
		/// Storage pools loaded by AddPoolsList; null when pools were not fetched.
		/// </summary>
		private IEnumerable<StoragePool> _pools;
		private XmlRpcStruct[] _fileServerInfo;
		private AccountServerInfo _accountServerInfo;
		private int _accountSize;

		public string GroupName { get { return _groupname.Text; } }

		public string CreateKey { get { return _createKey.Text; } }

		/// <summary>
		/// Storage limit in GB: the spin button's value once the widgets are built, otherwise the
		/// stored default of 10.
		/// </summary>
		public int MaxTotal
		{
			get { return _storageLimitSize != null ? _storageLimitSize.ValueAsInt : _maxTotal; }
			set
			{
				_maxTotal = value;
				// Clamped to at least 1, so 0 or -3 become 1.
				if (_maxTotal < 1)
					_maxTotal = 1;

				if (_storageLimitSize != null)
				{
					// _isInitialised is cleared while the spin button is adjusted, so
					// OnStorageLimitSizeChanged does not switch the radio to Limited to if it
					// fires on the value or range change; the previous state is restored
					// afterwards.
					bool wasInitialised = _isInitialised;
					_isInitialised = false;
					// Only small limits are written into the value: MaxTotal = 5 sets value 5 and
					// range 1..5, while MaxTotal = 50 keeps the current value and sets the range
					// to 1..50.
					if (value < 10)
						_storageLimitSize.Value = _maxTotal;
					_storageLimitSize.SetRange(1, _maxTotal);
					_isInitialised = wasInitialised;

					// With a fixed limit, the default account size may not exceed the group limit.
					if (_storageLimitNotAutomatic.Active)
						_defaultAccountSize.SetRange(1, _maxTotal);
				}
			}
		}

		/// <summary>
		/// Spin value in GB times 1024, so 3 yields 3072; before the widgets exist the
		/// constructor's value is returned unchanged.
		/// </summary>
		public int AccountSize { get { return _defaultAccountSize != null ? _defaultAccountSize.ValueAsInt * 1024 : _accountSize; } }

		/// <summary>
		/// Reports Automatic until the widgets exist.
		/// </summary>
		public bool IsAutomatic { get { return _storageLimitAutomatic != null ? _storageLimitAutomatic.Active : true; } }

		public string SelectedDefaultBackupServer { get; private set; }

		public int? SelectedDefaultStoragePoolId { get; private set; }

		public bool SelectedDefaultBackupServerIsPool { get; private set; }

		/// <summary>
		/// Runs parallel to the location combo's entries, so a combo index selects the matching
		/// tuple: Item1 is the raw name without its display prefix, and Item2 marks a storage pool.
		/// </summary>
		private readonly List<Tuple<string, bool>> _fsItems = new List<Tuple<string, bool>>();

		// Default value of Storage Limit SpinButton
		private int _maxTotal = 10;
		private readonly int _parentGroupId;
		private readonly bool _isCollectionPoolsSupported;
		private readonly bool _isPoolsSupported;
		private readonly bool _canGetFileServers;
		private readonly bool _canGetStorageServers;
		private const string TextPool = "Pool: ";
		private const string TextSs = "StorageServer: ";
		private bool _isInitialised;

		public AddGroupDetailsPage(Wizard wizard, int parentGroupId, string selectedDefaultBackupServer, int? selectedDefaultStoragePoolId,
			int defaultAccountSize): base (step, stepName, stepDescription, wizard)
		{
			_parentGroupId = parentGroupId;
			_accountServerInfo = AccountServerManager.Instance.ActiveServer;
			SelectedDefaultBackupServer = selectedDefaultBackupServer;
			SelectedDefaultStoragePoolId = selectedDefaultStoragePoolId;
			_accountSize = defaultAccountSize;

			// Without an active server every capability flag stays false, so InitializeComponent
			// shows the location row with only the empty and Automatic entries.
			if (_accountServerInfo != null)
			{
				_isCollectionPoolsSupported = _accountServerInfo.IsCollectionPoolsSupported;
				_isPoolsSupported = _accountServerInfo.IsPoolsSupported;
				_canGetFileServers = _accountServerInfo.UserHasRight("service.getfileservers");
				_canGetStorageServers = _accountServerInfo.UserHasRight("service.getstorageservers");
			}
		}

		/// <summary>
		/// Builds the form in an 8-row table, advancing rowNumber row by row; _isInitialised is set
		/// last, so value changes made while building do not select the Limited to radio.
		/// </summary>
		public override void InitializeComponent()
		{
			uint rowNumber = 0;
			_accountServerInfo = AccountServerManager.Instance.ActiveServer;

			// Group details frame
			Frame frame = new Frame(ResMan.GetString("Add_New_Group")) { BorderWidth = 3 };
			HBox box = new HBox { BorderWidth = 10 };
			Table table = new Table(8, 2, false) { RowSpacing = 5, ColumnSpacing = 5 };
			Label label;
			box.PackStart(table, true, true, 0);

			label = new Label(ResMan.GetString("Name"));
			label.SetAlignment(0, 0);
			table.Attach(label, 0, 1, rowNumber, rowNumber + 1);
			_groupname = new Entry();
			_groupname.Changed += OnNameEntryChanged;
			_groupname.ActivatesDefault = true;
			_groupname.Text = string.Empty;
			_groupname.MaxLength = 100;
			table.Attach(_groupname, 1, 2, rowNumber, rowNumber + 1);

			label = new Label(ResMan.GetString("Create_Key"));
			label.SetAlignment(0, 0);
			table.Attach(label, 0, 1, ++rowNumber, rowNumber + 1);
			_createKey = new Entry();
			_createKey.Changed += OnKeyEntryChanged;
			_createKey.ActivatesDefault = true;
			_createKey.Text = string.Empty;
			_createKey.MaxLength = 50;
			table.Attach(_createKey, 1, 2, rowNumber, rowNumber + 1);

			label = new Label(ResMan.GetString("Storage_Limit"));
			label.SetAlignment(0, 0);
			table.Attach(label, 0, 1, ++rowNumber, rowNumber + 1);

			_storageLimitAutomatic = new RadioButton(ResMan.GetString("Automatic"));
			_storageLimitAutomatic.Toggled += OnStorageLimitAutomaticToggled;
			table.Attach(_storageLimitAutomatic, 1, 2, rowNumber, rowNumber + 1);

			label = new Label(ResMan.GetString("Storage_is_limited_by_the_SP_Activation")); // automatic notice:
			label.SetAlignment(0, 1);
			table.Attach(label, 1, 2, ++rowNumber, rowNumber + 1);
			
			_storageLimitNotAutomatic = new RadioButton(_storageLimitAutomatic, ResMan.GetString("Limited to"));
			_storageLimitNotAutomatic.Toggled += OnStorageLimitNotAutomaticToggled;
			_storageLimitSize = new SpinButton(1, _maxTotal, 1);
			_storageLimitSize.ValueChanged += OnStorageLimitSizeChanged;
			_storageLimitSize.Value = 10;
			label = new Label("GB");
			label.Justify = Justification.Center;
			label.SetAlignment(0, 0.5f);
			HBox hbox = new HBox(false, 5);
			hbox.PackStart(_storageLimitNotAutomatic, false, false, 0);
			hbox.PackStart(_storageLimitSize, false, false, 0);
			hbox.PackEnd(label);
			table.Attach(hbox, 1, 2, ++rowNumber, rowNumber + 1);
			
			label = new Label(ResMan.GetString("Default Account Size"));
			label.SetAlignment(0, 0);
			table.Attach(label, 0, 1, ++rowNumber, rowNumber + 1);
			_defaultAccountSize = new SpinButton(1, 65536, 1);
			_defaultAccountSize.ValueChanged += OnDefaultAccountSizeChanged;
			_defaultAccountSize.ActivatesDefault = true;
			_defaultAccountSize.Text = string.Empty;
			_defaultAccountSize.Value = Math.Ceiling(_accountSize/1024.0);
			label = new Label("GB");
			label.Justify = Justification.Center;
			label.SetAlignment(0, 0.5f);

			hbox = new HBox(false, 5);
			hbox.PackStart(_defaultAccountSize, false, false, 0);
			hbox.PackEnd(label);
			table.Attach(hbox, 1, 2, rowNumber, rowNumber + 1);

			if (!_isPoolsSupported || _canGetStorageServers)
			{
				label = new Label(ResMan.GetString("Location_for_new_accounts"));
				label.SetAlignment(0, 0);
				table.Attach(label, 0, 1, ++rowNumber, rowNumber + 1);
				_newAccountsLocation = ComboBox.NewText();
				_newAccountsLocation.Changed += OnNewAccountsLocationChanged;
				EventBox eventBox = new EventBox();
				eventBox.ModifyBg(Gtk.StateType.Normal, new Gdk.Color(171, 173, 179));
				HBox hbox2 = new HBox { BorderWidth = 1 };
				hbox2.Add(_newAccountsLocation);
				eventBox.Add(hbox2);
				table.Attach(eventBox, 1, 2, rowNumber, rowNumber + 1);

				// Error message label
				_errorMessage = new Label();
				_errorMessage.ModifyFg(Gtk.StateType.Normal, new Gdk.Color(255, 0, 0));
				_errorMessage.SetAlignment(0, 0);
				table.Attach(_errorMessage, 0, 2, ++rowNumber, rowNumber + 1);

				AddPoolsList();
			}
			frame.Add(box);
			this.PackStart(frame, false, false, 0);
			this.Shown += (sender, args) => _groupname.GrabFocus();
			_isInitialised = true;
		}

		/// <summary>
		/// When the location row was not built, the page is valid without further checks; otherwise
		/// the location, name and key are checked in that order.
		/// </summary>
		protected override bool ValidatePage()
		{
			if (_errorMessage != null)
				_errorMessage.Text = "";
			if (!_isPoolsSupported || _canGetStorageServers)
			{
				if (SelectedDefaultBackupServerIsPool)
				{
					// Empty pool has ID of 0
					if (!SelectedDefaultStoragePoolId.HasValue || SelectedDefaultStoragePoolId.Value == 0)
						return false;
					// A pool entry is followed by its storage servers, so the next entry shows
					// whether the pool has any. If the pool is last (index equals Count) or the
					// next entry is another pool, the pool is rejected. Example: entries [empty,
					// Pool A, Pool B, server] with Pool A at 1 give index 2, a pool, so Pool A
					// fails.
					int index = _newAccountsLocation.Active + 1;
					if (_fsItems.Count == index || (_fsItems.Count > index && _fsItems[index].Item2))
					{
						_errorMessage.Text = "Please select a Storage Pool that contains at least one StorageServer";
						return false;
					}
				}
				else
				{
					// Any non-null server passes, including the Automatic entry's text in the list
					// used when pools are not supported.
					if (SelectedDefaultBackupServer == null)
					{
						_errorMessage.Text = "Please select a Location for New Accounts";
						return false;
					}
				}

				if(_groupname == null || String.IsNullOrWhiteSpace(_groupname.Text))
				{
					return false;
				}
				if (_createKey == null || string.IsNullOrWhiteSpace(_createKey.Text))
				{
					return false;
				}
				if (_createKey != null && _createKey.Text.Length > 50)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Fills the location combo, always starting with the empty entry at index 0, then
		/// preselects the constructor's server name or pool id; setting the selection raises
		/// Changed, which recomputes the Selected* properties.
		/// </summary>
		private void AddPoolsList()
		{
			// Add empty item
			AddItemToFSComboBox(string.Empty, false);
			if (_isPoolsSupported)
			{
				// The user is allowed to create an account on a storage server if he can get them
				if (_canGetStorageServers)
				{
					NSServiceXmlRPC nsServiceXmlRPC = GetNSServiceXmlRPC();
					// Begin is followed at once by End, so this call blocks the UI thread until
					// the server replies.
					var result = nsServiceXmlRPC.BeginGetStorageServers(null, null);
					_fileServerInfo = nsServiceXmlRPC.EndGetStorageServers(result);
					// For a subgroup on servers with per-group pools, only the pools marked
					// Selected for the parent group are offered; otherwise every pool is offered.
					if (_isCollectionPoolsSupported && _parentGroupId > 0)
					{
						AsGroupsApi api = new AsGroupsApi(_accountServerInfo);
						var availablePools = api.GetStoragePoolsForGroup(_parentGroupId);
						_pools = availablePools.Where(item => item.Selected).Where(pool => pool.Selected).Select(p => new StoragePool(p));
					}
					else
					{
						AsStorageApi api = new AsStorageApi(_accountServerInfo);
						var storagePools = api.GetStoragePools();
						_pools = storagePools.Select(p => new StoragePool(p));
					}
					AddPoolsToFSComboBox(_pools, _fileServerInfo);
				}
			}
			else
			{
				AddItemToFSComboBox(ResMan.GetString("Automatic"), false);
				// The user is allowed to create an account on a file server if he can get them
				if (_canGetFileServers)
				{
					IEnumerable<string> servers = FetchFileServers();
					foreach (string server in servers)
						AddItemToFSComboBox(server, false);
				}
			}

			if (!string.IsNullOrEmpty(SelectedDefaultBackupServer))
			{
				// An unmatched name leaves index 0, which selects the empty entry.
				int index = 0;
				for(int i=0; i<_fsItems.Count; i++)
				{
					if (_fsItems[i].Item1 != SelectedDefaultBackupServer)
						continue;
					index = i;
					break;
				}
				SetFSCombo(index);
			}
			else if (SelectedDefaultStoragePoolId.HasValue)
			{
				SetFSCombo(SelectedDefaultStoragePoolId.Value, true);
			}
			else
			{
				// Select the empty item in the combo box
				SetFSCombo(0);
			}
		}

		private IEnumerable<string> FetchFileServers()
		{
			var service = GetNSServiceXmlRPC();
			var result = service.BeginRefreshFileServers(null, null);
			// Same Begin/End pattern, blocking until the list arrives.
			var servers = service.EndRefreshServers(result);
			return servers;
		}

		private NSServiceXmlRPC GetNSServiceXmlRPC()
		{
			// Creates a new client on each call, using the active server's URL, user name and
			// password.
			return new NSServiceXmlRPC(_accountServerInfo.Url, _accountServerInfo.UserName, _accountServerInfo.Password, false);
		}

		/// <summary>
		/// Each pool entry is followed by the servers whose StoragePoolId equals the pool's Id,
		/// shown as Ip:Port; servers without that key are left out. ValidatePage relies on this
		/// order.
		/// </summary>
		private void AddPoolsToFSComboBox(IEnumerable<StoragePool> pools, XmlRpcStruct[] fileServerInfo)
		{
				foreach (var item in pools)
				{
					AddItemToFSComboBox(item.Name, true);
					foreach (var fileServer in fileServerInfo)
					{
						if (fileServer.ContainsKey("StoragePoolId") && item.Id == (int)fileServer["StoragePoolId"])
							AddItemToFSComboBox(fileServer["Ip"] + ":" + fileServer["Port"]);
					}
				}
			}

		private void AddItemToFSComboBox(string fsName, bool isPool = false)
		{
			// Pools are prefixed with "Pool: " and the first entry gets no prefix. Every later
			// non-pool entry gets "StorageServer: ", indented by two spaces when pools were
			// loaded.
			string prepend = string.Empty;
			if (isPool)
			{
				prepend = TextPool;
			}
			else if (_fsItems.Count != 0)
			{
				prepend = _pools?.Count() > 0 ? "  " + TextSs : TextSs;
			}
			_newAccountsLocation.AppendText(prepend + fsName);
			_fsItems.Add(new Tuple<string, bool>(fsName, isPool));
			
		}

		/// <summary>
		/// With isPoolId set, index is a pool id: the pool with that id is looked up in _pools and
		/// its pool entry is selected by name; an unknown id selects the empty entry.
		/// </summary>
		private void SetFSCombo(int index, bool isPoolId = false)
		{		
			if (isPoolId)
			{
				foreach (var pool in _pools)
				{
					if (pool.Id != index)
						continue;
					for (int i = 0; i < _fsItems.Count; i++)
					{
						if(_fsItems[i].Item1 == pool.Name && _fsItems[i].Item2)
						{
							_newAccountsLocation.Active = i;
							return;
						}			   
					}
				}
				_newAccountsLocation.Active = 0;
			}

			else
				_newAccountsLocation.Active = index;
		}

		private void OnNewAccountsLocationChanged(object sender, EventArgs e)
		{
			// The choice is rebuilt from scratch, so an earlier pool or server never survives a
			// change.
			SelectedDefaultBackupServer = null;
			SelectedDefaultStoragePoolId = null;
			SelectedDefaultBackupServerIsPool = false;
			if (_newAccountsLocation.Active > 0)
			{
				var selected = _fsItems[_newAccountsLocation.Active];
				if (string.IsNullOrEmpty(selected.Item1))
					return;
				if (selected.Item2)
				{
					string poolName = selected.Item1;
					SelectedDefaultBackupServerIsPool = true;
					// The id comes from the first pool whose name matches case-insensitively.
					SelectedDefaultStoragePoolId = _pools.Where(item => poolName.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)).Select(item => item.Id).First();
				}
				else
				{
					SelectedDefaultBackupServer = selected.Item1;
				}
			}

			SetActionAreaState(ValidatePage());
		}

		private void OnStorageLimitAutomaticToggled(object sender, EventArgs e)
		{
			// Automatic allows up to 9999 GB per account, while Limited to caps it at the current
			// group limit, e.g. 20 GB.
			_defaultAccountSize.SetRange(1, _storageLimitAutomatic.Active ? 9999 : _maxTotal);
		}

		private void OnStorageLimitNotAutomaticToggled(object sender, EventArgs e)
		{			
			// Same computation as the Automatic handler, so the range is right whichever button
			// raises Toggled.
			_defaultAccountSize.SetRange(1, _storageLimitAutomatic.Active ? 9999 : _maxTotal);
		}

		private void OnStorageLimitSizeChanged(object sender, EventArgs e)
		{			
			// The spin value becomes the new cap; after construction, any edit also selects
			// Limited to.
			_maxTotal = _storageLimitSize.ValueAsInt;
			if (_isInitialised)
				_storageLimitNotAutomatic.Active = true;			
			// The null check covers the first Value assignment in InitializeComponent, which runs
			// before the account size spin button exists.
			if(_defaultAccountSize!=null && _storageLimitNotAutomatic.Active)
				_defaultAccountSize.SetRange(1, _maxTotal);
		}

		private void OnDefaultAccountSizeChanged(object sender, EventArgs e)
		{
			// Kept as GB times 1024, matching the AccountSize getter.
			_accountSize = _defaultAccountSize.ValueAsInt * 1024;
		}

		private void OnNameEntryChanged(object sender, EventArgs e)
		{
			// Rejected characters are stripped, and writing Text back raises Changed again;
			// because the comparison ignores case, a result that differs only in case is not
			// written back.
			string filteredText = AccountUtils.FilterAccountNameChars(_groupname.Text);

			if (!String.Equals(filteredText, _groupname.Text, StringComparison.InvariantCultureIgnoreCase))
				_groupname.Text = filteredText;

			SetActionAreaState(ValidatePage());
		}

		private void OnKeyEntryChanged(object sender, EventArgs e)
		{
			SetActionAreaState(ValidatePage());
		}
	}
}
