/*
 * Edits the agent's connection and proxy settings: network or dial-up connection, and an HTTP or
 * SOCKS v5 proxy with host, port and an optional username and password. The constructor builds the
 * widget table first, because Initialize fills the fields created there. Initialize then loads the
 * stored values and wires the two checkboxes so that the proxy and authentication fields are
 * enabled only while their box is checked. ValidateProperties writes the on-screen state back to
 * AgentSettings and stores host and port as one "host:port" string per proxy type. The network and
 * dial-up radio buttons are neither loaded from nor saved to settings here.
 */
using Gtk;
using System;


using com.garmevan.console.guiutil;
using com.garmevan.console.backupagentsview;


namespace backupagentsview
{
    /// <summary>
    /// Summary description for ConnectionsPropertiesPage.
    /// </summary>
    public class ConnectionsPropertiesPage : PropertiesPage
    {
        private readonly AgentSettings settings;
        private Entry authPasswordTxt;
        private Entry authUsernameTxt;
        private Button dialupBtn;
        private Entry proxyHostTxt;
        private Entry proxyPortTxt;
        /// <summary>
        /// Outer two-row table; BuildTable both assigns this field and returns it.
        /// </summary>
        private Table table;
        private CheckButton useAuth;
        private RadioButton useDialupBtn;
        private RadioButton useHttpProxy;

        private RadioButton useNetworkBtn;
        private CheckButton useProxy;
        private RadioButton useSocksProxy;

        public ConnectionsPropertiesPage(AgentSettings settings)
        {
            this.settings = settings;
            // Must run before Initialize, which dereferences every widget field that BuildTable
            // creates.
            this.table = this.BuildTable();
            var hb = new HBox();
            hb.PackStart(this.table, true, true, 0);
            this.PackStart(hb, false, false, 0);
            this.Initialize();
        }
        /// <summary>
        /// Loads stored values into the widgets. The stored flags are applied in order to two
        /// buttons that share a radio group, so only one proxy type ends up active. Host, port and
        /// credentials are loaded only for that active type.
        /// </summary>
        private void Initialize()
        {
            this.useProxy.Active = this.settings.getBoolean("connection.use_proxy", false);
            this.useHttpProxy.Active = this.settings.getBoolean("connection.use_http_proxy", false);
            this.useSocksProxy.Active = this.settings.getBoolean("connection.use_socks_proxy", false);
            if (this.useHttpProxy.Active)
            {
                string temp = this.settings.getString("connection.http_proxy");
                if (temp != null)
                {
                    // The stored string is split on ':'. For name:8080 the host box gets name and
                    // the port box gets 8080. Without a colon only the host box is filled, and any
                    // part after a second colon is dropped.
                    string[] split = temp.Split(':');
                    if (split.Length > 0)
                    {
                        this.proxyHostTxt.Text = split[0];
                    }
                    if (split.Length > 1)
                    {
                        this.proxyPortTxt.Text = split[1];
                    }
                }
                // Credentials are loaded only when the HTTP auth flag is set. A missing user or
                // password becomes empty text.
                if (this.settings.getBoolean("connection.use_http_auth", false))
                {
                    this.useAuth.Active = true;
                    this.authUsernameTxt.Text = this.settings.getString("connection.http_proxy_user", string.Empty);
                    this.authPasswordTxt.Text = this.settings.getString("connection.http_proxy_pass", string.Empty);
                }
            }
            else if (this.useSocksProxy.Active)
            {
                // Same parsing as the HTTP branch, but reading the SOCKS keys.
                string temp = this.settings.getString("connection.socks_proxy");
                if (temp != null)
                {
                    string[] split = temp.Split(':');
                    if (split.Length > 0)
                    {
                        this.proxyHostTxt.Text = split[0];
                    }
                    if (split.Length > 1)
                    {
                        this.proxyPortTxt.Text = split[1];
                    }
                }
                // SOCKS credentials are loaded only when the socks5 auth flag is set.
                if (this.settings.getBoolean("connection.use_socks5_auth", false))
                {
                    this.useAuth.Active = true;
                    this.authUsernameTxt.Text = this.settings.getString("connection.socks_proxy_user", string.Empty);
                    this.authPasswordTxt.Text = this.settings.getString("connection.socks_proxy_pass", string.Empty);
                }
            }
            // Makes sure one proxy type is selected even when neither was stored, so HTTP shows as
            // the default.
            if (!this.useHttpProxy.Active && !this.useSocksProxy.Active)
            {
                this.useHttpProxy.Active = true;
            }
            // Handlers are attached after the stored values are set. The Enable calls then apply
            // the initial sensitivity directly.
            this.useProxy.Clicked += this.OnUseProxyClicked;
            this.EnableProxyComponents(this.useProxy.Active);
            this.useAuth.Clicked += this.OnUseAuthClicked;
            this.EnableProxyAuthComponents(this.useAuth.Active);
        }
        private void OnUseProxyClicked(object sender, EventArgs e)
        {
            this.EnableProxyComponents(this.useProxy.Active);
        }
        /// <summary>
        /// Turns the proxy-type buttons, the host and port boxes and the auth checkbox on or off
        /// together. The auth fields follow the auth checkbox only while proxy use is on. With
        /// proxy use off they are forced off, because useAuth.Sensitive is then false.
        /// </summary>
        private void EnableProxyComponents(bool active)
        {
            this.useHttpProxy.Sensitive = active;
            this.useSocksProxy.Sensitive = active;
            this.proxyHostTxt.Sensitive = active;
            this.proxyPortTxt.Sensitive = active;
            this.useAuth.Sensitive = active;
            if (this.useAuth.Sensitive)
            {
                this.EnableProxyAuthComponents(this.useAuth.Active);
            }
            else
            {
                this.EnableProxyAuthComponents(this.useAuth.Sensitive);
            }
        }
        private void OnUseAuthClicked(object sender, EventArgs e)
        {
            this.EnableProxyAuthComponents(this.useAuth.Active);
        }
        /// <summary>
        /// Covers only the username and password boxes; the auth checkbox itself is governed by
        /// EnableProxyComponents.
        /// </summary>
        private void EnableProxyAuthComponents(bool active)
        {
            this.authUsernameTxt.Sensitive = active;
            this.authPasswordTxt.Sensitive = active;
        }
        /// <summary>
        /// Stacks two frames in the outer table: connection type in row 0 and proxy server in row
        /// 1. Table.Attach takes the left, right, top and bottom cell edges, so 0,2,0,1 spans both
        /// columns of the first row.
        /// </summary>
        private Table BuildTable()
        {
            this.table = new Table(2, 1, false);
            this.table.BorderWidth = 5;
            this.table.ColumnSpacing = 5;
            // frame 1
            Frame fr = new Frame(" Connection Settings ");
            fr.BorderWidth = 5;
            Table frTable = new Table(3, 2, false);
            frTable.BorderWidth = 10;
            frTable.RowSpacing = 5;
            frTable.ColumnSpacing = 5;
            // add stuff to frame
            Label label;
            label = new WrapLabel("Use this section to change your connection settings. These settings were configured in the Setup Wizard during the installation process");
            frTable.Attach(label, 0, 2, 0, 1);
            this.useNetworkBtn = new RadioButton("Use network connection");
            frTable.Attach(this.useNetworkBtn, 0, 1, 1, 2);
            // Joins the network button's group, so only one connection type can be active.
            this.useDialupBtn = new RadioButton(this.useNetworkBtn, "Use dial-up connection");
            frTable.Attach(this.useDialupBtn, 0, 1, 2, 3);
            this.dialupBtn = new Button("Dial-up Settings");
            this.dialupBtn.Clicked += this.OnDialupBtnClicked;
            frTable.Attach(this.dialupBtn, 1, 2, 2, 3);
            fr.Add(frTable);
            this.table.Attach(fr, 0, 1, 0, 1);
            //
            fr = new Frame(" Proxy Server ");
            fr.BorderWidth = 5;
            // Seven rows by four columns: description, proxy checkbox, two proxy-type rows, host
            // and port, auth checkbox, then username and password.
            frTable = new Table(7, 4, false);
            frTable.BorderWidth = 10;
            frTable.RowSpacing = 5;
            frTable.ColumnSpacing = 5;
            label = new WrapLabel("If you use a proxy server for your Internet connection, you will probably have to supply the same proxy server information in the Backup Client.");
            frTable.Attach(label, 0, 4, 0, 1);
            this.useProxy = new CheckButton("Use a proxy server for your network or dial-up connection");
            frTable.Attach(this.useProxy, 0, 4, 1, 2);
            // Zero horizontal alignment plus 20 pixels of left padding indents the proxy-type
            // buttons under the proxy checkbox.
            var al = new Alignment(0.0f, 0.0f, 0.0f, 0.5f);
            al.LeftPadding = 20;
            this.useHttpProxy = new RadioButton("Use HTTP proxy");
            al.Add(this.useHttpProxy);
            frTable.Attach(al, 0, 2, 2, 3);
            al = new Alignment(0.0f, 0.0f, 0.0f, 0.5f);
            al.LeftPadding = 20;
            // Shares the HTTP button's group, so the two proxy types exclude each other.
            this.useSocksProxy = new RadioButton(this.useHttpProxy, "Use SOCKS v5 proxy");
            al.Add(this.useSocksProxy);
            frTable.Attach(al, 0, 2, 3, 4);
            label = new Label("Proxy host:");
            frTable.Attach(label, 0, 1, 4, 5);
            this.proxyHostTxt = new Entry();
            frTable.Attach(this.proxyHostTxt, 1, 2, 4, 5);
            label = new Label("  Proxy port: ");
            frTable.Attach(label, 2, 3, 4, 5);
            this.proxyPortTxt = new Entry();
            frTable.Attach(this.proxyPortTxt, 3, 4, 4, 5);
            this.useAuth = new CheckButton("Proxy server requires authentication");
            frTable.Attach(this.useAuth, 0, 2, 5, 6);
            label = new Label("Username: ");
            frTable.Attach(label, 0, 1, 6, 7);
            this.authUsernameTxt = new Entry();
            frTable.Attach(this.authUsernameTxt, 1, 2, 6, 7);
            label = new Label("  Password: ");
            frTable.Attach(label, 2, 3, 6, 7);
            this.authPasswordTxt = new Entry();
            // Hides the typed characters in the password box.
            this.authPasswordTxt.Visibility = false;
            frTable.Attach(this.authPasswordTxt, 3, 4, 6, 7);
            fr.Add(frTable);
            this.table.Attach(fr, 0, 1, 1, 2);
            //
            return this.table;
        }
        private void OnDialupBtnClicked(object sender, EventArgs e)
        {
            // Runs the dialog modally over this page's top-level window. Destroy sits in finally,
            // so the dialog is removed even if Run or the info dialog throws.
            using (DialupSettingsDialog dsd = new DialupSettingsDialog(this.Toplevel as Window))
            {
                try
                {
                    ResponseType rt = (ResponseType)dsd.Run();
                    if (rt == ResponseType.Ok)
                    {
                        DialogUtils.ShowInfoDialog(this.Toplevel as Window, @"OK clicked but still need to implement persisting of dial-up settings", false);
                    }
                }
                finally
                {
                    dsd.Destroy();
                }
            }
        }
        /// <summary>
        /// Writes only the selected proxy type's keys. It also sets the other type's use flag to
        /// false, sets use_proxy, and clears use_default_proxy. When auth is off only the auth flag
        /// is cleared, and the stored user and password stay. With proxy use off only use_proxy is
        /// written, so host, port and type survive until the box is checked again.
        /// </summary>
        public override void ValidateProperties()
        {
            if (this.useProxy.Active)
            {
                // Host and port are joined without any checks, so two empty boxes give ":".
                // Initialize splits this string on the same colon.
                string proxyServer = this.proxyHostTxt.Text + ":" + this.proxyPortTxt.Text;
                if (this.useHttpProxy.Active)
                {
                    this.settings.setString("connection.http_proxy", proxyServer);
                    this.settings.setBoolean("connection.use_http_proxy", true);
                    this.settings.setBoolean("connection.use_proxy", true);
                    this.settings.setBoolean("connection.use_socks_proxy", false);
                    this.settings.setBoolean("connection.use_default_proxy", false);
                    if (this.useAuth.Active)
                    {
                        this.settings.setBoolean("connection.use_http_auth", true);
                        this.settings.setString("connection.http_proxy_user", this.authUsernameTxt.Text);
                        this.settings.setString("connection.http_proxy_pass", this.authPasswordTxt.Text);
                    }
                    else
                    {
                        this.settings.setBoolean("connection.use_http_auth", false);
                    }
                }
                if (this.useSocksProxy.Active)
                {
                    this.settings.setString("connection.socks_proxy", proxyServer);
                    this.settings.setBoolean("connection.use_socks_proxy", true);
                    this.settings.setBoolean("connection.use_proxy", true);
                    this.settings.setBoolean("connection.use_http_proxy", false);
                    this.settings.setBoolean("connection.use_default_proxy", false);
                    if (this.useAuth.Active)
                    {
                        this.settings.setBoolean("connection.use_socks5_auth", true);
                        this.settings.setString("connection.socks_proxy_user", this.authUsernameTxt.Text);
                        this.settings.setString("connection.socks_proxy_pass", this.authPasswordTxt.Text);
                    }
                    else
                    {
                        this.settings.setBoolean("connection.use_socks5_auth", false);
                    }
                }
            }
            else
            {
                this.settings.setBoolean("connection.use_proxy", false);
            }
        }
    }
}
