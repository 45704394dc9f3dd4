using System;
using System.Collections.Generic;
using Gtk;
using GLib;

using com.garmevan.console.common;
using com.garmevan.console.guiutil;


namespace com.garmevan.console.storageview
{
	/// <summary>
	/// Properties page for the servers that are allowed to mirror to this StorageServer.
	/// </summary>
	public class FileServerMirrorFromPage : FileServerPropertiesPage
	{
		private readonly FileServerPropertiesDialog parent;
		
		// The actual data for the IP list
		private ListStore ipStore = null;
		private bool ipStoreChanged = false;

		// The other fields
		private Entry mirrorCatchupSrcDir; 
		private Button mirrorStartBtn;
        private CheckButton mirrorAllowAdmin;
        private CheckButton mirrorAllowUsers;
        private TreeView treeView;
		private Widget mirrorFromFrame;
		private Button addBtn;
		private Button editBtn;
		private Button delBtn;


		public FileServerMirrorFromPage (FileServerPropertiesDialog parent, StorageServerInfo info) : base (info)
		{
			this.parent = parent;
			VBox mainBox = new VBox (false, 5);

			WrapLabel masterMirrorMsg = new WrapLabel ("Allow other StorageServers to mirror to this  StorageServer using");
			mainBox.PackStart (masterMirrorMsg, false, true, 0);

			mirrorAllowAdmin = new CheckButton ("Master Password");
			mirrorAllowAdmin.Active = info.MirrorAllowAdminAccount;
			mainBox.PackStart (mirrorAllowAdmin, false, false, 0);
		
			mirrorAllowUsers = new CheckButton ("Mirror Accounts");
			mainBox.PackStart (mirrorAllowUsers, false, false, 0);

			// Place the IP Widget
			Frame ipFrame = new Frame(" Authorised Sources ");
			mirrorFromFrame = CreateMirrorFromFrame ();
			ipFrame.Add (mirrorFromFrame);

			// Put the catchup widget in here
			Frame mirrorCatchupFrame = new Frame(" Receive Catch-up ");
			Widget mirrorCatchupFrameWidget = CreateMirrorCatchupTable ();
			mirrorCatchupFrame.Add (mirrorCatchupFrameWidget);

			// Set the mirror allow users change and initialisation
			mirrorAllowUsers.Toggled += new EventHandler (mirrorAllowUsersToggled);
			mirrorAllowUsers.Active = info.MirrorAllowMirrorAccounts;
			
			// Put together the widgets
			mainBox.PackStart (ipFrame, true, true, 0);
			mainBox.PackStart (mirrorCatchupFrame, false, false, 0);

			this.PackStart (mainBox);
		}

		/// <summary>
		/// Add, Edit and Delete are only usable while mirror accounts are allowed; the list itself
		/// stays visible either way.
		/// </summary>
		private void mirrorAllowUsersToggled (object sender, EventArgs e)
		{
			addBtn.Sensitive = mirrorAllowUsers.Active;
			editBtn.Sensitive = mirrorAllowUsers.Active;
			delBtn.Sensitive = mirrorAllowUsers.Active;
		}

		private Widget CreateMirrorFromFrame ()
		{
			VBox mainBox = new VBox (false, 5);
			mainBox.BorderWidth = 5;

			// Add the description label
			Label descLabel = new Label ("Allow mirroring from:");
			descLabel.SetAlignment (0.0f, 1.0f);
			mainBox.PackStart (descLabel, false, false, 0);

			// The pack containing the IP box and the buttons
			HBox ipBox = new HBox (false, 5);

			// Create the data store	
			ipStore = new ListStore (new Type[] {typeof(string), typeof (ServerInfo)});

			// Add all the initial data objects to the store
			ServerInfo[] serverList = info.MirrorList;
			// A null MirrorList leaves the store empty.
			if (serverList != null) {
                foreach (ServerInfo server in serverList) {
					ipStore.AppendValues (server.ServerName, server);
				}
			}
	
			// Register a function for the row changing notify'ing us when the select is changed
			ipStore.RowChanged += new RowChangedHandler (OnRowChanged);
			ipStore.RowDeleted += new RowDeletedHandler (OnRowDeleted);		
			ipStore.RowInserted += new RowInsertedHandler (OnRowInserted);
		
			// Create the tree Gtk.View using the IP store model
			treeView = new A5TreeView (ipStore);
			treeView.EnableSearch = false;
			
			CellRendererText rendererIpText = new CellRendererText ();
			// The column shows and sorts by the name in column 0.
			TreeViewColumn columnServerName = new TreeViewColumn ("Mirror Account", rendererIpText, "text", 0);
			columnServerName.SortColumnId = 0;
			treeView.AppendColumn (columnServerName);

			// Prepare to put the tree view in a scrolled window
			ScrolledWindow scrollWindow = new ScrolledWindow ();
			scrollWindow.SetPolicy (PolicyType.Automatic, PolicyType.Automatic);
			scrollWindow.ShadowType = ShadowType.EtchedIn;
		
			// Add the treeview to the scroll window
			scrollWindow.Add (treeView);

			// Add the scroll window to the table
			ipBox.PackStart (scrollWindow, true, true, 0);
				
			// Create the IP control buttons
			addBtn = new Button ("Add");
			addBtn.Clicked += new EventHandler (OnAddButtonClicked);
			editBtn = new Button ("Edit");
			editBtn.Clicked += new EventHandler (OnEditButtonClicked);
			delBtn = new Button ("Delete");
			delBtn.Clicked += new EventHandler (OnDeleteButtonClicked);

			// Create the button box container which will contain all three buttons
			VButtonBox buttonBox = new VButtonBox ();
			buttonBox.Layout = ButtonBoxStyle.Start;
			buttonBox.Spacing = 5;
			buttonBox.Add (addBtn);
			buttonBox.Add (editBtn);
			buttonBox.Add (delBtn);

			// The button bar needs to be put into an alignment box
			Alignment buttonAlign = new Alignment (0.0f, 0.0f, 0.0f, 0.0f);
			buttonAlign.Add (buttonBox);

			// Add the button bar to the box
			ipBox.PackStart (buttonAlign, false, false, 0);
		
			mainBox.PackEnd (ipBox, true, true, 0);

			return mainBox;
		}

		/// <summary>
		/// This page has nothing to check before saving.
		/// </summary>
		public override void ValidateProperties ()
		{
		}

		/// <summary>
		/// The mirror list is written back only when a row was added, deleted or edited since the
		/// page was built; the two check boxes are compared with info and their keys are added only
		/// when they differ.
		/// </summary>
		public override void UpdateChanges (IList<String> changedKeys, bool test)
		{
			// The IP addresses	
			if (ipStoreChanged)
			{
				// Create a new array and put in the new data
				ServerInfo[] newList = new ServerInfo[ipStore.IterNChildren ()];
				int i = 0;
				foreach (object[] row in ipStore)
				{
	                // Column 1 holds the ServerInfo object itself; column 0 is only the name shown
	                // in the list.
	                newList[i++] = (ServerInfo) row[1];
				}

				// add the change key to the list
				info.MirrorList = newList;
				changedKeys.Add ("MirrorList");
			}

			// The administrator account
			if (info.MirrorAllowAdminAccount != mirrorAllowAdmin.Active)
			{
				info.MirrorAllowAdminAccount = mirrorAllowAdmin.Active;
				changedKeys.Add ("MirrorAllowAdminAccount");
			}

			// Allow specified user accounts
			if (info.MirrorAllowMirrorAccounts != mirrorAllowUsers.Active)
			{
				info.MirrorAllowMirrorAccounts = mirrorAllowUsers.Active;
				changedKeys.Add ("MirrorAllowMirrorAccounts");
			}
		}
		
		private void OnRowChanged (object o, RowChangedArgs args)
		{
			ipStoreChanged = true;
		}

		private void OnRowDeleted (object o, RowDeletedArgs args)
		{
			ipStoreChanged = true;
		}

		private void OnRowInserted (object o, RowInsertedArgs args)
		{
			ipStoreChanged = true;
		}

		// ========================================================================================================
		/// <summary>
		/// Create the mirror catchup so that it may be viewed in the GTK# interface
		/// </summary>
		private Widget CreateMirrorCatchupTable ()
		{
			// Create table and its immediate widgets
			Table mirrorCatchupTable = new Table (3, 2, false);	
			mirrorCatchupTable.BorderWidth = 5;
			mirrorCatchupTable.RowSpacing = 5;
			mirrorCatchupTable.ColumnSpacing = 5;

			// Label for the source directory
			Label catchupSrcDirLabel = new Label ("Source directory on MirrorServer machine:");
			catchupSrcDirLabel.SetAlignment (0.0f, 1.0f);
			mirrorCatchupTable.Attach (catchupSrcDirLabel, 0, 1, 0, 1);
			Label spaceHolder = new Label (" ");
			spaceHolder.SetAlignment (0.0f, 1.0f);
			mirrorCatchupTable.Attach (spaceHolder, 1, 2, 0, 1);

			// Source directory
			mirrorCatchupSrcDir = new Entry ();
			mirrorCatchupSrcDir.Changed += new EventHandler (OnMirrorCatchupSrcDirChanged);
			mirrorCatchupTable.Attach (mirrorCatchupSrcDir, 0, 2, 1, 2);
		
			// The button box for the restore buttons
			HButtonBox restoreButtonBox = new HButtonBox ();
			restoreButtonBox.Layout = ButtonBoxStyle.Start;
			restoreButtonBox.Spacing = 5;

			mirrorStartBtn = new Button ("Start");
			mirrorStartBtn.Clicked += new EventHandler (OnMirrorCatchupStart);
			mirrorStartBtn.Sensitive = false;
			restoreButtonBox.PackStart (mirrorStartBtn);
			mirrorCatchupTable.Attach (restoreButtonBox, 0, 2, 2, 3);
			return mirrorCatchupTable;
		}

		// ========================================================================================================
		private void OnMirrorCatchupSrcDirChanged (object sender, EventArgs e)
		{	
			// Start is enabled only when the source directory holds something other than
			// whitespace, so a blank path is never passed to the parent.
			mirrorStartBtn.Sensitive = !mirrorCatchupSrcDir.Text.Trim().Equals (String.Empty);
		}

		// ========================================================================================================
		private void OnMirrorCatchupStart (object sender, EventArgs e)
		{
			// Notify the parent to start the mirror catch-up
			parent.MirrorFromCatchup (mirrorCatchupSrcDir.Text.Trim());
		}

		// ========================================================================================================

		private void OnAddButtonClicked (object sender, EventArgs e)
		{
            MirrorFromDialog dialog = new MirrorFromDialog(Toplevel as Window);
			try {
				ResponseType response = (ResponseType) dialog.Run();
				if (response == ResponseType.Ok) {
                    // Names are stored upper-cased, so "backup1" is listed and saved as "BACKUP1".
                    // New entries are flagged Modified so their password goes out with the list.
                    ServerInfo serverInf = new ServerInfo()
					{
                        Type = NodeType.Persistent,
                        ServerName = dialog.MirrorName.ToUpper(),
                        Password = dialog.MirrorPassword,
                        Modified = true
                    };
                    // Appending raises RowInserted, which marks the list as changed.
                    TreeIter newIter = ipStore.AppendValues(serverInf.ServerName, serverInf);									
					// Select the new entry in the treeview
					treeView.Selection.SelectIter (newIter);
				}
			} finally {
				// The dialog is destroyed in finally so it is closed even if Run or building the
				// entry throws.
				dialog.Destroy();
			}
			treeView.GrabFocus ();
		}

		// ========================================================================================================

		private void OnEditButtonClicked (object sender, EventArgs e)
		{
			// Make sure we can get a selection			
			TreeIter iter;
            ServerInfo serverInf;
            // Nothing happens without a selected row.
            if (treeView.Selection.GetSelected (out iter))
			{
                serverInf = (ServerInfo) ipStore.GetValue (iter, 1);
			} else {
				return;
			}

            // Only the password is taken back from the dialog; the account name and the row text
            // stay as they were.
            MirrorFromDialog dialog = new MirrorFromDialog(Toplevel as Window, serverInf);
			try {
				ResponseType response = (ResponseType) dialog.Run ();
				if (response == ResponseType.Ok) {
                    serverInf.Password = dialog.MirrorPassword;
                    serverInf.Modified = true;
					// Changing a ServerInfo held in a row does not raise RowChanged, so the store
					// is marked changed by hand or the edit would not reach UpdateChanges.
					ipStoreChanged = true;
				}
			} finally {
				dialog.Destroy();
			}
			treeView.GrabFocus ();
		}

		// ========================================================================================================

		private void OnDeleteButtonClicked (object sender, EventArgs e)
		{
			// Make sure we can get a selection
			TreeIter iter;
            ServerInfo serverInf;
            if (treeView.Selection.GetSelected (out iter))
			{
                serverInf = (ServerInfo) ipStore.GetValue (iter, 1);
			} else {
				return;
			}

			// Ask for confirmation
			ResponseType response = DialogUtils.ShowDialog (Toplevel as Window, MessageType.Question, ButtonsType.YesNo,
			                                          string.Format ("Are you sure you wish to delete mirror account '{0}'?", serverInf.ServerName), false);
			// Removing the row raises RowDeleted, which marks the list as changed; answering No
			// leaves the list untouched.
			if (response == ResponseType.Yes) {

				// Remove this entry from the ip list
				ipStore.Remove (ref iter);
			}
			// Put the focus back on the tree view
			treeView.GrabFocus ();
		}
	}
}
