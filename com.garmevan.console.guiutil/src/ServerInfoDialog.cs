/*
 * Builds a GTK dialog for entering the connection details of a server or storage platform: host
 * address, port, region, display name, folder, credentials, one-time password and a proxy option.
 * The constructor chooses which table rows exist from the node type and its flags. The properties
 * read and write those widgets, and several of them check for null because a row may be absent.
 * Changed handlers filter the input and rerun the validators, which enable the Save and Save &
 * Connect buttons. The button handlers set connectAfterClose before responding, and callers read
 * it back through ConnectAfterClose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gtk;
using com.garmevan.console.common;
using System.Linq;
using Object = System.Object;

namespace com.garmevan.console.guiutil
{
	public class ServerInfoDialog : SaveLayoutDialog, IWindowLayout
	{
		/// <summary>
		/// Length to which the Password setter right-pads the text it shows with spaces, so a
		/// stored password shorter than this appears at this length in the entry.
		/// </summary>
		protected const int padTotal = 20;
		/// <summary>
		/// True while the entry still holds setter-padded text from a password shorter than
		/// padTotal; passwordEntry_Changed then trims trailing spaces before storing.
		/// </summary>
		protected bool padded;

		#region protected members

		/// <summary>
		/// Set by the button handlers just before Respond, so it reflects which button closed the
		/// dialog.
		/// </summary>
		protected bool connectAfterClose = false;

		/// <summary>
		/// Fallback port used when the host text ends in ":" followed by a non-number; 443 for File
		/// nodes, 8443 otherwise, and replaced by the Port setter.
		/// </summary>
		protected int initPort;
		protected Entry hostAddress;
		protected Label lblPassword;
		protected Label lblUserName;
		protected Label lblOTPassword;
		protected Entry nameEntry;
		protected Entry regionEntry;
		/// <summary>
		/// Password value returned by Password, kept apart from passwordEntry.Text because the
		/// shown text may carry padding.
		/// </summary>
		protected string pass;
		protected Entry passwordEntry;
		protected Entry portEntry;
		protected Entry createKey;
		protected Label portDescLabel;
		protected Label portLabel;
		protected Label validationLabel; //OTP msg
		protected Button saveAndConnectBtn;
		protected Button saveBtn;
		protected CheckButton savePasswordChk;
		protected CheckButton ProxySSChk;
		public Entry usernameEntry;
		protected RadioButton useSPAuthentication;
		protected Label platformLabel;
		private RadioButton useOwnAuthentication;
		public ComboBoxEntry cmbFolder;
		#endregion

		/// <summary>
		/// Last host text seen by the Ip setter or OnHostAddressEntryChanged; the validators test
		/// this field, not hostAddress.
		/// </summary>
		private string ip = null;
		/// <summary>
		/// Kept in a field so the Password setter can detach and reattach the same delegate.
		/// </summary>
		private EventHandler passwordChangedHandler;

		/// <summary>
		/// Shows the save checkbox and the friendly name, with no current-login choice, no one-time
		/// password and not in backup-agent mode.
		/// </summary>
		public ServerInfoDialog(string title, Window owner, NodeType type, bool requireAuthorisation, bool canConnectAfterClose, bool defaultConnectAfterClose)
			: this(title, owner, type, requireAuthorisation, canConnectAfterClose, defaultConnectAfterClose, true, true, false)
		{ }
		public ServerInfoDialog(string title, Window owner, NodeType type, bool requireAuthorisation, bool canConnectAfterClose, bool defaultConnectAfterClose, bool showSaveChkBox, bool showFriendlyName, bool canUseCurrentLogin) : this(title, owner, type, requireAuthorisation, canConnectAfterClose, defaultConnectAfterClose, showSaveChkBox, showFriendlyName, canUseCurrentLogin, false, false) { }

		public ServerInfoDialog(string title, Window owner, NodeType type, bool requireAuthorisation, bool canConnectAfterClose, bool defaultConnectAfterClose, bool showSaveChkBox, bool showFriendlyName, bool canUseCurrentLogin, bool OTP, bool backupAgent)
			: base(title, owner)
		{
			#region button panel

			// Both action buttons start insensitive and are enabled only by the validators once
			// the required fields are filled.
			if (canConnectAfterClose)
			{
				saveAndConnectBtn = new Button("Save & Co_nnect");
				saveAndConnectBtn.Clicked += new EventHandler(OnSaveAndConnectBtnClicked);
				saveAndConnectBtn.Sensitive = false;

				if (defaultConnectAfterClose)
				{
					saveAndConnectBtn.CanDefault = true;
					Default = saveAndConnectBtn;
				}

				saveBtn = new Button(Stock.Save);
			}
			else
			{
				saveBtn = new Button(Stock.Ok);
			}

			saveBtn.Clicked += new EventHandler(OnSaveBtnClicked);
			saveBtn.Sensitive = false;

			// Save is the default button unless Save & Connect both exists and was asked to be the
			// default; for example, (true, false) makes Save the default.
			if (!(canConnectAfterClose & defaultConnectAfterClose))
			{
				saveBtn.CanDefault = true;
				Default = saveBtn;
			}

			ActionArea.PackStart(saveBtn);

			// don't want the connect button if only editing the login details
			if (canConnectAfterClose)
			{
				ActionArea.PackStart(saveAndConnectBtn);
			}

			// File nodes get no Cancel button.
			if (type != NodeType.File)
			{
				Button cancelBtn = new Button(Stock.Cancel);
				cancelBtn.Clicked += new EventHandler(OnCancelBtnClicked);
				ActionArea.PackStart(cancelBtn);
			}

			#endregion

			HBox hboxServerInfoDialog = new HBox(false, 8);
			hboxServerInfoDialog.BorderWidth = 8;
			var contentsBox = hboxServerInfoDialog;

			bool cloudBackup = type == NodeType.File;
			if (cloudBackup)
			{
				// Platform Banner				
				string path = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images", @"connect_storage_platform.png");
				// The banner image is read from the images folder beside the application and
				// scaled to 102 by 102.
				var pixbuf = new Gdk.Pixbuf(File.ReadAllBytes(path), 102, 102);
				Image copImage = new Image()
				{
					Pixbuf = pixbuf,
					Ypad = 10
				};
				HBox imageBox = new HBox();
				imageBox.PackStart(copImage, false, false, 30);

				VBox lblBox = new VBox(false, 0);
				string platformName = (type == NodeType.File ? "Storage Platform" : type.ToString());
				// A title containing "Add" gives "Connect to a Storage Platform"; any other title
				// gives "Edit your Storage Platform details".
				var platformTitle = $"<b><big>{(title.Contains("Add") ? $"Connect to a {platformName}" : $"Edit your {platformName} details")}</big></b>";
				Label bannerTitle = new Label(platformTitle)
				{
					Xalign = 0,
					Ypad = 10,
					UseMarkup = true
				};
				bannerTitle.ModifyFont(Pango.FontDescription.FromString("bold"));
				var bannerText = $"Connect to a {platformName} to start managing your data.{Environment.NewLine}You can also add additional {platformName}s from within{Environment.NewLine}the Console.{Environment.NewLine}{Environment.NewLine}Enter your connection details below.";
				Label bannerDesc = new Label(bannerText)
				{
					Xalign = 0
				};
				lblBox.PackStart(bannerTitle, false, true, 0);
				lblBox.PackStart(bannerDesc, false, true, 0);
				imageBox.PackStart(lblBox);

				VBox.PackStart(imageBox);
			}

			VBox.PackStart(contentsBox, false, false, 10);

			// Each block below attaches a label in column 0 and its widget in column 1 over rows
			// [row, altRow), then advances both counters, so altRow stays row + 1.
			Table table = new Table(10, 2, false)
			{
				RowSpacing = 4,
				ColumnSpacing = 4
			};
			contentsBox.PackStart(table, true, true, 0);

			uint row = 0, altRow = 1;

			var hostLabel = (type == NodeType.File ? "Platform Address*:" : "_IP Address or DNS Name:");
			platformLabel = new Label(backupAgent ? "Client Address:" : hostLabel);
			platformLabel.SetAlignment(1, 0.5f);
			table.Attach(platformLabel, 0, 1, row, altRow);
			hostAddress = new Entry
			{
				ActivatesDefault = true
			};
			hostAddress.Changed += new EventHandler(OnHostAddressEntryChanged);
			table.Attach(hostAddress, 1, 2, row, altRow);
			platformLabel.MnemonicWidget = hostAddress;
			FocusChild = hostAddress;

			row++;
			altRow++;

			// This label is never attached to the table; for File nodes it is the only store of
			// the port, and the Port getter reads it.
			portLabel = new Label("443") { Xalign = 0 };
			initPort = 443;

			// except to file networks port not needed.
			if (type != NodeType.File)
			{
				portEntry = new Entry
				{
					ActivatesDefault = true,
					Text = "443",
					WidthRequest = 250
				};

				// port
				portDescLabel = new Label("_Port:");
				portDescLabel.SetAlignment(1, 0.5f);
				table.Attach(portDescLabel, 0, 1, row, altRow);

				HBox hboxPort = new HBox();
				validationLabel = new Label
				{
					Justify = Justification.Right,
					Xalign = 1
				};
				validationLabel.ModifyFg(StateType.Normal, new Gdk.Color(204, 33, 40)); // Validation Message eg Invalid Token;

				portEntry.TextInserted += new TextInsertedHandler(portEntry_TextInserted);
				hboxPort.PackStart(portEntry);
				hboxPort.PackStart(validationLabel);
				table.Attach(hboxPort, 1, 2, row, altRow);
				// Non-File nodes fall back to 8443 even though the entry initially shows 443.
				initPort = 8443;
			}

			row++;
			altRow++;

			if (type == NodeType.File)
			{
				Label regionLabel = new Label("Default Region");
				regionLabel.SetAlignment(1, 0.5f);
				table.Attach(regionLabel, 0, 1, row, altRow);

				regionEntry = new Entry
				{
					ActivatesDefault = true
				};
				table.Attach(regionEntry, 1, 2, row, altRow);
				regionLabel.MnemonicWidget = regionEntry;

				row++;
				altRow++;
			}

			// name of entry
			if (showFriendlyName)
			{
				var nameKey = (type == NodeType.File ? "Platform Name:" : "_Name of Entry:");
				Label nameLabel = new Label(nameKey);
				nameLabel.SetAlignment(1, 0.5f);
				table.Attach(nameLabel, 0, 1, row, altRow);

				nameEntry = new Entry
				{
					ActivatesDefault = true
				};
				nameEntry.Changed += new EventHandler(OnNameEntryChanged);
				table.Attach(nameEntry, 1, 2, row, altRow);
				nameLabel.MnemonicWidget = nameEntry;

				row++;
				altRow++;
			}

			// The folder picker exists only when connecting after close is possible; folder names
			// come from AccountServerManager for File nodes and from ServerManager otherwise.
			if (canConnectAfterClose)
			{
				ListStore cli;
				if (type == NodeType.File)
				{
					cli = GetSortedFoldersStore(AccountServerManager.Instance.GetFolders());
				}
				else
				{
					cli = GetSortedFoldersStore(ServerManager.Instance.GetFolders());
				}

				// Column 0 supplies the text, and the stock icon named in column 2 is drawn before
				// it because of the Reorder call.
				cmbFolder = new ComboBoxEntry(cli, 0);
				cmbFolder.Entry.IsEditable = true;
				cmbFolder.Entry.MaxLength = 42;

				CellRendererPixbuf icon = new CellRendererPixbuf();
				icon.Xalign = 0;
				cmbFolder.PackStart(icon, false);
				cmbFolder.AddAttribute(icon, "stock_id", 2);
				cmbFolder.Reorder(icon, 0);

				Label folderLabel = new Label("Folder Name:");
				folderLabel.SetAlignment(1, 0.5f);
				table.Attach(folderLabel, 0, 1, row, altRow);
				table.Attach(cmbFolder, 1, 2, row, altRow);
				folderLabel.MnemonicWidget = cmbFolder;

				row++;
				altRow++;
			}

			if (requireAuthorisation && canUseCurrentLogin)
			{
				// Leaves an empty table row above the two radio buttons.
				row++; altRow++;
				// SP Authentication check box
				useSPAuthentication = new RadioButton(backupAgent ? "Use Storage Platform credentials" : "Use Master Password")
				{
					Name = "useSPAuthentication"
				};
				useSPAuthentication.Toggled += new EventHandler(useSPAuthentication_Clicked);
				table.Attach(useSPAuthentication, 1, 2, row, altRow);
				row++;
				altRow++;

				//Own SP Authentication check box
				useOwnAuthentication = new RadioButton(useSPAuthentication, "Use these credentials")
				{
					Name = "useOwnAuthentication"
				};
				useOwnAuthentication.Toggled += new EventHandler(useSPAuthentication_Clicked);
				table.Attach(useOwnAuthentication, 1, 2, row, altRow);

				row++;
				altRow++;
			}

			if (OTP)
			{
				// One Time Password
				lblOTPassword = new Label("One Time Password:");
				lblOTPassword.SetAlignment(1, 0.5f);
				table.Attach(lblOTPassword, 0, 1, row, altRow);
				createKey = new Entry();
				table.Attach(createKey, 1, 2, row, altRow);
				createKey.Changed += (s, a) => { ValidateEntriesWithOtp(); };
				row++;
				altRow++;
			}

			// username
			if (type != NodeType.Atom && type != NodeType.Enterprise && !title.Contains("Rename"))
			{
				var text = type == NodeType.File ? "_Username*:" : "_Username:";
				lblUserName = new Label(text);
				lblUserName.SetAlignment(1, 0.5f);
				table.Attach(lblUserName, 0, 1, row, altRow);
				usernameEntry = new Entry
				{
					ActivatesDefault = true
				};

				// lock the username if we are attempting to register with a Lic1
				if (type == NodeType.StorageCentral || type == NodeType.PlatformManager)
				{
					usernameEntry.Sensitive = false;
					usernameEntry.Text = "admin";
				}

				table.Attach(usernameEntry, 1, 2, row, altRow);
				lblUserName.MnemonicWidget = usernameEntry;

				usernameEntry.Changed += (s, a) => { ValidateEntriesWithUserName(); };
				row++;
				altRow++;
			}

			// password (also where the credentials to use are picked)
			if (type == NodeType.StorageCentral || useSPAuthentication != null)
			{
				// password
				lblPassword = new Label("_Password:");
				lblPassword.SetAlignment(1, 0.5f);
				table.Attach(lblPassword, 0, 1, row, altRow);

				passwordEntry = new Entry();
				passwordChangedHandler = (s, a) => { passwordEntry_Changed(); };
				passwordEntry.Changed += passwordChangedHandler;

				passwordEntry.ActivatesDefault = true;
				passwordEntry.Visibility = false;
				table.Attach(passwordEntry, 1, 2, row, altRow);
				lblPassword.MnemonicWidget = passwordEntry;

				row++;
				altRow++;

				// save password
				savePasswordChk = new CheckButton("Sa_ve Password");

				if (showSaveChkBox)
				{
					table.Attach(savePasswordChk, 1, 2, row, altRow);
					if (canUseCurrentLogin)
					{
						savePasswordChk.Label = "Remember these details";
					}

					row++;
					altRow++;
				}
			}

			// proxy ss via as
			if (type == NodeType.File || type == NodeType.Atom)
			{
				if (!title.Contains("Rename"))
				{
					ProxySSChk = new CheckButton("Connect to StorageServers through AccountServer");

					Fixed fixedProxySs = new Fixed()
					{
						HeightRequest = 15,
						WidthRequest = 269
					};

					fixedProxySs.Add(ProxySSChk);

					table.Attach(fixedProxySs, 1, 2, row, altRow);
					row++;
					altRow++;
				}
			}

			this.TypeHint = Gdk.WindowTypeHint.Menu;

			// so hitting enter works
			this.DefaultResponse = Gtk.ResponseType.Ok;
		}

		/// <summary>
		/// Builds a store of three string columns: the folder name twice and the stock icon name.
		/// Folders are ordered with the default string comparer.
		/// </summary>
		private ListStore GetSortedFoldersStore(List<string> folders)
		{
			var cli = new ListStore(typeof(string), typeof(string), typeof(string));
			foreach (string sFolder in folders.OrderBy(s => s))
			{
				cli.AppendValues(sFolder, sFolder, ImageStock.ConnectionFolder.Name);
			}

			return cli;
		}

		#region public properties

		public string DisplayName
		{
			// Null when the dialog has no name row.
			get { return nameEntry == null ? null : nameEntry.Text; }
			set
			{
				if (nameEntry != null)
				{
					nameEntry.Text = value;
				}
			}
		}

		public string Folder
		{
			get { return (cmbFolder.Entry.Text); }
			set { cmbFolder.Entry.Text = value; }
		}

		public string Region
		{
			get { return regionEntry.Text; }
			set { regionEntry.Text = value; }
		}

		/// <summary>
		/// Strips a numeric port suffix: "host:8443" gives "host", while "host:abc" and text with
		/// more than one colon are returned as typed.
		/// </summary>
		public string Ip
		{
			get
			{
				string ip = hostAddress.Text;
				string[] ipParts = ip.Split(':');
				if (ipParts.Length == 2 && int.TryParse(ipParts[1], out int port))
				{
					ip = ipParts[0];
				}
				return ip;
			}

			// Assigning the text raises Changed, so OnHostAddressEntryChanged also filters it and
			// revalidates; focus moves to the username when the text is non-empty.
			set
			{
				ip = value;
				hostAddress.Text = value;
				if (hostAddress.Text != string.Empty && usernameEntry != null)
				{
					FocusChild = usernameEntry;
				}
			}
		}

		public string CreateKey
		{
			get
			{
				// Empty when the dialog has no one-time-password row.
				return createKey == null ? String.Empty : createKey.Text;
			}
		}



		public string Port
		{
			// Reads the unattached label when there is no port entry, as for File nodes.
			get { return portEntry == null ? portLabel.Text : portEntry.Text; }
			set
			{
				// Convert.ToInt32 throws on non-numeric text; the parsed value becomes the
				// fallback used by OnHostAddressEntryChanged.
				initPort = Convert.ToInt32(value);

				if (portEntry == null)
				{
					portLabel.Text = value;
				}
				else
				{
					portEntry.Text = value;
				}
			}
		}

		public bool ProxySsViaAs
		{
			get { return ProxySSChk.Active; }
			set { ProxySSChk.Active = value; }
		}

		/// <summary>
		/// Setting Active raises Toggled, so useSPAuthentication_Clicked also runs and clears the
		/// username and password when SP credentials are chosen.
		/// </summary>
		public bool UseSPCredentials
		{
			get
			{
				return useSPAuthentication == null ? false : useSPAuthentication.Active;
			}
			set
			{
				if (useSPAuthentication != null)
				{
					if (value)
						useSPAuthentication.Active = true;
					else
						useOwnAuthentication.Active = true;
					passwordEntry.Sensitive = !useSPAuthentication.Active;
					usernameEntry.Sensitive = !useSPAuthentication.Active;
					lblUserName.Sensitive = !useSPAuthentication.Active;
					lblPassword.Sensitive = !useSPAuthentication.Active;
				}
				// The one-time-password widgets are enabled only while SP credentials are in use.
				if (createKey != null)
				{
					lblOTPassword.Sensitive = useSPAuthentication.Active;
					createKey.Sensitive = useSPAuthentication.Active;
				}
			}
		}



		public string Username
		{
			get
			{
				return usernameEntry == null ? null : usernameEntry.Text;
			}
			set
			{
				if (usernameEntry != null)
				{
					usernameEntry.Text = value;
				}
			}
		}


		public string Password
		{
			get
			{
				return pass;
			}
			// The handler is detached while the padded text is written, so pass and validation are
			// not touched; "abc" is shown as "abc" plus 17 spaces with padded true, and a value of
			// 20 or more characters is shown as is with padded false.
			set
			{
				pass = value;

				if (pass != null && passwordEntry != null)
				{
					passwordEntry.Changed -= passwordChangedHandler;
					passwordEntry.Text = value.PadRight(padTotal);
					padded = value.Length < padTotal;
					passwordEntry.Changed += passwordChangedHandler;
				}
			}
		}

		public bool SavePassword
		{
			get { return savePasswordChk.Active; }
			set { savePasswordChk.Active = value; }

		}

		public bool ConnectAfterClose
		{
			get { return connectAfterClose; }
		}
		#endregion

		#region IWindowLayout member functions

		public string GetWindowID()
		{
			return Title;
		}
		#endregion

		/// <summary>
		/// Example: after the setter shows "abc" plus 17 spaces, deleting one space leaves padded
		/// true and pass "abc". Any edit then revalidates the buttons.
		/// </summary>
		private void passwordEntry_Changed()
		{
			if (passwordEntry != null)
			{
				// While the entry still holds the setter's padded text, pass takes it without the
				// trailing spaces; once the entry has been emptied, the text is taken as typed.
				if (passwordEntry.Text.Length == 0)
					padded = false;
				this.pass = padded ? passwordEntry.Text.TrimEnd(' ') : passwordEntry.Text;
				ValidateEntriesWithUserName();
			}
		}

		/// <summary>
		/// Both radio buttons raise Toggled on each switch; only the newly active one gets past
		/// this check, so the work runs once.
		/// </summary>
		private void useSPAuthentication_Clicked(Object sender, EventArgs e)
		{
			if (!((RadioButton)sender).Active)
				return; // Ignore the deactivation signal

			passwordEntry.Sensitive = !useSPAuthentication.Active;
			if (useSPAuthentication.Active)
			{
				// Clearing these entries raises their Changed handlers, so pass becomes empty and
				// validation reruns.
				passwordEntry.Text = string.Empty;
				usernameEntry.Text = string.Empty;
			}
			usernameEntry.Sensitive = !useSPAuthentication.Active;
			lblUserName.Sensitive = !useSPAuthentication.Active;
			lblPassword.Sensitive = !useSPAuthentication.Active;

			if (createKey != null)
			{
				lblOTPassword.Sensitive = useSPAuthentication.Active;
				createKey.Sensitive = useSPAuthentication.Active;
			}

			// Choosing SP credentials validates host plus one-time password; choosing own
			// credentials validates host, username and password.
			if (((RadioButton)sender).Name == "useSPAuthentication")
			{
				ValidateEntriesWithOtp();
			}
			else if (((RadioButton)sender).Name == "useOwnAuthentication")
			{
				ValidateEntriesWithUserName();
			}
		}

		private void OnSaveAndConnectBtnClicked(object sender, EventArgs e)
		{
			connectAfterClose = true;
			Respond(Gtk.ResponseType.Ok);
		}

		private void OnSaveBtnClicked(object sender, EventArgs e)
		{
			connectAfterClose = false;
			Respond(Gtk.ResponseType.Ok);
		}

		/// <summary>
		/// Writing the filtered text raises Changed again, but the second pass finds nothing to
		/// remove, so the recursion stops.
		/// </summary>
		private void OnNameEntryChanged(object sender, EventArgs e)
		{
			var newText = FilterChars(nameEntry.Text);
			if (newText != nameEntry.Text)
			{
				// Removes the < > and & chars
				nameEntry.Text = newText;
			}
		}

		private void OnCancelBtnClicked(object sender, System.EventArgs e)
		{
			connectAfterClose = false;
			Respond(Gtk.ResponseType.Cancel);
		}

		/// <summary>
		/// Removes the characters &lt; &gt; &amp; ' and ", so "a&lt;b&gt;&amp;'c" becomes "abc".
		/// </summary>
		private string FilterChars(string s)
		{
			s = s.Replace("<", "");
			s = s.Replace(">", "");
			s = s.Replace("&", "");
			s = s.Replace("'", "");
			s = s.Replace("\"", "");

			return s;
		}

		private void OnHostAddressEntryChanged(object sender, EventArgs e)
		{
			string newText = FilterChars(hostAddress.Text);

			// removes the <>'&" chars
			if (newText != hostAddress.Text)
			{
				hostAddress.Text = newText;
			}

			// With exactly one colon the port part is copied to the port widgets: "srv:9000" gives
			// 9000, and "srv:" gives initPort.
			string[] ip_args = newText.Split(':');
			if (ip_args.Length == 2)
			{
				if (!int.TryParse(ip_args[1], out int port))
				{
					port = initPort;
				}

				if (portLabel != null)
				{
					portLabel.Text = port.ToString();
				}

				if (portEntry != null)
				{
					portEntry.Text = port.ToString();
				}
			}
			ip = hostAddress.Text;
			if (saveAndConnectBtn != null)
			{
				// Save & Connect is turned off here and turned back on only by
				// ValidateEntriesWithUserName.
				saveAndConnectBtn.Sensitive = false;

			}

			if (usernameEntry != null && usernameEntry.Sensitive)
				ValidateEntriesWithUserName();

			// When a one-time-password row exists, username validation runs again after the OTP
			// check, so its result wins where the username is editable; with neither row, Save
			// needs only a non-blank host.
			if (createKey != null)
			{
				ValidateEntriesWithOtp();
				if (usernameEntry != null && usernameEntry.Sensitive) // some places the username is locked
					ValidateEntriesWithUserName();
			}
			else if (usernameEntry == null)
			{
				saveBtn.Sensitive = !string.IsNullOrWhiteSpace(hostAddress.Text);
			}

		}

		/// <summary>
		/// Needs a non-blank host and one-time password; it sets only Save and leaves Save &amp;
		/// Connect as it is.
		/// </summary>
		private void ValidateEntriesWithOtp()
		{
			if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(createKey.Text))
				saveBtn.Sensitive = false;
			else
				saveBtn.Sensitive = true;

		}

		/// <summary>
		/// Without Save &amp; Connect, Save needs a host and either a username or a locked
		/// username. With Save &amp; Connect, both buttons need a host and a username. After that,
		/// an enabled password entry must hold non-blank text for Save, while Save &amp; Connect is
		/// unaffected.
		/// </summary>
		private void ValidateEntriesWithUserName()
		{
			if (usernameEntry == null)
				return;
			if (saveAndConnectBtn == null) // in cloud mode sometimes saveAndConnectBtn is not created
			{
				if (!string.IsNullOrWhiteSpace(ip)
						&& (!string.IsNullOrWhiteSpace(usernameEntry.Text) || !usernameEntry.Sensitive))
				{
					saveBtn.Sensitive = true;
				}
				else
				{
					saveBtn.Sensitive = false;
					return;
				}
			}
			else
			{
				if (!string.IsNullOrWhiteSpace(ip) && !string.IsNullOrWhiteSpace(usernameEntry.Text))
				{
					saveAndConnectBtn.Sensitive = true;
					saveBtn.Sensitive = true;
				}
				else
				{
					saveAndConnectBtn.Sensitive = false;
					saveBtn.Sensitive = false;
					return;
				}
			}

			if (passwordEntry != null && passwordEntry.Sensitive)
			{
				saveBtn.Sensitive = !string.IsNullOrWhiteSpace(passwordEntry.Text);
			}

		}

		/// <summary>
		/// Rejects a single typed character that is not a digit or '.', or any text whose number
		/// exceeds 65535; for example, typing "6" after "6553" is removed. A multi-character insert
		/// is checked only against the limit, and text that does not parse counts as 0.
		/// </summary>
		private void portEntry_TextInserted(object o, TextInsertedArgs args)
		{
			// prevent cyclic calls: tb modified while in TextInserted event 
			var TxtIns = new TextInsertedHandler(portEntry_TextInserted);
			portEntry.TextInserted -= TxtIns;
			try
			{
				var num = 0;
				int.TryParse(portEntry.Text, out num);
				if ((args.Length == 1 && "1234567890.".IndexOf(args.Text) == -1) || num > 65535)
				{
					portEntry.Text = portEntry.Text.Remove(args.Position - 1, 1);
					portEntry.Position = portEntry.Position - 1;
				}
			}
			finally
			{
				portEntry.TextInserted += TxtIns;
			}
		}

	}
}
