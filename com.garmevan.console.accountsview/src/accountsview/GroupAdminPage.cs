/*
 * Builds a group properties page with storage limits, overspill, default account size, create key,
 * SIS behaviour, data sovereignty, mirroring and notes, plus a combo that picks where new accounts
 * are placed. The combo's rows and the fsItems list are kept index-aligned: each pool row is
 * followed by rows for its storage servers. When the page hosts the storage panel, pool selection
 * events rebuild that combo and try to restore the previous choice. Storage server data is fetched
 * once over XML-RPC and cached. ValidateProperties checks the chosen location and the create key
 * before the properties are saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Gdk;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.rpc;
using CookComputing.XmlRpc;
using NLog;
using TreeModel=Gtk.TreeModel;
using TreeIter=Gtk.TreeIter;
using TreePath=Gtk.TreePath;
using Window=Gtk.Window;

namespace com.garmevan.console.accountsview
{
	/// <summary>
	/// Input filters on the entries remove rejected characters after GTK has inserted them, rather
	/// than blocking the insertion.
	/// </summary>
	public class GroupAdminPage : PropertiesPage
	{
		public readonly Label lblValidationMessage = new Label();
		public readonly EventBox validationMessageEventBox = new EventBox();
		
		public CheckButton chkMirror;
		public CheckButton chkDataSovereignty;
		private ComboBox cmbFSIP;
		private Table tableFSIP;

		public ComboBox cmbSIS;
		public readonly Tooltips Tooltips = new Tooltips();
		public Entry entAccSize;
		public Entry mirrorPriority;
		public Entry entCreateKey;
		public SpinButton entMaxTotal;
		public Label entMaxTotalExceeded;
		public Entry entOverspill;
		public TextView notesText;
		/// <summary>
		/// Upper bound for the manual storage limit; CheckIfValueExceedsLimit compares the spin
		/// value against it.
		/// </summary>
		public double maxFreeSpace;
		public int maxOverspill;
		public Label lblAccSize;
		public Label lblCreateKey;
		/// <summary>
		/// Each entry is (raw name, isPool), at the same index as the matching combo row, so
		/// cmbFSIP.Active indexes straight into this list.
		/// </summary>
		private List<Tuple<string, bool>> fsItems = new List<Tuple<string, bool>>();
		/// <summary>
		/// Pools last passed to AddPoolsToFSComboBox; an empty list changes how server rows are
		/// prefixed and turns off pool detection.
		/// </summary>
		private List<StoragePool> pools = new List<StoragePool>();
		public bool IsRootCollection { get; }
		public bool IsBackupGroup { get; }
		public bool CanViewStorage { get; }
		/// <summary>
		/// True only when storage is viewable and the group is not a backup group; this decides the
		/// whole layout built in the constructor.
		/// </summary>
		public bool ContainsStoragePanel { get; }

		internal RadioButton groupStorageAuto;
		internal RadioButton groupStorageManual;
		private readonly Color _grey = new Color(161, 161, 169);
		private const string TextPool = "Pool: ";
		private const string TextSs = "StorageServer: ";
		private HBox manualStorageBox;
		private Label autoStorageInfo;
		private const string parentCollection = "parent Collection";
		private const string spActivation = "SP Activation";

		public GroupAdminPage(bool isRoot, bool isBackupGroup, bool canViewStorage) : this(false, 5, isRoot,
			isBackupGroup, canViewStorage)
		{
		}

		public GroupAdminPage(bool homogeneous, int spacing, bool isRootCollection, bool isBackupGroup,
			bool canViewStorage) : base(homogeneous, spacing)
		{
			IsRootCollection = isRootCollection;
			IsBackupGroup = isBackupGroup;
			CanViewStorage = canViewStorage;
			// This flag must be set before the layout code below, which branches on it twice.
			ContainsStoragePanel = canViewStorage && !isBackupGroup;
			var hbox = new HBox(false, 5);

			var limits = new VBox(false, 5);
			var ssAndMirroring = new VBox(false, 5);

			var limitsAndNotes = new Table(20, 1, false) {BorderWidth = 5, ColumnSpacing = 5, RowSpacing = 5};
			var gRed = new Color(255, 0, 0);
			var maxTotalLabel = new Label(_("Max_Total") + ":");
			maxTotalLabel.SetAlignment(0f, 1f);
			limitsAndNotes.Attach(maxTotalLabel, 0, 1, 0, 1);
			entMaxTotal = new SpinButton(1, 1000000, 1) {ActivatesDefault = true};
			entMaxTotal.PopulatePopup += PopulatePopupHandler;
			entMaxTotal.Changed += EntMaxTotal_Changed;

			groupStorageAuto = new RadioButton("Automatic");
			// Both radios share one group, so toggling either raises StateChanged on both and
			// updates GroupLimitIsAuto.
			groupStorageAuto.StateChanged += (sender, e) => SetAutoStorageSensitivity();
			var autoStorage = new VBox();
			autoStorage.PackStart(groupStorageAuto, false, true, 0);
			autoStorageInfo = new Label("      Storage is limited by the " +
			                      (isRootCollection ? spActivation : parentCollection));
			autoStorageInfo.ModifyFg(StateType.Normal, _grey);
			autoStorage.PackStart(autoStorageInfo);
			limitsAndNotes.Attach(autoStorage, 0, 1, 2, 3);

			groupStorageManual = new RadioButton(groupStorageAuto, "Limited to");
			groupStorageManual.StateChanged += (sender, e) => SetManualStorageSensitivity();
			manualStorageBox = new HBox();
			manualStorageBox.PackStart(groupStorageManual, false, true, 0);
			manualStorageBox.PackStart(entMaxTotal, false, true, 0);
			limitsAndNotes.Attach(manualStorageBox, 0, 1, 4, 5);

			entMaxTotalExceeded = new Label("Maximum storage exceeded");
			entMaxTotalExceeded.ModifyFg(StateType.Normal, gRed);
			limitsAndNotes.Attach(entMaxTotalExceeded, 0, 1, 6, 7);

			var overSpillLabel = new Label(_("Group_Overspill") + ":");
			overSpillLabel.SetAlignment(0f, 1f);
			limitsAndNotes.Attach(overSpillLabel, 0, 1, 7, 8);
			entOverspill = new Entry(10000) {ActivatesDefault = true};
			entOverspill.TextInserted += entOverspill_TextInserted;
			entOverspill.PopulatePopup += PopulatePopupHandler;
			limitsAndNotes.Attach(entOverspill, 0, 1, 8, 9);

			lblAccSize = new Label(_("Def_Account_Size") + " (GB):");
			lblAccSize.SetAlignment(0f, 1f);
			limitsAndNotes.Attach(lblAccSize, 0, 1, 9, 10);
			entAccSize = new Entry(1000) {ActivatesDefault = true};
			entAccSize.TextInserted += entAccSize_TextInserted;
			entAccSize.PopulatePopup += PopulatePopupHandler;
			limitsAndNotes.Attach(entAccSize, 0, 1, 10, 11);
			lblCreateKey = new Label(_("Account_Create_Key") + ":");
			lblCreateKey.SetAlignment(0f, 1f);
			limitsAndNotes.Attach(lblCreateKey, 0, 1, 11, 12);
			entCreateKey = new Entry() {ActivatesDefault = true};
			entCreateKey.PopulatePopup += PopulatePopupHandler;
			limitsAndNotes.Attach(entCreateKey, 0, 1, 12, 13);

			var mframe = new Frame(" " + _("Mirroring") + " ");
			var mirroring = new Table(4, 1, false) {BorderWidth = 5, ColumnSpacing = 5, RowSpacing = 5};
			chkMirror = new CheckButton(_("Mirror_Group"));
			chkMirror.Clicked += OnChkMirrorClicked;
			mirroring.Attach(chkMirror, 0, 1, 0, 1);
			Label mirror = new WrapLabel(_("Mirror_Priority"));
			mirrorPriority = new Entry(100) {ActivatesDefault = true};
			mirrorPriority.TextInserted += mirrorPriority_TextInserted;
			mirrorPriority.PopulatePopup += PopulatePopupHandler;
			ServerInfo serverInfo = AccountServerManager.Instance.ActiveServer;
			// The mirror priority label and entry are attached only if the active server reports
			// the capability; otherwise the entry exists but is never shown.
			if (serverInfo.HasCapability(Capabilities.MirrorPriority))
			{
				mirroring.Attach(mirror, 0, 1, 1, 2);
				mirroring.Attach(mirrorPriority, 0, 1, 2, 3);
			}
			Label mwarn = new WrapLabel(_("Mirror_Warning"));
			mwarn.ModifyFg(StateType.Normal, gRed);
			mwarn.SetAlignment(0f, 1f);
			mirroring.Attach(mwarn, 0, 1, 3, 4);
			mframe.Add(mirroring);

			Table sisSettings = new Table(3, 1, false) {RowSpacing = 5};
			Label sisBehaviourLabel = new Label("SIS Behaviour:");
			sisBehaviourLabel.SetAlignment(0,1);
			sisSettings.Attach(sisBehaviourLabel, 0,1,0,1);
			cmbSIS = new ComboBox(new[] {"Disabled", "Minimum Space", "Max Speed"});
			sisSettings.Attach(cmbSIS, 0,1,1,2);

			chkDataSovereignty = new CheckButton("Data Sovereignty");
			chkDataSovereignty.Sensitive = canViewStorage;
			sisSettings.Attach(chkDataSovereignty, 0,1,2,3);
			limitsAndNotes.Attach(sisSettings, 0, 1, 13, 14);

			tableFSIP = new Table(2, 1, false) {RowSpacing = 5};
			Label fsIp = new Label(_("FileServer_IP_Address")+":");
			fsIp.SetAlignment(0f, 1f);
			tableFSIP.Attach(fsIp, 0, 1, 0, 1);

			uint comboBoxTablePosition = 1;
			// The warning label takes row 1 when present, pushing the combo down to row 2.
			if (ContainsStoragePanel)
			{
				var lblChangeLocationWarning =  new Label(_("Note_Location_for_New_Accounts"));
				lblChangeLocationWarning.SetAlignment(0f, 1f);
				tableFSIP.Attach(lblChangeLocationWarning, 0,1,1,2);
				comboBoxTablePosition++;
			}
			
			cmbFSIP = ComboBox.NewText();
			tableFSIP.Attach(cmbFSIP, 0, 1, comboBoxTablePosition, comboBoxTablePosition + 1);

			var nframe = new Frame(" " + _("Group_Notes") + " ");
			notesText = new TextView {BorderWidth = 5};
			var numScrolledWindow = new ScrolledWindow();
			numScrolledWindow.Add(notesText);
			notesText.WrapMode = WrapMode.Word;
			notesText.PopulatePopup += PopulatePopupHandler;
			nframe.Add(numScrolledWindow);

			ssAndMirroring.PackStart(mframe, false, false, 0);
			
			// With the storage panel, the validation message and pool control go in the left
			// column and the location table moves to the right; without it, the location table
			// goes at row 14 of the left table.
			if (ContainsStoragePanel)
			{
				limits.PackStart(limitsAndNotes, false, false, 0);
				
				lblValidationMessage.SetAlignment(0f, 1f);
				lblValidationMessage.ModifyFg(StateType.Normal, new Color(225, 115, 50));
				lblValidationMessage.MaxWidthChars = 53;
				lblValidationMessage.LineWrap = true;
				validationMessageEventBox.Add(lblValidationMessage);
				var white = new Color();
				Color.Parse("white", ref white);
				validationMessageEventBox.ModifyBg(StateType.Normal, white);
				var messageTable = new Table(1,1,false);
				messageTable.Attach(validationMessageEventBox, 0,1,0,1);
				limits.PackEnd(messageTable, false,false,0);

				StoragePoolsControl = new StoragePoolForAccount();
				StoragePoolsControl.AutomaticSelectionChanged += OnAutomaticStoragePoolSelectionChanged;
				StoragePoolsControl.SelectedPoolsChanged += OnStoragePoolSelectionChanged;
				// BeforeSelectedPoolsChanged lets ValidatePoolSelection cancel a deselection
				// before the selected pools change.
				StoragePoolsControl.BeforeSelectedPoolsChanged += ValidatePoolSelection;
				limits.PackEnd(StoragePoolsControl, true,true,0);
				ssAndMirroring.PackEnd(tableFSIP, false,false,0);
			}
			else
			{
				limitsAndNotes.Attach(tableFSIP, 0, 1, 14, 15);
				limits.PackStart(limitsAndNotes, false, false, 0);
			}
			ssAndMirroring.PackStart(nframe, true, true, 0);

			hbox.PackStart(limits, false, false, 0);
			hbox.PackStart(ssAndMirroring, true, true, 0);

			PackStart(hbox);
			// Hidden after packing, so the warning starts invisible until CheckIfValueExceedsLimit
			// shows it.
			entMaxTotalExceeded.Visible = false;
		}

		internal void SetManualStorageSensitivity()
		{
			// Choosing "Limited to" enables the spin button and rechecks the limit, because a
			// value that was hidden while automatic may now exceed maxFreeSpace.
			GroupLimitIsAuto = !groupStorageManual.Active;
			entMaxTotal.Sensitive = !GroupLimitIsAuto;
			CheckIfValueExceedsLimit();
		}

		internal void SetAutoStorageSensitivity()
		{
			GroupLimitIsAuto = groupStorageAuto.Active;
		}
		
		private void EntMaxTotal_Changed(object sender, EventArgs e)
		{
			CheckIfValueExceedsLimit();
		}

		/// <summary>
		/// The warning shows only in manual mode and when the parsed value is above maxFreeSpace;
		/// for example 600 with maxFreeSpace 500 shows it.
		/// </summary>
		internal void CheckIfValueExceedsLimit()
		{
			if (int.TryParse(entMaxTotal.Text, out var num) || entMaxTotal.Value > maxFreeSpace)
				entMaxTotalExceeded.Visible = (num > maxFreeSpace && !GroupLimitIsAuto);
		}

		private void OnChkMirrorClicked(object sender, System.EventArgs e)
		{
			mirrorPriority.Sensitive = chkMirror.Active;
		}

		public void UpdateExpiryGuiSensivity()
		{
			// Reapplies the mirror checkbox state to the priority entry, for use after the
			// checkbox is set from code.
			OnChkMirrorClicked(this, new EventArgs());
		}

		private void entAccSize_TextInserted(object o, TextInsertedArgs args)
		{
			// The handler detaches itself while it rewrites Text, so the rewrite does not call it
			// again; finally reattaches it even if the edit throws.
			TextInsertedHandler handler = entAccSize_TextInserted;
			entAccSize.TextInserted -= handler;
			try
			{
				bool isDecimal = "1234567890.".IndexOf(args.Text) != -1;
				// Removes a single typed character that is not a digit or '.', or a '.' when the
				// text already holds two dots; for example typing 'a' into "12" leaves "12".
				// Multi-character pastes other than "." pass unchanged.
				if (!(args.Length == 1 && !isDecimal || args.Text == "." &&
				    entAccSize.Text.IndexOf(".", entAccSize.Text.IndexOf(".") + 1) != -1))
					return;
				// The character at args.Position - 1 is removed and the cursor is moved back one
				// place to match.
				entAccSize.Text = entAccSize.Text.Remove(args.Position - 1, 1);
				entAccSize.Position = entAccSize.Position - 1;
			}
			finally
			{
				entAccSize.TextInserted += handler;
			}
		}

		private void mirrorPriority_TextInserted(object o, TextInsertedArgs args)
		{
			TextInsertedHandler handler = mirrorPriority_TextInserted;
			mirrorPriority.TextInserted -= handler;
			try
			{
				// The whole text must parse as an int, or be just "-" so a negative number can be
				// started; "-5" stays, while "5x" loses the character before args.Position.
				bool num = int.TryParse(mirrorPriority.Text, out int priority);
				if (num || mirrorPriority.Text.Equals("-")) return;
				mirrorPriority.Text = mirrorPriority.Text.Remove(args.Position - 1, 1);
				mirrorPriority.Position = mirrorPriority.Position - 1;
			}
			finally
			{
				mirrorPriority.TextInserted += handler;
			}
		}

		private void entOverspill_TextInserted(object o, TextInsertedArgs args)
		{
			TextInsertedHandler handler = entOverspill_TextInserted;
			entOverspill.TextInserted -= handler;
			try
			{
				bool num = "1234567890".IndexOf(args.Text) != -1;
				// Only single characters that are not digits are removed; longer inserted strings
				// are not filtered.
				if (args.Length != 1 || num) return;
				entOverspill.Text = entOverspill.Text.Remove(args.Position - 1, 1);
				entOverspill.Position = entOverspill.Position - 1;
			}
			finally
			{
				entOverspill.TextInserted += handler;
			}
		}

		public override void ValidateProperties()
		{
			// Location checks run only while the combo is sensitive, so HideLocationForNewAccounts
			// skips them.
			if(cmbFSIP.Sensitive)
			{
			// DisplayedRow is resolved against the model to make sure the shown row really exists.
			TreePath line = ((CellView)cmbFSIP.Child).DisplayedRow;
			if (!cmbFSIP.Model.GetIter(out TreeIter _, line))
				throw new PropertyException("Please select a valid StorageServer.");
				
			if (FSComboSelectionIsPool())
			{
				var active = cmbFSIP.Active;
				if (fsItems.Count == active + 1 || (fsItems.Count > active + 1 && fsItems[active + 1].Item2))
					throw new PropertyException(
						"Please select a Storage Pool that contains at least one StorageServer");
			}
			}


			// The create key is checked only for backup groups; its trimmed length must be between
			// 1 and 50.
			if (IsBackupGroup && (entCreateKey.Text.Trim().Length == 0 || entCreateKey.Text.Trim().Length > 50))
				throw new PropertyException("Please supply a valid Account Create Key no larger than 50 characters.");
		}

		public StoragePoolForAccount StoragePoolsControl { get; set; }

		public bool GroupLimitIsAuto { get; private set; }

		XmlRpcStruct[] storageServerInfo;
		XmlRpcStruct[] StorageServerInfo
		{
			get
			{
				// Fetched lazily on first use. On failure the error is shown and the field stays
				// null, so the next access tries the RPC again.
				if (storageServerInfo == null)
				{
					try
					{
						var serverInfo = AccountServerManager.Instance.ActiveServer;
						var nsSvcRpc = new NSServiceXmlRPC(serverInfo.Url, serverInfo.UserName, serverInfo.Password, false);
						
						var asyncResult = nsSvcRpc.BeginGetStorageServers(null, null);
						
						// WaitVisually gets the async handle and the toplevel window before
						// EndGetStorageServers blocks for the result.
						new WaitVisually(asyncResult, (Window)this.Toplevel);

						storageServerInfo = nsSvcRpc.EndGetStorageServers(asyncResult);
					}
					catch(Exception e)
					{
						DialogUtils.ShowException((Window)this.Toplevel, e, false);
					}
				}
				return storageServerInfo;
			}
		}

		protected override void OnShown()
		{
			base.OnShown();
			
			// The validation message starts hidden each time the page is shown, until a pool
			// deselection is refused.
			lblValidationMessage.Hide();
		}

		
		/// <summary>
		/// Captures the combo choice as a pool id or a raw server name, so it can be restored after
		/// the model is rebuilt; returns null when nothing is selected.
		/// </summary>
		private SelectedLocation GetSelectedLocation()
		{
			if(cmbFSIP.Active == -1)
				return null;
			else if (this.FSComboSelectionIsPool())
				return new SelectedLocation {IsStoragePool = true, SelectedPoolId = this.GetSelectedPoolId()};
			else
				return new SelectedLocation {IsStoragePool = false, SelectedBackupServer = this.GetFSComboSelection()};
		}

		private void SetSelectedLocation(SelectedLocation selection)
		{
			// A null selection leaves the rebuilt combo with no active row.
			if(selection == null)
			{ }
			else if(selection.IsStoragePool)
			{
				this.SetFSCombo(selection.SelectedPoolId, true);
			}
			else
			{
				this.SetFSCombo(selection.SelectedBackupServer);
			}
		}

		private void OnAutomaticStoragePoolSelectionChanged(object sender, bool automatic)
		{

			var oldSelection = this.GetSelectedLocation();

			// A fresh model and a cleared fsItems keep the rows and the list aligned before they
			// are refilled.
			cmbFSIP.Model = new ListStore(typeof(string), typeof(string));
			this.fsItems.Clear();

			// Automatic mode lists every pool; otherwise only pools whose names match a selected
			// pool by ordinal comparison.
			if (automatic)
			{
				this.AddPoolsToFSComboBox(this.StoragePoolsControl.Pools, this.StorageServerInfo);
			}
			else
			{
				this.AddPoolsToFSComboBox(StoragePoolsControl.Pools.Where(
					p => this.StoragePoolsControl.SelectedPools.FirstOrDefault(s => s.Name.Equals(p.Name, StringComparison.Ordinal)) != null), this.StorageServerInfo);
			}

			this.SetSelectedLocation(oldSelection);
		}

		private void OnStoragePoolSelectionChanged(object sender, string[] e)
		{

			var oldSelection = this.GetSelectedLocation();

			cmbFSIP.Model = new ListStore(typeof(string), typeof(string));
			this.fsItems.Clear();
			
			// Only pools named in e are listed, each with its servers, and then the earlier choice
			// is restored if it still exists.
			this.AddPoolsToFSComboBox(this.StoragePoolsControl.Pools.Where(p => e.Contains(p.Name)), this.StorageServerInfo);

			this.SetSelectedLocation(oldSelection);
		}

		private void ValidatePoolSelection(object sender, BeforeSelectedPoolsChangedEventArgs args)
		{
			lblValidationMessage.Hide();
			Tooltips.Disable();
			// Selecting a pool is always allowed; only deselection is checked.
			if(args.NewValue)
				return;
			// Deselecting the last selected pool is refused, so at least one pool stays selected.
			if(this.StoragePoolsControl.SelectedPools.Count == 1)
			{
				lblValidationMessage.Text =
					AccountUtils.AddLineBreaksToValidationMessage(_("Cannot_deselect_all_pools"), lblValidationMessage.MaxWidthChars);
				lblValidationMessage.Show();
				args.Cancel = true;
			}
			else
			{
				var selection = this.GetSelectedLocation();
				if(selection == null)
					return;

				if(selection.IsStoragePool)
				{
					// Deselection is refused if the current location is this pool.
					args.Cancel = (args.StoragePool.Id == selection.SelectedPoolId);
				}
				else
				{

					XmlRpcStruct[] ssInfo = this.StorageServerInfo ?? new XmlRpcStruct[0];
					string[] backupServerTokens = selection.SelectedBackupServer.Split(':');
					string ip = backupServerTokens[0];
					string port = backupServerTokens.Length > 1 ? backupServerTokens[1] : "443";

					// Refuses deselection if any cached server with this IP and port belongs to
					// the pool being removed.
					args.Cancel = ssInfo.Any(ss =>
						ss.ContainsKey("StoragePoolId") && ss["StoragePoolId"] as int? == args.StoragePool.Id &&
						!string.IsNullOrEmpty(ip) && ip.Equals(ss["Ip"] as string, StringComparison.InvariantCulture) && port.Equals((ss["Port"] ?? "443").ToString()));
				}

				if(args.Cancel)
				{
					lblValidationMessage.Text =
						AccountUtils.AddLineBreaksToValidationMessage(_("Cannot_deselect_pool_location_for_new_accounts"), lblValidationMessage.MaxWidthChars);
					lblValidationMessage.Show();
				}
			}
		}


		public void AddPoolsToFSComboBox(IEnumerable<StoragePool> pools, XmlRpcStruct[] storageServerInfo)
		{
			this.pools = pools.ToList();
			// The caller's server data fills the cache only when nothing is cached yet; the list
			// passed in is still the one used for the rows.
			if(this.storageServerInfo == null)
			{
				this.storageServerInfo = storageServerInfo;
			}

			foreach(var p in this.pools)
			{
				this.AddItemToFSComboBox(p.Name, true);
				foreach(var s in storageServerInfo ?? new XmlRpcStruct[0])
				{
					// Servers are matched to a pool by their StoragePoolId key and appended right
					// after that pool, giving the row order ValidateProperties depends on.
					if(s.ContainsKey("StoragePoolId") && p.Id == (int)s["StoragePoolId"])
						this.AddItemToFSComboBox($"{s["Ip"]}:{s["Port"]}");
				}
			}
		}

		public void AddItemToFSComboBox(string fsName, bool isPool = false)
		{
			// Display prefixes: pools get "Pool: ". Servers get "  StorageServer: " when pools
			// exist, otherwise "StorageServer: ". A non-pool first row gets no prefix. fsItems
			// always stores the name without a prefix.
			var indentation = string.Empty;
			if(isPool)
				indentation = TextPool;
			else if(fsItems.Count != 0 && !isPool)
			{
				indentation = pools.Count > 0 ? "  StorageServer: " : TextSs;
			}
			
			cmbFSIP.AppendText(indentation + fsName);
			this.fsItems.Add(new Tuple<string, bool>(fsName, isPool));
		}

		public void SetFSCombo(int index, bool isPoolId = false)
		{
			// Finds the pool with this id, then the first pool row with its name; if none is
			// found, row 0 is selected.
			if (isPoolId)
			{
				foreach (var p in this.pools)
				{
					if (p.Id == index)
					{
						for (var i = 0; i < fsItems.Count; i++)
						{
							if (fsItems[i].Item1 != p.Name || !fsItems[i].Item2)
								continue;
							cmbFSIP.Active = i;
							return;
						}
					}
				}

				cmbFSIP.Active = 0;
			}
			else
			{
				// Without a pool id, only index 0 is accepted; any other value throws
				// NotSupportedException.
				if (index == 0)
				{
					cmbFSIP.Active = index;
				}
				else
				{
					throw new NotSupportedException();
				}
			}
		}

		public void HideLocationForNewAccounts()
		{
			// Hiding and desensitizing the combo also makes ValidateProperties and FSComboEnabled
			// treat the location as unused.
			tableFSIP.Visible = false;
			cmbFSIP.Sensitive = false;
		}

		public string GetFSComboSelection()
		{
			// Requires an active row; Active -1 would index fsItems out of range.
			return fsItems[cmbFSIP.Active].Item1;
		}

		public bool FSComboEnabled()
		{
			return cmbFSIP.Sensitive;
		}

		public bool FSComboSelectionIsPool()
		{
			// Detects a pool row by its displayed prefix, and only while pools are loaded.
			return pools.Count > 0 && cmbFSIP.ActiveText.StartsWith(TextPool);
		}

		public int GetSelectedPoolId()
		{
			// Matches the active row's raw name against the pool names and returns that pool's id,
			// or -1 when no pool has that name.
			foreach(var p in this.pools)
			{
				if(fsItems[cmbFSIP.Active].Item1 == p.Name)
				{
					return p.Id;
				}
			}
			return -1;
		}

		public void SetFSCombo(string fsName)
		{
			for (var i = 0; i < fsItems.Count; i++)
			{
				var svr = fsItems[i].Item1;
				// The name must match a raw fsItems name, ignoring case; the first match becomes
				// active.
				if (string.Compare(svr, fsName, true) != 0) continue;
				cmbFSIP.Active = i;
				return;
			}

			// If no row matches, focus moves to the combo and a warning naming fsName is shown,
			// leaving the selection unchanged.
			cmbFSIP.GrabFocus();
			DialogUtils.ShowWarningDialog((Window) this.Toplevel,
				string.Format(_("FileServer_Waring"), fsName));
		}
	}
}
