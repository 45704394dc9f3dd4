/*
 * Builds a wizard page where the user chooses the location for new accounts: either a storage pool
 * or a single storage or file server. When collection pools are supported and a parent group id is
 * positive, it also lets the user choose which of the group's pools the collection uses. The
 * constructor reads the active account server's capabilities and rights. InitializeComponent
 * builds the widgets and calls AddPoolsList, which fetches servers and pools and fills the
 * location combo. The combo rows are mirrored index-for-index by _fsItems. Change handlers rebuild
 * the combo and restore the previous choice, and a new choice updates the SelectedDefault*
 * properties and revalidates the page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Gdk;
using Gtk;
using com.garmevan.REST;
using com.garmevan.rpc;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using CookComputing.XmlRpc;

namespace com.garmevan.console.accountsview
{
	public class AddCollectionPoolConfigurationPage : WizardPage
	{
		private static readonly string stepDescription = ResMan.GetString("Collection_Pools_Configuration");
		private static readonly string stepName = ResMan.GetString("Collection_Pools_Configuration");
		private const string step = "AddCollectionPoolConfigurationPage";

		/// <summary>
		/// Pool chooser widget, created only when collection pools are supported and _parentGroupId
		/// is positive; it stays null otherwise, and several handlers assume it exists.
		/// </summary>
		private StoragePoolForAccount _storagePoolsForAccount = null;
		private ComboBox _newAccountsLocation = null;
		private Label _errorMessage = null;
		private IEnumerable<StoragePool> _pools = null;

		/// <summary>
		/// Holds one entry per combo row, in the same order. Item1 is the raw name (a pool name,
		/// "ip:port", a file server or empty) and Item2 marks pool rows, so the combo's Active
		/// index is also an index into this list.
		/// </summary>
		private readonly List<Tuple<string, bool>> _fsItems = new List<Tuple<string, bool>>();
		private readonly AccountServerInfo _accountServerInfo = null;
		/// <summary>
		/// Storage server records from XML-RPC; a record with a StoragePoolId key belongs to that
		/// pool, and its Ip and Port form the row text.
		/// </summary>
		private XmlRpcStruct[] _fileServerInfo = null;
		private readonly int _parentGroupId;
		private readonly bool _isCollectionPoolsSupported = false;
		private readonly bool _isPoolsSupported = false;
		private readonly bool _canViewStorage = false;
		private readonly bool _canGetFileServers = false;
		private readonly bool _canGetStorageServers = false;
		private bool _isInitialised = false;

		private const string TextPool = "Pool: ";
		private const string TextSs = "StorageServer: ";

		public AddCollectionPoolConfigurationPage(Wizard wizard, int parentGroupId, string SelectedDefaultBackupServer, int? SelectedDefaultStoragePoolId) : base(step, stepName, stepDescription, wizard)
		{
			_accountServerInfo = AccountServerManager.Instance.ActiveServer;
			_parentGroupId = parentGroupId;
			this.SelectedDefaultBackupServer = SelectedDefaultBackupServer;
			this.SelectedDefaultStoragePoolId = SelectedDefaultStoragePoolId;

			if (_accountServerInfo != null)
			{
				_isCollectionPoolsSupported = _accountServerInfo.IsCollectionPoolsSupported;
				_isPoolsSupported = _accountServerInfo.IsPoolsSupported;
				_canGetFileServers = _accountServerInfo.UserHasRight("service.getfileservers");
				_canGetStorageServers = _accountServerInfo.UserHasRight("service.getstorageservers");
			}

			// Storage is only browsable when the user may list storage servers and the server
			// supports collection pools; AddPoolsList then reads the group's pools.
			_canViewStorage = _canGetStorageServers && _isCollectionPoolsSupported;
		}

		public override void InitializeComponent()
		{
			Frame editPaneFrame = new Frame(ResMan.GetString("Add_New_Collection")) { BorderWidth = 3 };

			HBox hBoxPage = new HBox { BorderWidth = 10 };

			Table leftTable = new Table(8, 2, false) { RowSpacing = 5, ColumnSpacing = 5 };
			hBoxPage.PackStart(leftTable, true, true, 0);

			uint rows = 0;

			if (_isCollectionPoolsSupported && _parentGroupId > 0)
			{
				_storagePoolsForAccount = new StoragePoolForAccount();

				_storagePoolsForAccount.AutomaticSelectionChanged += OnAutomaticStoragePoolSelectionChanged;
				_storagePoolsForAccount.SelectedPoolsChanged += OnStoragePoolSelectionChanged;
				_storagePoolsForAccount.BeforeSelectedPoolsChanged += ValidatePoolSelection;

				leftTable.Attach(_storagePoolsForAccount, 0, 2, rows, ++rows);
			}

			if (!_isPoolsSupported || _canGetStorageServers)
			{
				Label label = new Label(ResMan.GetString("Location_for_new_accounts"))
				{
					Xalign = 0.0F,
					Yalign = 1.0F
				};

				leftTable.Attach(label, 0, 2, rows, ++rows);

				if (_isCollectionPoolsSupported && _parentGroupId > 0)
				{
					label = new Label(ResMan.GetString("Note_the_location_must_be_related_to_a_pool_selected_above"))
					{
						Xalign = 0.0F,
						Yalign = 1.0F
					};

					leftTable.Attach(label, 0, 2, rows, ++rows);
				}

				_newAccountsLocation = ComboBox.NewText();
				_newAccountsLocation.Changed += OnLocationForNewAccountsChanged;

				EventBox outerBox = new EventBox();
				outerBox.ModifyBg(StateType.Normal, new Gdk.Color(171, 173, 179));

				HBox hBox = new HBox { BorderWidth = 1 };
				hBox.Add(_newAccountsLocation);
				outerBox.Add(hBox);

				leftTable.Attach(outerBox, 0, 2, rows, ++rows);

				_errorMessage = new Label();
				_errorMessage.ModifyFg(StateType.Normal, new Gdk.Color(255, 0, 0));
				_errorMessage.Xalign = 0.0F;
				_errorMessage.Yalign = 0.0F;

				_errorMessage.MaxWidthChars = 100;
				_errorMessage.LineWrap = false;

				leftTable.Attach(_errorMessage, 0, 2, rows, ++rows);

				AddPoolsList();
			}

			editPaneFrame.Add(hBoxPage);
			PackStart(editPaneFrame, false, false, 0);

			_isInitialised = true;
		}

		/// <summary>
		/// Counts as automatic both when no pool chooser exists and when its CustomSelection is
		/// false or null.
		/// </summary>
		public bool IsPoolSelectionAutomatic => _storagePoolsForAccount?.CustomSelection != true;

		public int[] SelectedPools
		{
			get
			{
				if (_storagePoolsForAccount == null) return new int[] { };

				// Automatic selection returns every pool offered to the chooser rather than only
				// the ticked ones.
				return _storagePoolsForAccount.CustomSelection
					? _storagePoolsForAccount.SelectedPools.Select(item => item.Id).ToArray()
					: _storagePoolsForAccount.Pools.Select(item => item.Id).ToArray();
			}
		}

		public int? SelectedDefaultStoragePoolId { get; private set; }

		public string SelectedDefaultBackupServer { get; private set; }

		public bool SelectedDefaultBackupServerIsPool { get; private set; }

		private void AddPoolsList()
		{
			// Row 0 is always an empty entry, which the handlers treat as "nothing chosen".
			AddItemToFSComboBox("");

			if (_isPoolsSupported)
			{
				if (_canViewStorage && _parentGroupId > 0)
				{
					var nsService = GetNSServiceXmlRPC();
					var task = nsService.BeginGetStorageServers(null, null);
					_fileServerInfo = nsService.EndGetStorageServers(task);

					var asGroups = new AsGroupsApi(_accountServerInfo);
					var groupPools = asGroups.GetStoragePoolsForGroup(_parentGroupId).Where(item => item.Selected);

					_pools = groupPools.Select(p => new StoragePool(p));

					// Materialises the lazy query once, so the chooser and the combo get the same
					// StoragePool objects.
					var pools = _pools as StoragePool[] ?? _pools.ToArray();
					_storagePoolsForAccount.Pools = pools;
					_storagePoolsForAccount.CustomSelection = false;

					AddPoolsToFSComboBox(pools, _fileServerInfo);
				}
				else if (_canGetStorageServers)
				{
					var nsService = GetNSServiceXmlRPC();
					var task = nsService.BeginGetStorageServers(null, null);
					_fileServerInfo = nsService.EndGetStorageServers(task);

					if (_isCollectionPoolsSupported && _parentGroupId > 0)
					{
						var asGroups = new AsGroupsApi(_accountServerInfo);
						var groupPools = asGroups.GetStoragePoolsForGroup(_parentGroupId).Where(item => item.Selected);
						_pools = groupPools.Select(p => new StoragePool(p));
					}
					else
					{
						var asStorage = new AsStorageApi(_accountServerInfo);
						var pools = asStorage.GetStoragePools();
						_pools = pools.Select(p => new StoragePool(p));
					}

					AddPoolsToFSComboBox(_pools, _fileServerInfo);
				}
			}
			else
			{
				// With the _fsItems count at 1 and no pools, this row is shown as "StorageServer:
				// Automatic".
				AddItemToFSComboBox(ResMan.GetString("Automatic"));

				if (_canGetFileServers)
				{
					IEnumerable<string> list = FetchFileServers();

					foreach (var fileServer in list)
					{
						AddItemToFSComboBox(fileServer);
					}
				}
			}

			if (!string.IsNullOrEmpty(SelectedDefaultBackupServer))
			{
				// If no row matches the stored server name, index stays 0 and the empty row is
				// selected.
				int index = 0;

				for (int i = 0; i < _fsItems.Count; i++)
				{
					if (_fsItems[i].Item1 == SelectedDefaultBackupServer)
					{
						index = i;
						break;
					}
				}

				SetFSCombo(index);
			}
			else
			{
				if (SelectedDefaultStoragePoolId.HasValue)
				{
					// Here the value is a pool id, not a row index; SetFSCombo looks up the
					// matching pool row.
					SetFSCombo(SelectedDefaultStoragePoolId.Value, true);
				}
				else
				{
					SetFSCombo(0);
				}
			}
		}

		private IEnumerable<string> FetchFileServers()
		{
			var nsService = GetNSServiceXmlRPC();
			var task = nsService.BeginRefreshFileServers(null, null);
			var list = nsService.EndRefreshServers(task);

			return list;
		}

		private NSServiceXmlRPC GetNSServiceXmlRPC()
		{
			return new NSServiceXmlRPC(_accountServerInfo.Url,
				_accountServerInfo.UserName,
				_accountServerInfo.Password,
				false);
		}

		private void AddPoolsToFSComboBox(IEnumerable<StoragePool> pools, XmlRpcStruct[] fileServerInfo)
		{
			// Rows are grouped as a pool followed by its servers, e.g. pool "A" with id 3 and a
			// server record with StoragePoolId 3 gives "Pool: A" then "  StorageServer: ip:port".
			// ValidatePage relies on this order.
			foreach (var pool in pools)
			{
				AddItemToFSComboBox(pool.Name, true);

				foreach (XmlRpcStruct rStruct in fileServerInfo)
				{
					if (rStruct.ContainsKey("StoragePoolId") && pool.Id == (int)rStruct["StoragePoolId"])
						AddItemToFSComboBox($"{rStruct["Ip"]}:{rStruct["Port"]}");
				}
			}
		}

		private void AddItemToFSComboBox(string fsName, bool isPool = false)
		{
			var txt = string.Empty;

			if (isPool)
			{
				txt = TextPool;
			}
			else if (_fsItems.Count > 0)
			{
				// Row 0 gets no prefix; other non-pool rows are indented under their pool when any
				// pools are loaded. Count() re-enumerates _pools on every call.
				txt = (_pools?.Count() ?? 0) > 0 ? "  StorageServer: " : TextSs;
			}

			_newAccountsLocation.AppendText(txt + fsName);
			_fsItems.Add(new Tuple<string, bool>(fsName, isPool));
		}

		/// <summary>
		/// With isPoolId set, index is a pool id: the pool's name is matched against pool rows, and
		/// row 0 is chosen when nothing matches.
		/// </summary>
		private void SetFSCombo(int index, bool isPoolId = false)
		{
			if (isPoolId)
			{
				foreach (var pool in _pools)
				{
					if (pool.Id == index)
					{
						for (int index1 = 0; index1 < _fsItems.Count; index1++)
						{
							if (_fsItems[index1].Item1 == pool.Name && _fsItems[index1].Item2)
							{
								_newAccountsLocation.Active = index1;
								return;
							}
						}
					}
				}

				_newAccountsLocation.Active = 0;
			}
			else
				_newAccountsLocation.Active = index;
		}

		private void SetFSCombo(string fsName)
		{
			for (int index = 0; index < _fsItems.Count; ++index)
			{
				var item = _fsItems[index].Item1;
				// Matching ignores case under the invariant culture; if no row matches, the
				// current row is kept and the combo only gets focus.
				if (string.Compare(item, fsName, true, System.Globalization.CultureInfo.InvariantCulture) != 0)
				{
					continue;
				}

				_newAccountsLocation.Active = index;
				return;
			}

			_newAccountsLocation.GrabFocus();
		}

		private void OnAutomaticStoragePoolSelectionChanged(object sender, bool automatic)
		{
			// Events raised while InitializeComponent is still building the page are ignored.
			if (!_isInitialised) return;
			// The choice is captured before the rows are rebuilt, because replacing the model
			// discards the active row.
			var selection = GetSelectedLocation();

			var pools = !automatic ? _storagePoolsForAccount.SelectedPools : _storagePoolsForAccount.Pools;

			_newAccountsLocation.Model = new ListStore(typeof(string), typeof(string));
			// Cleared together with the model so that row indexes and _fsItems stay aligned.
			_fsItems.Clear();

			AddItemToFSComboBox("");
			if (pools != null) { AddPoolsToFSComboBox(pools, _fileServerInfo); }

			SetSelectedLocation(selection);
		}

		private void SetSelectedLocation(SelectedLocation selection)
		{
			if (selection == null) return;

			if (selection.IsStoragePool)
			{
				SetFSCombo(selection.SelectedPoolId, true);
			}
			else
			{
				SetFSCombo(selection.SelectedBackupServer);
			}
		}

		private void OnStoragePoolSelectionChanged(object sender, string[] e)
		{
			if (!_isInitialised) return;
			var selection = GetSelectedLocation();

			_storagePoolsForAccount.SelectedPools?.ForEach(p => AddItemToFSComboBox(p.Name, true));
			var list = _storagePoolsForAccount.SelectedPools;

			_newAccountsLocation.Model = new ListStore(typeof(string), typeof(string));
			_fsItems.Clear();

			AddItemToFSComboBox("");
			if (list != null) AddPoolsToFSComboBox(list, _fileServerInfo);

			SetSelectedLocation(selection);
		}

		private void OnLocationForNewAccountsChanged(object sender, EventArgs e)
		{
			// All three values are reset first, so row 0 or an empty name leaves nothing selected
			// and validation fails.
			SelectedDefaultBackupServer = null;
			SelectedDefaultStoragePoolId = null;
			SelectedDefaultBackupServerIsPool = false;

			if (_newAccountsLocation.Active > 0)
			{
				var item = _fsItems[_newAccountsLocation.Active];
				if (string.IsNullOrEmpty(item.Item1)) return;

				if (item.Item2)
				{
					string poolName = item.Item1;
					SelectedDefaultBackupServerIsPool = true;
					// First throws if no loaded pool has this name; the match ignores case.
					SelectedDefaultStoragePoolId = _pools.Where(item1 => poolName.Equals(item1.Name, StringComparison.InvariantCultureIgnoreCase)).Select(item1 => item1.Id).First();
				}
				else
				{
					SelectedDefaultBackupServer = item.Item1;
				}
			}

			SetActionAreaState(ValidatePage());
		}

		protected override bool ValidatePage()
		{
			if (_errorMessage != null)
				_errorMessage.Text = "";

			if (!_isPoolsSupported || _canGetStorageServers)
			{
				if (SelectedDefaultBackupServerIsPool)
				{
					if (!SelectedDefaultStoragePoolId.HasValue || SelectedDefaultStoragePoolId.Value < 1)
					{
						return false;
					}

					//ensure pool selected has at lest one server
					var poolIsLast = _newAccountsLocation.Active + 1 == _fsItems.Count;
					// Because a pool's servers follow it directly, a pool with no servers is
					// either the last row or is followed at once by another pool row.
					var nextIsPool = _fsItems.Count > _newAccountsLocation.Active + 1 && _fsItems[_newAccountsLocation.Active + 1].Item2;

					if (poolIsLast || nextIsPool)
					{
						_errorMessage.Text = "Please select a Storage Pool that contains at least one StorageServer";
						return false;
					}
				}
				else
				{
					// A null server here also covers the empty row 0 and the "nothing chosen"
					// case.
					if (SelectedDefaultBackupServer == null)
					{
						_errorMessage.Text = "Please select a Location for New Accounts";

						return false;
					}
				}
			}

			return true;
		}

		private void ValidatePoolSelection(object sender, BeforeSelectedPoolsChangedEventArgs args)
		{
			// Only deselection is checked; ticking a pool is always allowed.
			if (args.NewValue)
				return;

			// Removing the last ticked pool is refused.
			if (_storagePoolsForAccount.SelectedPools.Count == 1)
			{
				_errorMessage.Text = AccountUtils.AddLineBreaksToValidationMessage(ResMan.GetString("Cannot_deselect_all_pools"), _errorMessage.MaxWidthChars);
				_errorMessage.Show();
				args.Cancel = true;
			}
			else
			{
				var selection = GetSelectedLocation();
				if (selection == null) return;

				if (selection.IsStoragePool)
				{
					// A pool that is itself the chosen location cannot be deselected.
					args.Cancel = args.StoragePool.Id == selection.SelectedPoolId;
				}
				else
				{
					var ssArray = _fileServerInfo;
					// A location written as "ip" alone is treated as port 443, and a server record
					// without a Port also counts as 443, so both sides compare alike.
					var ssStrings = selection.SelectedBackupServer.Split(':');
					var ip = ssStrings[0];
					var port = ssStrings.Length > 1 ? ssStrings[1] : "443";
					// Deselection is refused if the chosen server belongs to the pool being
					// removed.
					args.Cancel = ssArray.Any(
						ss => ss.ContainsKey("StoragePoolId")
							&& (ss["StoragePoolId"] as int?) == args.StoragePool.Id
							&& !string.IsNullOrEmpty(ip)
							&& ip.Equals(ss["Ip"] as string, StringComparison.InvariantCulture)
							&& port.Equals((ss["Port"] ?? "443").ToString()));
				}

				if (args.Cancel)
				{
					_errorMessage.Text = AccountUtils.AddLineBreaksToValidationMessage(ResMan.GetString("Cannot_deselect_pool_location_for_new_accounts"), _errorMessage.MaxWidthChars);
					_errorMessage.Show();
				}
			}
		}

		private SelectedLocation GetSelectedLocation()
		{
			// Returns null for the empty row 0 and for no active row (-1).
			if (_newAccountsLocation.Active < 1) return null;

			if (FSComboSelectionIsPool())
			{
				return new SelectedLocation { IsStoragePool = true, SelectedPoolId = GetSelectedPoolId() };
			}

			return new SelectedLocation { IsStoragePool = false, SelectedBackupServer = GetFSComboSelection() };
		}

		private bool FSComboSelectionIsPool()
		{
			// Pool rows are recognised by their "Pool: " display prefix; this needs _pools to be
			// loaded.
			return _pools.Any() && _newAccountsLocation.ActiveText.StartsWith(TextPool);
		}

		private int GetSelectedPoolId()
		{
			foreach (var pool in _pools)
			{
				if (this._fsItems[this._newAccountsLocation.Active].Item1 == pool.Name)
				{
					return pool.Id;
				}
			}

			// -1 means no loaded pool has the active row's name.
			return -1;
		}

		private string GetFSComboSelection()
		{
			return _fsItems[_newAccountsLocation.Active].Item1;
		}
	}
}
