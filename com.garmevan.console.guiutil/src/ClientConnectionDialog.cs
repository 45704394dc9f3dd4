/*
 * Builds a modal connection dialog that collects a client host, a port, a choice of credentials
 * and a remember-settings flag, and answers Ok or Cancel from its two action buttons. Host text is
 * filtered as it is typed. A trailing ":port" in the host is copied into the port entry, and the
 * Ok button stays disabled until a host remains. The two radio buttons share one handler, which
 * enables the username and password fields only when own credentials are chosen. Callers read the
 * results through the properties after the dialog responds. Password returns the stored string,
 * not the entry's padded text.
 */
using System;
using System.Collections.Generic;
using Gtk;
using Gdk;
using com.garmevan.console.common;
using Window = Gtk.Window;


namespace com.garmevan.console.guiutil
{
	public class ClientConnectionDialog : SaveLayoutDialog, IWindowLayout
	{
		/// <summary>
		/// Width that the Password setter pads a password to, so a shorter value still fills 20
		/// masked characters in the entry.
		/// </summary>
		protected const int padTotal = 20;
		
		protected EventHandler entryChanged;
		/// <summary>
		/// Fallback port for OnIPEntryChanged when the text after a colon is not a number; it is
		/// set to 8443 here and updated by the Port setter.
		/// </summary>
		protected int initPort;
		protected Entry ip;
		protected Label lblPassword;
		protected Label  lblUserName;
		protected Label lblOTPassword;
		/// <summary>
		/// Password as last set or edited. passwordEntry can hold extra trailing spaces, so
		/// Password returns this field rather than the entry text.
		/// </summary>
		protected string pass;
		protected int passLength;
		/// <summary>
		/// True while the entry holds text padded by the Password setter; it tells
		/// passwordEntry_Changed to strip trailing spaces.
		/// </summary>
		protected bool padded;
		protected Entry passwordEntry;
		protected Entry portEntry;
		protected Entry createKey;
		protected Label portLabel;
		protected Button saveAndConnectBtn;
		protected Button saveBtn;
		protected CheckButton saveSettingsChk;
		public Entry usernameEntry;
		protected RadioButton useSPAuthentication;
		RadioButton useOwnAuthentication;
		public CheckButton useSPProxy;

		public ClientConnectionDialog (string title, Window owner, bool beta)
			: base (title, owner)
		{
	
			entryChanged = new EventHandler (OnIPEntryChanged);
			
			saveBtn = new Button (Stock.Ok);
			saveBtn.Clicked += OnSaveBtnClicked;
			// Starts disabled; OnIPEntryChanged enables it once the host entry yields a non-empty
			// host.
			saveBtn.Sensitive = false;
			saveBtn.CanDefault = true;
			// The entries below set ActivatesDefault, so pressing Enter in any of them triggers
			// this button once it is enabled.
			Default = saveBtn;
			ActionArea.PackStart (saveBtn);

			Button cancelBtn = new Button (Stock.Cancel);
			cancelBtn.Clicked += OnCancelBtnClicked;
			ActionArea.PackStart (cancelBtn);

			Label conLabel = new Label ("Connection");
			conLabel.Markup = "<b>Connection </b>";
			conLabel.UseMarkup = true;
			conLabel.SetAlignment (0f, 0f);
			Alignment addressAlignment = new Alignment (0f, 0f, 0f, 1f){LeftPadding = 5, TopPadding = 10};
			addressAlignment.Add (conLabel);
			VBox.PackStart (addressAlignment, true, true, 0);
			
			// Table rows are addressed by these two counters, which advance together so each label
			// and entry pair takes the next row.
			uint top = 1;
			uint bottom = 2;
			Table connectionDetailsTable = new Table (2, 2, false) {
				RowSpacing = 5,
					ColumnSpacing = 5,
					BorderWidth = 5
			};
			Alignment connectionDetailsTableAlignment = new Alignment (0f, 0f, 0f, 1f){LeftPadding = 7, BottomPadding = 5};
			connectionDetailsTableAlignment.Add (connectionDetailsTable);
			VBox.PackStart (connectionDetailsTableAlignment, true, true, 0);

			Label clientLabel = new Label ("Client Address:"); 
			clientLabel.SetAlignment (1f, 0.5f);
			connectionDetailsTable.Attach (clientLabel, 0, 1, top, bottom);
			ip = new Entry {
				ActivatesDefault = true
			};

			ip.Changed += entryChanged;
			connectionDetailsTable.Attach (ip, 1, 2, top, bottom);
			clientLabel.MnemonicWidget = ip;
			FocusChild = ip;	// set focus to this control

			top++;
			bottom++;
		
				
			// This is a local label, separate from the portLabel field, which this constructor
			// leaves unassigned; the Port accessors and OnIPEntryChanged use portEntry whenever it
			// exists.
			Label portLabel = new Label("_Port:");
			portLabel.SetAlignment(1f, 0.5f);
			connectionDetailsTable.Attach(portLabel, 0, 1, top, bottom);

			portEntry = new Entry {ActivatesDefault = true, Text = "8443"};
			// Every insertion passes through portEntry_TextInserted, which rejects single
			// non-numeric characters and values above 65535.
			portEntry.TextInserted += new TextInsertedHandler (portEntry_TextInserted);
			
			connectionDetailsTable.Attach(portEntry, 1, 2, top, bottom);
			portLabel.MnemonicWidget = portEntry;
			this.initPort = 8443;

			useSPProxy = new CheckButton ("Use Storage Platform as a proxy");


			Label credLabel = new Label ("Credentials");
			credLabel.Markup = "<b>Credentials </b>";
			credLabel.UseMarkup = true;
			credLabel.SetAlignment (0f, 0f);
			Alignment credLabelAlignment = new Alignment (0f, 0f, 0f, 1f){LeftPadding = 5, TopPadding = 15, BottomPadding = 5};
			credLabelAlignment.Add (credLabel);
			VBox.PackStart (credLabelAlignment, true, true, 0);

			useSPAuthentication = new RadioButton ("Use Storage Platform credentials");
			useSPAuthentication.Clicked += useSPAuthentication_Clicked;
			
			Alignment useSPAuthenticationAlignment = new Alignment (0f, 0f, 0f, 1f){LeftPadding = 10, BottomPadding = 5};
			useSPAuthenticationAlignment.Add (useSPAuthentication);
			VBox.PackStart (useSPAuthenticationAlignment, true, true, 0);

			// Joins useSPAuthentication's group, so only one of the two buttons is active at a
			// time. GTK makes the group's first button active initially, which matches the
			// disabled username field below.
			useOwnAuthentication = new RadioButton (useSPAuthentication, "Use these credentials");
			useOwnAuthentication.Clicked += useSPAuthentication_Clicked;
			Alignment useOwnAuthenticationAlignment = new Alignment (0f, 0f, 0f, 1f){LeftPadding = 10, BottomPadding = 0};
			useOwnAuthenticationAlignment.Add (useOwnAuthentication);
			VBox.PackStart (useOwnAuthenticationAlignment, true, true, 0);

			top = 1;
			bottom = 2;
			Table credentialsTable = new Table (2, 2, false) {
				RowSpacing = 5,
					ColumnSpacing = 5,
					BorderWidth = 5
			};
			Alignment credentialsTableAlignment = new Alignment (0f, 0f, 0f, 1f){LeftPadding = 25, BottomPadding = 0};
			credentialsTableAlignment.Add (credentialsTable);
			VBox.PackStart (credentialsTableAlignment, true, true, 0);

			lblUserName = new Label ("_Username:");
			lblUserName.SetAlignment (1f, 0.5f);
			credentialsTable.Attach (lblUserName, 0, 1, top, bottom);

			usernameEntry = new Entry {ActivatesDefault = true};
			// Disabled at start because useSPAuthentication is the initial choice;
			// useSPAuthentication_Clicked and UseSPCredentials toggle it.
			usernameEntry.Sensitive = false;
			usernameEntry.Text = "admin";
			credentialsTable.Attach (usernameEntry, 1, 2, top, bottom);
			lblUserName.MnemonicWidget = usernameEntry;

			top++;
			bottom++;

			lblPassword = new Label ("_Password:");
			lblPassword.SetAlignment (1f, 0.5f);
			credentialsTable.Attach (lblPassword, 0, 1, top, bottom);

			passwordEntry = new Entry ();
			passwordEntry.Changed += new EventHandler (passwordEntry_Changed);
			passwordEntry.ActivatesDefault = true;
			passwordEntry.Visibility = false;
			credentialsTable.Attach (passwordEntry, 1, 2, top, bottom);
			lblPassword.MnemonicWidget = passwordEntry;

			VBox.PackStart (credentialsTable, true, true, 0);

			Label settLabel = new Label ("Settings");
			settLabel.Markup = "<b>Settings </b>";
			settLabel.UseMarkup = true;
			Alignment settLabelAlignment = new Alignment (0f, 0f, 0f, 1f){LeftPadding = 5, TopPadding = 15, BottomPadding = 5};
			settLabelAlignment.Add (settLabel);
			VBox.PackStart (settLabelAlignment, false, false, 0);

			saveSettingsChk = new CheckButton ("Remember these settings");
			Alignment saveSettingsChkAlignment = new Alignment (0f, 0f, 0f, 1f){LeftPadding = 10, BottomPadding = 5};
			saveSettingsChkAlignment.Add (saveSettingsChk);
			VBox.PackStart (saveSettingsChkAlignment, true, true, 0);

			TypeHint = WindowTypeHint.Menu;
			
			DefaultResponse = ResponseType.Ok;
		}

		/// <summary>
		/// Returns the host entry text without a numeric port suffix. "srv:9000" gives "srv", while
		/// "srv:abc", or text with two colons, is returned unchanged.
		/// </summary>
		public string Ip {
			get { 
				string ip = this.ip.Text;
				string[] splitString = ip.Split(':');
				if(splitString.Length == 2) {
					int port;
					if(Int32.TryParse(splitString[1], out port))
						ip = splitString[0];
				}
				return ip;
			}
			// A non-empty host moves focus to the username entry.
			set { 
				this.ip.Text = value; 
				if(this.ip.Text != String.Empty)
					if(this.usernameEntry != null)
						this.FocusChild = this.usernameEntry;

			}
		}

		/// <summary>
		/// Reads and writes the port entry text. The setter also stores the number in initPort, so
		/// Convert.ToInt32 throws FormatException for non-numeric text, while null gives 0.
		/// </summary>
		public string Port {
			get {
				if(portEntry != null)
					return portEntry.Text; 
				else
					return portLabel.Text;
			}
			set { 
				initPort = Convert.ToInt32 (value);
				if(portEntry != null)
					portEntry.Text = value; 
				else
					portLabel.Text = value;
			}
		}

		/// <summary>
		/// The getter reports whether useSPAuthentication is active. The setter activates the
		/// matching radio button, then enables the username and password entries and their labels
		/// only when own credentials are chosen, mirroring useSPAuthentication_Clicked.
		/// </summary>
		public bool UseSPCredentials
		{
			get { if(useSPAuthentication != null )
					return useSPAuthentication.Active; 
				else
					return false;
			}
			set { 
				
				if(useSPAuthentication != null )
				{
					if (value == true)
						useSPAuthentication.Active = true;
					else
						useOwnAuthentication.Active = true;
				    this.passwordEntry.Sensitive = !useSPAuthentication.Active;				
					this.usernameEntry.Sensitive = !useSPAuthentication.Active;
					this.lblUserName.Sensitive =  !useSPAuthentication.Active;
					this.lblPassword.Sensitive =  !useSPAuthentication.Active;
				}
				
				// createKey and lblOTPassword are not created in this class. This step acts only
				// once they have been assigned, and it enables them only when useSPAuthentication
				// is active.
				if(createKey != null)
				{
					lblOTPassword.Sensitive = useSPAuthentication.Active;
					createKey.Sensitive = useSPAuthentication.Active;
				}
			}
		}
		public string Username {
			get { 
				if(usernameEntry != null)
					return usernameEntry.Text;
				else
					return null;
			}
			set { 
				if(usernameEntry != null)
					this.usernameEntry.Text = value; 
			}
		}
		public string Password {
			get { return pass; }
			// Stores the value in pass and shows it in the entry right-padded with spaces to
			// padTotal. For "abc", passLength becomes 3, padded is set, and the entry gets "abc"
			// plus 17 spaces. A value of 20 or more characters is shown as it is, with padded
			// false. A null value only clears pass.
			set {
				this.pass = value;
				if (this.pass != null && passwordEntry != null  )
				{
					passLength = value.Length;
					padded = value.Length < padTotal;
					// The Changed handler is detached while the padded text is written; otherwise
					// it would recompute pass and padded from the entry text while that text is
					// being replaced.
					passwordEntry.Changed -= new EventHandler (passwordEntry_Changed);
					passwordEntry.Text = value.PadRight (padTotal);
					passwordEntry.Changed += new EventHandler (passwordEntry_Changed);
				}
			}
		}
		
		/// <summary>
		/// Backed by the remember-settings check box, which covers all the settings, not only the
		/// password.
		/// </summary>
		public bool SavePassword {
			get { return saveSettingsChk.Active; }
			set { saveSettingsChk.Active = value; }
		}
		
		/// <summary>
		/// Identifies the window by its title, so dialogs with the same title share one identifier.
		/// </summary>
		public string GetWindowID ()
		{
			return Title;
			
		}
		
		/// <summary>
		/// While the entry still holds the Password setter's padded text, an edit copies it into
		/// pass without the trailing spaces; once the entry has been emptied, the text is taken as
		/// typed.
		/// </summary>
		void passwordEntry_Changed (object sender, EventArgs e)
		{
			if (passwordEntry != null) {
				if (passwordEntry.Text.Length == 0)
					padded = false;
				this.pass = padded ? passwordEntry.Text.TrimEnd (' ') : passwordEntry.Text;
			}
		}
		
		/// <summary>
		/// Shared by both radio buttons. Choosing useSPAuthentication empties both entries;
		/// emptying the password also resets padded and pass through passwordEntry_Changed. It then
		/// disables the fields and their labels. Choosing own credentials re-enables them without
		/// restoring their text.
		/// </summary>
		void useSPAuthentication_Clicked (object sender, EventArgs e)
		{

			this.passwordEntry.Sensitive = !useSPAuthentication.Active;
			if (useSPAuthentication.Active == true)
			{
				this.passwordEntry.Text = String.Empty;
				this.usernameEntry.Text = String.Empty;
			}
			this.usernameEntry.Sensitive = !useSPAuthentication.Active;
			this.lblUserName.Sensitive =  !useSPAuthentication.Active;
			this.lblPassword.Sensitive =  !useSPAuthentication.Active;
			
			if(createKey != null)
			{
				lblOTPassword.Sensitive = useSPAuthentication.Active;
				createKey.Sensitive = useSPAuthentication.Active;
			}
		}

		void OnSaveBtnClicked(object sender, EventArgs e)
		{
			Respond (ResponseType.Ok);
		}
		void OnCancelBtnClicked(object sender, EventArgs e)
		{
			Respond (ResponseType.Cancel);
		}

		/// <summary>
		/// Strips the five characters &lt;, &gt;, &amp;, ' and " from the host text; for example,
		/// "a&lt;b&gt;&amp;c" becomes "abc".
		/// </summary>
		string FilterChars (string s)
		{
			s = s.Replace ("<", "");
			s = s.Replace (">", "");
			s = s.Replace ("&", "");
			s = s.Replace ("'", "");
			s = s.Replace ("\"", "");
			return s;
		}

		void OnIPEntryChanged (object sender, EventArgs e)
		{
			string newHost = FilterChars (ip.Text);
			// Writing the filtered text back raises Changed again, so this handler runs on the
			// cleaned text before the outer call continues.
			if (newHost != ip.Text) {
				ip.Text = newHost;
			}

			// A single colon splits off a port. "srv:9000" writes 9000 to the port entry and
			// leaves the host "srv", while "srv:" or "srv:x" falls back to initPort. Text with
			// more colons is kept whole as the host.
			string[] splitString = newHost.Split (':');
			if (splitString.Length == 2) {
				int port;
				if(!Int32.TryParse(splitString[1], out port))
					port = this.initPort;

				if(portLabel != null)
					portLabel.Text = port.ToString ();
				if(portEntry != null)
					portEntry.Text = port.ToString ();

				newHost = splitString[0];
			}

			// Ok is enabled only while a host remains, so ":9000" on its own keeps it disabled.
			bool sensitive = newHost != string.Empty;
			if (this.saveAndConnectBtn != null)
				saveAndConnectBtn.Sensitive = sensitive;
			saveBtn.Sensitive = sensitive;			
		}

		/// <summary>
		/// Detaches itself while it edits the entry, because removing a character would otherwise
		/// re-enter this handler; the finally block reattaches it even if the edit throws.
		/// </summary>
		void portEntry_TextInserted (object o, TextInsertedArgs args)
		{
			TextInsertedHandler changeHandler = new TextInsertedHandler (portEntry_TextInserted);
			portEntry.TextInserted -= changeHandler;
			try {
				int port;
				// The whole text after the insertion is parsed. If parsing fails, port stays 0, so
				// only the single-character check can reject the insertion.
				Int32.TryParse (portEntry.Text, out port);
				// Removes the character before args.Position when a typed character is not a digit
				// or a dot, or when the insertion lifts the value above 65535. With "6553"
				// present, typing "6" gives 65536, so the "6" is removed. Longer insertions, such
				// as pastes, are checked only against the range.
				if ((args.Length == 1 && ("1234567890.".IndexOf (args.Text) == -1)) || port > 65535) {
					portEntry.Text = portEntry.Text.Remove (args.Position - 1, 1);
					portEntry.Position = portEntry.Position - 1;
				}
			} finally {
				portEntry.TextInserted += changeHandler;
			}
		}

		
	}
}
