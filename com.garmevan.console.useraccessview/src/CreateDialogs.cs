using System;
using System.Collections;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using CookComputing.XmlRpc;
using com.garmevan.REST;
using System.Linq;


namespace com.garmevan.console.useraccessview
{
	// Class to support adding a new group
	public class CreateGroupDialog : CreateObjectDialog
	{
		// these elements are accessible by the primary view to gain access to the data
		public Entry entGroupName;
		public Entry entDescription;

		// internal variables
		private Gtk.TreeView _usersTree;

		// events
		public EventHandler OnBtnAddUsersClick;
		private Button btnRemoveUser;

		// allow the user to create a new group
		//----------------------------------------------------------
		// Parameters
		//   title - the title of the dialog box
		//   owner - the parent of this view
		// Returns
		//   Nothing
		// Remarks
		//   The dialog component includes the Cancel or Okay buttons
		//----------------------------------------------------------
		public CreateGroupDialog(string title, Window owner)
			:base(title, owner)
		{
			// Create stays disabled until a group name is typed; OnEntryChanged turns it on or off
			// after that.
			SetResponseSensitive(ResponseType.Apply, false);

			// root container
			Table tbl = new Table(2, 2, false);
			tbl.BorderWidth = 10;
			tbl.RowSpacing = 5;
			tbl.ColumnSpacing = 5;
			VBox.PackStart(tbl, false, false, 0);

			// labels
			Label lblGroupName = new Label("Group name:");
			lblGroupName.SetAlignment(0.0f, 1f);
			tbl.Attach(lblGroupName, 0, 1, 0, 1, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			entGroupName = new Entry();
			entGroupName.Changed += OnEntryChanged;
			tbl.Attach(entGroupName, 1, 2, 0, 1);

			Label lblDescription = new Label("Description:");
			lblDescription.SetAlignment(0.0f, 1f);
			tbl.Attach(lblDescription, 0, 1, 1, 2, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			entDescription = new Entry();
			entDescription.ActivatesDefault = true;
			tbl.Attach(entDescription, 1, 2, 1, 2);

			// member list
			Label lblMemberList = new Label("Members:");
			lblMemberList.Xpad = 10;
			lblMemberList.Ypad = 10;
			lblMemberList.SetAlignment(0.0f, 1f);
			VBox.PackStart(lblMemberList, false, false, 0);

			// Set up the users tree
			ListStore userStore = new ListStore(typeof(string), typeof(string));
			_usersTree = new A5TreeView(userStore);
			_usersTree.EnableSearch = false;
			_usersTree.HeightRequest = 150;
			_usersTree.HeadersVisible = false;
			// Multiple selection lets one Remove click delete several members at once.
			_usersTree.Selection.Mode = Gtk.SelectionMode.Multiple;
			_usersTree.Selection.Changed += SelectionChanged;

			// create the columns
			CellRendererPixbuf iconCell = new CellRendererPixbuf();
			CellRendererText userNameCell = new CellRendererText();
			Gtk.TreeViewColumn col = new Gtk.TreeViewColumn();
			col.PackStart(iconCell, false);
			col.PackStart(userNameCell, true);
			col.SetAttributes(iconCell, "stock_id", 0);
			col.SetAttributes(userNameCell, "text", 1);
			_usersTree.AppendColumn(col);

			// make the users list scrollable
			Gtk.ScrolledWindow usersScroll = new Gtk.ScrolledWindow();
			usersScroll.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			usersScroll.ShadowType = Gtk.ShadowType.In;
			usersScroll.Add(_usersTree);

			// add the align the users
			Alignment usersAlign = new Alignment(0.0f, 0.0f, 1.0f, 1.0f);
			usersAlign.LeftPadding = 10;
			usersAlign.RightPadding = 10;

			usersAlign.Add(usersScroll);

			VBox.PackStart(usersAlign,true,true,0);

			// buttons for the lists
			Button btnAdd = new Button("Add");
			btnAdd.Clicked += OnBtnAddClicked;


			btnRemoveUser = new Button("Remove");
			btnRemoveUser.Clicked += OnBtnRemoveClicked;
			btnRemoveUser.Sensitive = false;

			HButtonBox userButtonBox = new HButtonBox();
			userButtonBox.BorderWidth = 10;

			userButtonBox.PackStart(btnAdd);
			userButtonBox.PackEnd(btnRemoveUser);
			VBox.PackStart(userButtonBox, false, false, 0);

		}

		// add a user to the list of group members
		//----------------------------------------------------------
		// Parameters
		//   userName - the username 
		// Returns
		//   Nothing
		// Remarks
		//   A user already in the list is not added again.
		//----------------------------------------------------------
		public void AddUser(string userName)
		{
			// Only an exact match counts as a duplicate, because String.Compare here is
			// case-sensitive. "Bob" and "bob" are both kept.
			bool addUser = true;
			Gtk.TreeIter iter;

			// make sure the logon name isn't already in the list
			if (_usersTree.Model.GetIterFirst(out iter))
			{
				do
				{
					if (String.Compare((string)_usersTree.Model.GetValue(iter, 1), userName) == 0)
					{
						addUser = false;
						break;
					}
				} while (_usersTree.Model.IterNext(ref iter));
			}

			if (addUser)
			{
				((Gtk.ListStore)_usersTree.Model).AppendValues(ImageStock.UserAccessUser.Name, userName);
			}
		}
 
		public void ClearUsers()
		{
			((Gtk.ListStore)_usersTree.Model).Clear();
		}

		// get the names of the users in the list
		//----------------------------------------------------------
		// Parameters
		//   none
		// Returns
		//   a string array of user names
		//----------------------------------------------------------
		public string[] GetUsers()
		{
			// An empty list returns an empty array, not null.
			Gtk.TreeIter iter;
			ArrayList selectedUsers = new ArrayList();

			if (_usersTree.Model.GetIterFirst(out iter))
			{
				do
				{
					selectedUsers.Add(_usersTree.Model.GetValue(iter, 1));
				} while (_usersTree.Model.IterNext(ref iter));
			}
			return (string[])selectedUsers.ToArray(typeof(string));
		}

		//----------------------------------------------------------
		// Event Handlers
		//----------------------------------------------------------
		private void SelectionChanged(object sender, EventArgs e)
		{
			btnRemoveUser.Sensitive = (_usersTree.Selection.CountSelectedRows() > 0);
		}

		//----------------------------------------------------------
		private void OnEntryChanged(object sender, EventArgs e)
		{
			// validate the group name
			if (entGroupName.Text != String.Empty)
			{
				SetResponseSensitive(ResponseType.Apply, true);
			}
			else
			{
				SetResponseSensitive(ResponseType.Apply, false);
			}
		}

		// handle pressing the Add button 
		//----------------------------------------------------------
		// Parameters
		//   sender - the invoking object
		//   e - the event arguments
		// Returns
		//   nothing
		// Raises
		//   OnBtnAddUsersClick - sends this event to the calling object
		// Remarks
		//   This handles the pass-through event.
		//----------------------------------------------------------
		private void OnBtnAddClicked(object sender, EventArgs e)
		{
			// With no subscriber, Add does nothing. The owning view fills the list by calling
			// AddUser.
			if (OnBtnAddUsersClick != null)
			{
				OnBtnAddUsersClick(sender, e);
			}
		}

		private void OnBtnRemoveClicked(object sender, EventArgs e)
		{
			Gtk.TreeIter iter;

			// Removing a row invalidates the iterator we are walking with. After each removal the
			// scan restarts from the first row instead of advancing. The loop ends once IterNext
			// runs past the last row or the store is empty, because either leaves the iterator
			// invalid.
			if (_usersTree.Model.GetIterFirst(out iter))
			{
				do
				{
					if (_usersTree.Selection.IterIsSelected(iter))
					{
						((Gtk.ListStore)_usersTree.Model).Remove(ref iter);
						// Restarting from the top rescans rows already seen. With many selected
						// rows the cost grows with the square of the count, but it never skips a
						// row.
						_usersTree.Model.GetIterFirst(out iter);
					}
					else
					{
						_usersTree.Model.IterNext(ref iter);
					}
				} while (((Gtk.ListStore)_usersTree.Model).IterIsValid(iter));
			}
		}

	}

	// Dialog for adding a new user
	public class CreateUserDialog : CreateObjectDialog
	{
		// these elements are accessible by the primary view to gain access to the data
		public CheckButton chkAdmin;
		public CheckButton chkViewStorage;
		public CheckButton chkReadOnly;
		public CheckButton chkDisabled;
		public Entry entAdminGroup;
		public Gtk.Button btnLoadAdminGroups;
		public CheckButton chkTopLevelAdmin;
		private Label lblAdminGroup;
		public Entry entConfirmPassword;
		public Entry entDescription;
		public Entry entEmail;
		public Entry entFullName;
		public Entry entPassword;
		public Entry entUserName;
		private Gtk.TreeView _brandsTree;
		private RadioButton defaultBrandRd, selectedBrandRd;
		private Gtk.ScrolledWindow brandWindow = new Gtk.ScrolledWindow();
		private AccountServerInfo nsi;
		private Label validationLabel;
		private Gtk.Window _mainWindow;
		public String topLevelGroup;

		// allow the user to create a new user
		//----------------------------------------------------------
		// Parameters
		//   title - the title of the dialog box
		//   owner - the parent of this view
		// Returns
		//   Nothing
		// Remarks
		//   The dialog component includes the Cancel or Okay buttons
		//----------------------------------------------------------
		public CreateUserDialog(string title, Window owner)
			:base(title, owner)
		{
			_mainWindow = owner;

			nsi = AccountServerManager.Instance.ActiveServer;
			// This flag decides which rows exist. The email row and the view-storage row appear
			// only when it is false.
			bool useOldAddMethod = nsi.BackwardsCompatibleAddUserMethod;

			// i and j are the top and bottom row bounds in the table and always differ by 1. Every
			// ++i, ++j moves down one row, so an optional row that is left out leaves no gap. For
			// example, without the email row the description lands in row 2 instead of row 3.
			uint i = 0;
			uint j = 1;
			SetResponseSensitive(ResponseType.Apply, false);

			// root container
			Table tbl = new Table(8, 2, false);
			tbl.BorderWidth = 10;
			tbl.RowSpacing = 5;
			tbl.ColumnSpacing = 5;
			VBox.PackStart(tbl);


			// username field
			Label lblUserName = new Label("User name*:");
			lblUserName.SetAlignment(0.0f, 1f);
			tbl.Attach(lblUserName, 0, 1, i, j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			entUserName = new Entry();
			entUserName.Changed += OnEntryChanged;
			tbl.Attach(entUserName, 1, 2, i, j);

			// user's full name field
			Label lblFullName = new Label("Full name:");
			lblFullName.SetAlignment(0.0f, 1f);
			tbl.Attach(lblFullName, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			entFullName = new Entry();
			tbl.Attach(entFullName, 1, 2, i, j);

			// email address field
			Label lblemail = new Label("Email*:");
			lblemail.SetAlignment(0.0f, 1f);

			entEmail = new Entry();
			entEmail.Changed += OnEntryChanged;

			// Email is shown only here, and OnEntryChanged requires it only under the same
			// condition.
			if (!useOldAddMethod)
			{
				tbl.Attach(lblemail, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
				tbl.Attach(entEmail, 1, 2, i, j);
			}
			
			// description field
			Label lblDescription = new Label("Description:");
			lblDescription.SetAlignment(0.0f, 1f);
			tbl.Attach(lblDescription, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			entDescription = new Entry();
			tbl.Attach(entDescription, 1, 2, i, j);

			// Is disabled
			Label lblDisabled = new Label("Disabled:");
			lblDisabled.SetAlignment(0.0f, 1f);
			chkDisabled = new CheckButton();

			// The Disabled row appears only when the server reports this capability. chkDisabled
			// still exists either way, so readers of it never see null.
			if (AccountServerManager.Instance.ActiveServer.HasCapability(Capabilities.AccessUserDisable))
			{
				tbl.Attach(lblDisabled, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
				tbl.Attach(chkDisabled, 1, 2, i, j);
			}

			tbl.Attach(entDescription, 1, 2, i, j);


			Label lblAdmin = new Label("Role:");
			lblAdmin.SetAlignment(0.0f, 1f);
			tbl.Attach(lblAdmin, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			// Admin? field

			chkAdmin = new CheckButton();
			chkAdmin.Label = "Admin";
			chkAdmin.Toggled += chkAdmin_Toggled;

			// Top Level Admin? field
			chkTopLevelAdmin = new CheckButton();
			chkTopLevelAdmin.Label = "Top Level";
			chkTopLevelAdmin.Sensitive = false;
			// The Top Level option is offered only when the connected account is itself an admin.
			chkTopLevelAdmin.Visible = nsi.IsAdmin;
			chkTopLevelAdmin.Toggled += this.chkTopLevelAdmin_Toggled;

			// view storage 
			chkViewStorage = new CheckButton();
			chkViewStorage.Label = "View Storage";
			chkViewStorage.Sensitive = false;
			chkViewStorage.Toggled += new EventHandler(chkViewStorage_Toggled);

			// Read-Only flag
			chkReadOnly = new CheckButton();
			chkReadOnly.Label = "Read Only";
			chkReadOnly.Sensitive = false;
			chkReadOnly.Toggled += chkReadOnly_Toggled;

			lblAdminGroup = new Label("Collection Group:");
			lblAdminGroup.SetAlignment(0.0f, 1f);
			lblAdminGroup.Sensitive = false;

			entAdminGroup = new Entry();
			// The collection group cannot be typed. It is filled by the picker, the Top Level box,
			// or cleared when Admin is unchecked.
			entAdminGroup.IsEditable = false;
			entAdminGroup.Sensitive = false;
			entAdminGroup.Changed += OnEntryChanged;
			entAdminGroup.SetSizeRequest(150, -1);

			btnLoadAdminGroups = new Button();
			btnLoadAdminGroups.Label = "...";
			btnLoadAdminGroups.Sensitive = false;
			btnLoadAdminGroups.Pressed += new System.EventHandler(btnPickAdminGroups_Pressed);

			HBox boxes = new HBox();

			if (useOldAddMethod)
			{
				VBox boxes1 = new VBox();
				boxes1.PackStart(chkAdmin);
				boxes1.PackEnd(chkTopLevelAdmin);

				boxes.PackStart(boxes1);
				boxes.PackEnd(chkReadOnly);

				// In this layout the Role checkboxes and Read Only share one row, and there is no
				// picker button or View Storage box.
				tbl.Attach(boxes, 1, 2, i, j, AttachOptions.Fill, AttachOptions.Fill, 0, 0);

				tbl.Attach(lblAdminGroup, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

				tbl.Attach(entAdminGroup, 1, 2, i, j);


			}
			else
			{
				HBox topbox = new HBox();
				topbox.PackStart(chkAdmin);
				topbox.PackStart(chkTopLevelAdmin);
				tbl.Attach(topbox, 1, 2, i, j);

				tbl.Attach(lblAdminGroup, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

				HBox testBox = new HBox();
				testBox.PackStart(entAdminGroup);
				testBox.PackEnd(btnLoadAdminGroups,false,false,1);
				tbl.Attach(testBox, 1, 2, i, j);

				boxes.PackStart(chkViewStorage);
				boxes.PackEnd(chkReadOnly);
				// The 18-pixel horizontal padding indents the View Storage and Read Only row under
				// the role options.
				tbl.Attach(boxes, 1, 2, ++i, ++j, AttachOptions.Fill, AttachOptions.Fill, 18, 0);
			}

			HSeparator hsepA = new HSeparator();
			tbl.Attach(hsepA, 0, 2, ++i, ++j);

			// validationLabel is created here but attached below the confirm field, so it reports
			// on both password entries.
			validationLabel = new Label() { Justify = Justification.Right, Xalign = 1.0f };
			validationLabel.ModifyFg(Gtk.StateType.Normal, new Gdk.Color(204, 33, 40));
			validationLabel.Text = "";

			Label lblPassword = new Label("Password*:");
			lblPassword.SetAlignment(0.0f, 1f);
			tbl.Attach(lblPassword, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			entPassword = new Entry();
			entPassword.Changed += OnEntryChanged;
			// Both handlers run on every keystroke. OnEntryChanged gates the Create button, and
			// OnPasswordEntryChanged sets the message text.
			entPassword.Changed += OnPasswordEntryChanged;
			entPassword.Visibility = false;
			tbl.Attach(entPassword, 1, 2, i, j);

			Label lblConfirm = new Label("Confirm Password*:");
			lblConfirm.SetAlignment(0.0f, 1f);
			tbl.Attach(lblConfirm, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			entConfirmPassword = new Entry();
			entConfirmPassword.ActivatesDefault = true;
			entConfirmPassword.Changed += OnEntryChanged;
			entConfirmPassword.Changed += OnPasswordEntryChanged;
			entConfirmPassword.Visibility = false;
			tbl.Attach(entConfirmPassword, 1, 2, i, j);

			tbl.Attach(validationLabel, 1, 2, ++i, ++j);

			HSeparator hsep = new HSeparator();
			tbl.Attach(hsep, 0, 2, ++i, ++j);

			// Brand field
			Label lblBrands = new Label("Brands allowed to be deployed:");
			lblBrands.SetAlignment(0.0f, 1f);
			tbl.Attach(lblBrands, 0, 1, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			// Default brand
			defaultBrandRd = new RadioButton("Use the default console brand");
			defaultBrandRd.Clicked += new System.EventHandler(defaultBrandRd_Clicked);
			// defaultBrandRd_Clicked is attached first, so the tree's sensitivity is updated
			// before Ok is re-evaluated.
			defaultBrandRd.Clicked += OnEntryChanged;
			tbl.Attach(defaultBrandRd, 0, 1, ++i, ++j);

			// Selected brands
			selectedBrandRd = new RadioButton(defaultBrandRd, "Select specific brands:");
			selectedBrandRd.Clicked += new System.EventHandler(selectedBrandRd_Clicked);
			selectedBrandRd.Clicked += OnEntryChanged;
			tbl.Attach(selectedBrandRd, 0, 1, ++i, ++j);


			// Brands Tree

			ListStore brandStore = new ListStore(typeof(string), typeof(string), typeof(bool));
			_brandsTree = new A5TreeView(brandStore);
			_brandsTree.EnableSearch = false;
			_brandsTree.HeadersVisible = false;
			_brandsTree.Selection.Mode = Gtk.SelectionMode.None;

			// create the columns
			CellRendererText textCell = new CellRendererText();
			Gtk.TreeViewColumn col = new Gtk.TreeViewColumn();
			col.PackStart(textCell, true);
			col.SetAttributes(textCell, "text", 1);
			_brandsTree.AppendColumn(col);

			CellRendererToggle checkboxCell = new CellRendererToggle();
			checkboxCell.Activatable = true;
			checkboxCell.Xalign = 1.0f;
			// OnCrtToggled is attached before OnEntryChanged. The model is flipped first, so
			// validation counts the new checked state.
			checkboxCell.Toggled += OnCrtToggled;
			checkboxCell.Toggled += OnEntryChanged;

			_brandsTree.AppendColumn("checkboxcolumn", checkboxCell, "active", 2);

			brandWindow.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
			brandWindow.ShadowType = Gtk.ShadowType.In;
			brandWindow.Add(_brandsTree);

			Alignment brandAlign = new Alignment(0.0f, 0.0f, 1.0f, 1.0f);
			brandAlign.LeftPadding = 0;
			brandAlign.RightPadding = 5;

			brandAlign.Add(brandWindow);
			tbl.Attach(brandAlign, 0, 3, ++i, ++j, AttachOptions.Fill, AttachOptions.Expand, 0, 0);

			AddBrands();
			brandWindow.Sensitive = false;
			// With no brands from the server, only the default-brand choice can be picked.
			if (nsi.Brands.Count < 1)
			{
				selectedBrandRd.Sensitive = false;
			}

		}

		public void chkTopLevelAdmin_Toggled(object sender, System.EventArgs e)
		{
			if (chkTopLevelAdmin.Active)
			{
				entAdminGroup.Text = topLevelGroup;
				chkTopLevelAdmin.Active = true;
			}
			else
			{
				entAdminGroup.Text = String.Empty;
			}
		}

		private void btnPickAdminGroups_Pressed(object sender, System.EventArgs e)
		{
			Gtk.ListStore groupPickerStore = new Gtk.ListStore(typeof(string));
			AsGroupsApi groupApi = new AsGroupsApi(AccountServerManager.Instance.ActiveServer);

			SearchObjectDialog collectionPicker = null;
			// The delegate captures the variable collectionPicker, not its value at this point. It
			// reads SearchText and m_okBtn from the dialog that has been assigned by the time a
			// search runs.
			collectionPicker = new SearchObjectDialog("Search", _mainWindow, groupPickerStore, new System.EventHandler(delegate(object o,EventArgs args)
			{
				try
				{

					dtoGroupPath[] response = groupApi.GroupSearch(collectionPicker.SearchText, nsi.OdataPageSize);
					if (response != null)
					{
						// Ok in the picker is enabled only when the last search returned at least
						// one group.
						collectionPicker.m_okBtn.Sensitive = response.Length > 0;
						groupPickerStore.Clear();
						foreach (dtoGroupPath gp in response)
						{
							groupPickerStore.AppendValues(gp.GroupPath);
						}

						// A result count equal to the page size means the server may have more
						// matches than were shown.
						if (response.Length == nsi.OdataPageSize)
						{
							DialogUtils.ShowInfoDialog(_mainWindow, String.Format("Only the first {0} rows were returned", nsi.OdataPageSize), false);
						}

					}
				}
				catch (Exception ex)
				{
					DialogUtils.ShowInfoDialog(_mainWindow, ex.Message, false);
				}
			}),false);

			if (collectionPicker.Run() == (int)ResponseType.Ok)
			{
				// Picking a group resets both flags. Read Only is then allowed only for admins,
				// and View Storage only when the connected account is an admin or storage admin.
				chkReadOnly.Active = false;
				chkViewStorage.Active = false;
				chkReadOnly.Sensitive = chkAdmin.Active;
				chkViewStorage.Sensitive = nsi.IsAdmin || nsi.IsStorageAdmin;

				TreeIter i;
				collectionPicker.ListView.Selection.GetSelected(out i);
				// With nothing selected the iterator stays TreeIter.Zero and the current group is
				// kept.
				if (!i.Equals(TreeIter.Zero))
				{
					// A picked group replaces the top-level group, so Top Level is cleared before
					// the text is set.
					chkTopLevelAdmin.Active = false;
					entAdminGroup.Text = (string)groupPickerStore.GetValue(i, 0);
				}

			}

			collectionPicker.Destroy();
		}

		private void OnPasswordEntryChanged(object o, EventArgs args)
		{
			// The checks run in order and only the first failure is shown: mismatch, then length
			// under 12, then complexity. An empty matching pair shows no message.
			if (entPassword.Text != entConfirmPassword.Text)
			{
				validationLabel.Text = "Passwords do not match.";
			}
			else if (entPassword.Text.Length > 0 &&
					 entPassword.Text.Length < 12)
			{
				validationLabel.Text = "Password must be at least 12 characters.";
			}
			else if (entPassword.Text.Length > 0 && !checkPasswordComplexity(entPassword.Text))
			{
				validationLabel.Text = "Password complexity rules not met.";
			}
			else
			{
				validationLabel.Text = "";
			}
		}

		//
		// Determine whether the password meets the minimum complexity requirements.  3 of 4 categories must be met:
		// Uppcase, Lower-case, Digits, Non-word characters
		//
		private bool checkPasswordComplexity(string password)
		{
			// Four categories are counted: lower-case, upper-case, digit, and a listed symbol.
			// Characters outside these, such as a space, add nothing. For example, "abcDEF123456"
			// scores 3 and passes, while "abcdefghijkl" scores 1 and fails.
			int passwordComplexity = 0;

			if (new System.Text.RegularExpressions.Regex("[a-z]+").Match(password).Success)
			{
				passwordComplexity++;
			}

			if (new System.Text.RegularExpressions.Regex("[A-Z]+").Match(password).Success)
			{
				passwordComplexity++;
			}

			if (new System.Text.RegularExpressions.Regex("[0-9]+").Match(password).Success)
			{
				passwordComplexity++;
			}

			if (new System.Text.RegularExpressions.Regex("[!£'~@#$%^&*()_+=\\[{\\]};:<>|./?,-]").Match(password).Success)
			{
				passwordComplexity++;
			}

			if (passwordComplexity >= 3)
			{
				return true;
			}

			return false;
		}

		private void defaultBrandRd_Clicked(object src, EventArgs args)
		{
			brandWindow.Sensitive = false;
		}

		private void selectedBrandRd_Clicked(object src, EventArgs args)
		{
			brandWindow.Sensitive = true;
		}

		// return the brands to be assigned to the user
		public string[] GetBrands(bool name = false)
		{
			// if default, return an empty array (or the default name when names are requested)
			if (defaultBrandRd.Active)
			{
				// name selects display names instead of keys. The default choice yields no keys
				// but one display label.
				return name ? new string[] { "Console default" } : new string[] { };
			}

			Gtk.TreeIter iter;
			ArrayList checkedBranches = new ArrayList();
			ArrayList checkedBranchNames = new ArrayList();

			AccountServerInfo si = AccountServerManager.Instance.ActiveServer;

			// If the AS information doesn't include brands, which could happen with server hot fix patches and updates,
			// just return an empty brands array.
			if (si.Brands.Count == 0)
			{
				return new string[] { };
			}

			if (_brandsTree.Model.GetIterFirst(out iter))
			{
				do
				{
					if ((bool)_brandsTree.Model.GetValue(iter, 2))
					{
						// Column 0 (key) and column 1 (name) are collected in step, so both arrays
						// list the same brands in tree order.
						checkedBranches.Add(_brandsTree.Model.GetValue(iter, 0));
						checkedBranchNames.Add(_brandsTree.Model.GetValue(iter, 1));

					}

				} while (_brandsTree.Model.IterNext(ref iter));
			}
			return name ? (string[])checkedBranchNames.ToArray(typeof(string)) : (string[])checkedBranches.ToArray(typeof(string));
		}

		private void OnCrtToggled(object o, ToggledArgs args)
		{
			Gtk.TreeIter iter;
			Gtk.TreeModel model = _brandsTree.Model;

			// if this iter is valid
			if (model.GetIter(out iter, new Gtk.TreePath(args.Path)))
			{
				// CellRendererToggle does not change the model itself, so the stored flag is
				// inverted here to make the checkbox show the click.
				Boolean active = (Boolean)model.GetValue(iter, 2);
				model.SetValue(iter, 2, !active);
			}
		}

		private void AddBrands()
		{
			AccountServerInfo curSi = AccountServerManager.Instance.ActiveServer;

			foreach (string brand in curSi.Brands.Keys)
			{
				((Gtk.ListStore)_brandsTree.Model).AppendValues(brand, curSi.Brands[brand], false);
			}
		}

		private void chkAdmin_Toggled(object sender, EventArgs e)
		{
			// Validation runs before the dependent fields change. When Admin is unchecked,
			// clearing entAdminGroup fires its Changed handler, which validates again with the
			// cleared state.
			OnEntryChanged(sender, e);

			bool isActive = chkAdmin.Active;

			chkTopLevelAdmin.Sensitive = isActive;
			lblAdminGroup.Sensitive = isActive;
			btnLoadAdminGroups.Sensitive = isActive;
			entAdminGroup.Sensitive = isActive;
			chkReadOnly.Sensitive = isActive;

			if (isActive)
			{
				// View Storage can be enabled only when the connected account is an admin or
				// storage admin.
				chkViewStorage.Sensitive = nsi.IsAdmin || nsi.IsStorageAdmin;
			}
			else
			{
				// Unchecking Admin clears every admin-only setting, so a non-admin user is never
				// submitted with a group or role flags.
				chkReadOnly.Active = false;
				chkViewStorage.Active = false;
				chkViewStorage.Sensitive = false;
				chkReadOnly.Sensitive = false;
				entAdminGroup.Text = String.Empty;
				chkTopLevelAdmin.Active = false;
			}
		}

		void chkViewStorage_Toggled(object sender, EventArgs e)
		{
			// View Storage and Read Only exclude each other. Checking View Storage forces Read
			// Only off and locks it.
			bool isActive = chkViewStorage.Active;
			if (isActive)
			{
				chkReadOnly.Active = false;
				chkReadOnly.Sensitive = false;
			}
			else
			{
				chkReadOnly.Sensitive = true;
			}
		}

		/// <summary>
		/// handle read-only flag, this disables the view storage option as well
		/// </summary>
		void chkReadOnly_Toggled(object sender, EventArgs e)
		{
			// only adjust view storage if the admin group is not top level
			if (entAdminGroup.Text != this.topLevelGroup)
			{
				// read-only toggle state
				bool readOnlyChecked = chkReadOnly.Active;

				// make view storage sensitive unless read-only == true
				chkViewStorage.Sensitive = (nsi.IsAdmin && !readOnlyChecked) || (nsi.IsStorageAdmin && !readOnlyChecked);
			}
			else
			{
				// make view storage insensitive if the admin group is top level
				if (chkViewStorage.Active)
				{
					chkViewStorage.Active = false;
					chkViewStorage.Sensitive = false;
				}
			}
		}


		//----------------------------------------------------------
		private void OnEntryChanged(object sender, EventArgs e)
		{
			// Let's start this new logic by assuming the buttons should not be active
			bool shouldDeactivatePersistentDefaultTenant = true;

			// validate the username and password
			string[] chkBrands = this.GetBrands();
			// Create requires all of the following: user name, password, email (unless the
			// backwards-compatible method is used), matching confirmation, complexity, and either
			// the default brand or at least one checked brand. An admin additionally needs a
			// collection group.
			if (entUserName.Text != String.Empty &&
				entPassword.Text != string.Empty &&
				((nsi.BackwardsCompatibleAddUserMethod) || entEmail.Text != String.Empty) &&
				(entPassword.Text == entConfirmPassword.Text) &&
				entPassword.Text.Length > 11 &&
				this.checkPasswordComplexity(entPassword.Text) &&
				(defaultBrandRd.Active || chkBrands.Length > 0))
			{
				// the password is valid and the brands are (or are not) checked
				// check for admin flag
				if (chkAdmin.Active)
				{
					// check that admin field contains data
					if (entAdminGroup.Text != String.Empty)
					{
						shouldDeactivatePersistentDefaultTenant = false;
					}
				}
				else
				{
					shouldDeactivatePersistentDefaultTenant = false;
				}
			}

			// Actually set the state of the button based on the result above
			this.SetResponseSensitive(ResponseType.Apply, !shouldDeactivatePersistentDefaultTenant);
		}
	}
}
