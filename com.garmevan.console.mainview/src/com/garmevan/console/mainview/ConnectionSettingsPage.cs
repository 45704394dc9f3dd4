/*
 * Builds the connection options page from a proxy frame, a login-browser frame and a reconnect
 * check box, all filled from AppSettings.Instance at construction. The proxy frame offers three
 * mutually exclusive modes plus a manual-proxy table. Handlers keep the manual table and the
 * credential fields enabled only while their radio button or check box is on. SaveProperties
 * checks the manual proxy entries and returns false after one warning for the first problem; it
 * writes nothing back to AppSettings.
 */
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.mainview
{
    public class ConnectionSettingsPage : PropertiesPage
    {
        /// <summary>
        /// Kept as fields so OnProxyAuthenticateToggled can grey them out together with their
        /// entries.
        /// </summary>
        private readonly Label lblProxyPass;
        private readonly Label lblProxyUser;

        public CheckButton chkAuthenticate;
        public CheckButton chkBypassLocal;
        public Entry edtHost;
        public Entry edtProxyPass;
        public Entry edtProxyUser;
        public Table manualProxyTable;
        public RadioButton rbAutoConn;
        public RadioButton rbDirectConn;
        public RadioButton rbManualConn;
        public SpinButton spinPort;

        public RadioButton rbLoginBrowserSystemDefault;
        public RadioButton rbLoginBrowserEdge;
        public RadioButton rbLoginBrowserEdgeInPrivate;
        public RadioButton rbLoginBrowserChrome;
        public RadioButton rbLoginBrowserChromeIncognito;
        public CheckButton chkReconnectOnStartUp;

        public ConnectionSettingsPage() : this(false, 5) { }

        public ConnectionSettingsPage(bool homogeneous, int spacing) : base(homogeneous, spacing)
        {
            VBox box = new VBox(false, 0);

            HBox hbox = new HBox(false, 0);
            hbox.PackStart(box, true, true, 0);

            VBox vbox = new VBox(false, 0)
                {
                    BorderWidth = 10,
                    Spacing = 5
                };

            rbDirectConn = new RadioButton(@"Direct connection to the internet");
            rbDirectConn.Toggled += OnProxyRadioToggled;
            // Passing rbDirectConn puts this button in the same group, so only one of the three
            // modes can be active; all three share OnProxyRadioToggled.
            rbAutoConn = new RadioButton(rbDirectConn, @"Use Internet Explorer settings");
            rbAutoConn.Toggled += OnProxyRadioToggled;
            rbManualConn = new RadioButton(rbDirectConn, @"Manual proxy configuration:");
            rbManualConn.Toggled += OnProxyRadioToggled;

            vbox.PackStart(rbDirectConn, false, false, 0);
            vbox.PackStart(rbAutoConn, false, false, 0);
            vbox.PackStart(rbManualConn, false, false, 0);

            // Six rows and two columns hold host, port, user and password as label plus input,
            // while the two check boxes span both columns in rows 2 and 3.
            manualProxyTable = new Table(6, 2, false)
                {
                    BorderWidth = 5,
                    RowSpacing = 5,
                    ColumnSpacing = 5
                };
            edtHost = new Entry();
            Label lblHost = new Label(@"Host:")
                {
                    Xalign = 1f,
                    Yalign = 0f
                };
            manualProxyTable.Attach(lblHost, 0, 1, 0, 1, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            manualProxyTable.Attach(edtHost, 1, 2, 0, 1);
            // Allows ports 1 to 65534 in steps of 1.
            spinPort = new SpinButton(1, 65534, 1);
            Label lblPort = new Label(@"Port:")
                {
                    Xalign = 1f,
                    Yalign = 0f
                }; //NON-NLS
            manualProxyTable.Attach(lblPort, 0, 1, 1, 2, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            manualProxyTable.Attach(spinPort, 1, 2, 1, 2);

            chkBypassLocal = new CheckButton(@"Bypass proxy server for local addresses"); //NON-NLS
            manualProxyTable.Attach(chkBypassLocal, 0, 2, 2, 3);

            chkAuthenticate = new CheckButton(@"Proxy server requires authentication:"); //NON-NLS
            // ReSharper disable once ConvertClosureToMethodGroup
            chkAuthenticate.Toggled += delegate { OnProxyAuthenticateToggled(null, null); };
            manualProxyTable.Attach(chkAuthenticate, 0, 2, 3, 4);

            edtProxyUser = new Entry();
            lblProxyUser = new Label(@"Username:")
                {
                    Xalign = 1f,
                    Yalign = 0f
                }; //NON-NLS
            manualProxyTable.Attach(lblProxyUser, 0, 1, 4, 5, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            manualProxyTable.Attach(edtProxyUser, 1, 2, 4, 5);

            edtProxyPass = new Entry { Visibility = false };
            lblProxyPass = new Label(@"Password:")
                {
                    Xalign = 1f,
                    Yalign = 0f
                }; //NON-NLS
            manualProxyTable.Attach(lblProxyPass, 0, 1, 5, 6, AttachOptions.Fill, AttachOptions.Expand, 0, 0);
            manualProxyTable.Attach(edtProxyPass, 1, 2, 5, 6);

            // Sets the starting enabled state of the credential fields. Loading the saved values
            // below raises Toggled only when chkAuthenticate actually changes, so with no stored
            // username this call is the one that disables them.
            OnProxyAuthenticateToggled(this, null);

            HBox hboxMPTable = new HBox(false, 0);
            hboxMPTable.PackStart(manualProxyTable, false, false, 0);

            // Indents the manual table by 30 pixels so it sits under its radio button.
            Alignment alignMPTable = new Alignment(0f, 0f, 0f, 1f)
                {
                    LeftPadding = 30
                };
            alignMPTable.Add(hboxMPTable);

            vbox.PackStart(alignMPTable, false, false, 0);

            Frame frame = new Frame(@" Proxy Configuration ")
                {
                    BorderWidth = 5
                };
            frame.Add(vbox);
            box.PackStart(frame);

            PackStart(hbox);

            // values...
            switch( AppSettings.Instance.proxyType )
            {
                case ProxyType.Direct:
                    rbDirectConn.Active = true;
                    break;

                case ProxyType.Auto:
                    rbAutoConn.Active = true;
                    break;

                case ProxyType.Manual:
                    rbManualConn.Active = true;
                    break;
            }
            chkBypassLocal.Active = AppSettings.Instance.proxyByPassLocal;
            // Authentication shows as on exactly when a username is stored.
            chkAuthenticate.Active = !string.IsNullOrEmpty(AppSettings.Instance.proxyUsername);
            edtHost.Text = AppSettings.Instance.proxyHost;
            // A stored port of 0 is shown as 8080.
            spinPort.Value = AppSettings.Instance.proxyPort == 0 ? 8080 : AppSettings.Instance.proxyPort;
            edtProxyUser.Text = AppSettings.Instance.proxyUsername;
            edtProxyPass.Text = AppSettings.Instance.proxyPassword;
            // Set directly because activating an already-active radio button raises no Toggled
            // event, so the handler alone could leave the table in the wrong state.
            manualProxyTable.Sensitive = rbManualConn.Active;

            VBox loginBox = new VBox(false, 0);

            HBox hbox2 = new HBox(false, 0);
            hbox2.PackStart(loginBox, true, true, 0);

            VBox loginBrowserVBox = new VBox(false, 0)
            {
                BorderWidth = 10,
                Spacing = 5
            };

            rbLoginBrowserSystemDefault = new RadioButton(@"System Default");
            // These buttons join rbLoginBrowserSystemDefault's group and have no Toggled handler
            // attached here.
            rbLoginBrowserEdge = new RadioButton(rbLoginBrowserSystemDefault, @"Edge");
            rbLoginBrowserEdgeInPrivate = new RadioButton(rbLoginBrowserSystemDefault, @"Edge In-Private");
            rbLoginBrowserChrome = new RadioButton(rbLoginBrowserSystemDefault, @"Chrome");
            rbLoginBrowserChromeIncognito = new RadioButton(rbLoginBrowserSystemDefault, @"Chrome Incognito");

            loginBrowserVBox.PackStart(rbLoginBrowserSystemDefault, false, false, 0);
            loginBrowserVBox.PackStart(rbLoginBrowserEdge, false, false, 0);
            loginBrowserVBox.PackStart(rbLoginBrowserEdgeInPrivate, false, false, 0);
            loginBrowserVBox.PackStart(rbLoginBrowserChrome, false, false, 0);
            loginBrowserVBox.PackStart(rbLoginBrowserChromeIncognito, false, false, 0);

            Frame loginFrame = new Frame(@" Login Browser ")
            {
                BorderWidth = 5
            };
            loginFrame.Add(loginBrowserVBox);
            loginBox.PackStart(loginFrame);

            PackStart(hbox2);

            switch( AppSettings.Instance.loginBrowser )
            {
                case LoginBrowser.SystemDefault:
                    rbLoginBrowserSystemDefault.Active = true;
                    break;

                case LoginBrowser.Edge:
                    rbLoginBrowserEdge.Active = true;
                    break;

                case LoginBrowser.EdgePrivate:
                    rbLoginBrowserEdgeInPrivate.Active = true;
                    break;

                case LoginBrowser.Chrome:
                    rbLoginBrowserChrome.Active = true;
                    break;

                case LoginBrowser.ChromeIncognito:
                    rbLoginBrowserChromeIncognito.Active = true;
                    break;

                // An unknown loginBrowser value throws, so neither this page nor the dialog that
                // creates it can be constructed.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }

            chkReconnectOnStartUp = new CheckButton(@"Reconnect to last SP on start-up");
            chkReconnectOnStartUp.Active = AppSettings.Instance.reconnectOnStartUp;
            PackStart(chkReconnectOnStartUp);
        }

        private void OnProxyAuthenticateToggled(object sender, System.EventArgs e)
        {
            bool enabled = chkAuthenticate.Active;
            lblProxyUser.Sensitive = enabled;
            edtProxyUser.Sensitive = enabled;
            lblProxyPass.Sensitive = enabled;
            edtProxyPass.Sensitive = enabled;
        }

        private void OnProxyRadioToggled(object sender, System.EventArgs e) { manualProxyTable.Sensitive = rbManualConn.Active; }

        /// <summary>
        /// Checks run only in manual mode and stop at the first failure. The order is an empty
        /// host, a host with a space, then, when authentication is on, an empty username or
        /// password, and a username with a space; the password may contain spaces. Example: host
        /// 'proxy local' shows the ProxyHostHasSpaces warning and returns false.
        /// </summary>
        public bool SaveProperties()
        {
            // First check for valid settings
            if( rbManualConn.Active )
            {
                if( string.IsNullOrEmpty(edtHost.Text) )
                {
                    // The page's toplevel window is cast to Window to act as parent of the
                    // warning.
                    DialogUtils.ShowWarningDialog(( Window ) Toplevel, string.Format(@_("ProxyHostEmpty")));
                    return false;
                }
                if( edtHost.Text.Contains(@" ") )
                {
                    DialogUtils.ShowWarningDialog(( Window ) Toplevel, string.Format(@_("ProxyHostHasSpaces")));
                    return false;
                }
                if( chkAuthenticate.Active )
                {
                    if( string.IsNullOrEmpty(edtProxyUser.Text)
                        || string.IsNullOrEmpty(edtProxyPass.Text) )
                    {
                        DialogUtils.ShowWarningDialog(( Window ) Toplevel, string.Format(@_("ProxyAuthEmpty")));
                        return false;
                    }
                    if( edtProxyUser.Text.Contains(@" ") )
                    {
                        DialogUtils.ShowWarningDialog(( Window ) Toplevel, string.Format(@_("ProxyAuthHasSpaces")));
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
