/*
 * Builds the SMTP form, with host, port, SSL, authentication, username and password, and fills it
 * from a ReportsNode. Its entry fields are public so the owning SmtpPropertiesDialog can read them
 * in SaveProperties. The username and password controls are enabled only while authentication is
 * checked. The Test button checks the form and, if the form differs from the node, asks the user
 * to save first: it saves through the dialog and its SaveSmtpSettingsEvent, then runs
 * TestSmtpSettingsEvent and reports the outcome.
 */
using System;
using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview
{
    public class SmtpPropertiesPage : PropertiesPage
    {
        private readonly SmtpPropertiesDialog parent;
        private ReportsNode node;

        public Entry smtpHostTxt;

        private Label smtpPasswordLbl;

        public Entry smtpPasswordTxt;

        public Entry smtpPortTxt;

        private Table smtpTable;

        public CheckButton smtpUseSSLChk;

        public CheckButton smtpUseAuthChk;

        private Label smtpUsernameLbl;

        public Entry smtpUsernameTxt;

        public Button testButton;

        /// <summary>
        /// The node must not be null: BuildSmtpTable reads its properties for the initial entry
        /// texts, and SmtpSettingsExist is read below.
        /// </summary>
        public SmtpPropertiesPage(SmtpPropertiesDialog parent, ReportsNode node)
        {
            this.parent = parent;
            this.node = node;
            BuildSmtpTable();

            testButton = new Button(new Label(_("SmtpTestSettingsLabel")));
            testButton.Clicked += OnTestButtonClicked;
            // The initial sensitivity comes from the node; after that, the host and port change
            // handlers overwrite it.
            testButton.Sensitive = node.SmtpSettingsExist;
            var ta = new Alignment(0f, 0f, 0f, 1f);
            ta.LeftPadding = 10;
            ta.TopPadding = 0;
            ta.BottomPadding = 0;
            ta.Add(testButton);
            PackStart(ta, false, false, 0);
        }

        /// <summary>
        /// Setting a node refills every control from it, and setting null clears them. The
        /// sensitivity sync is called explicitly after both.
        /// </summary>
        public ReportsNode Info
        {
            get => node;
            set
            {
                node = value;
                if (node != null)
                {
                    smtpHostTxt.Text = node.SmtpHost;
                    smtpPortTxt.Text = node.SmtpPort;
                    smtpUsernameTxt.Text = node.Username;
                    smtpPasswordTxt.Text = node.Password;
                    smtpUseAuthChk.Active = node.Authenticate;
                    smtpUseSSLChk.Active = node.UseSSL;
                    OnUseAuthToggled(null, null);
                }
                else
                {
                    smtpHostTxt.Text = string.Empty;
                    smtpPortTxt.Text = string.Empty;
                    smtpUsernameTxt.Text = string.Empty;
                    smtpPasswordTxt.Text = string.Empty;
                    smtpUseAuthChk.Active = false;
                    smtpUseSSLChk.Active = false;
                    OnUseAuthToggled(null, null);
                }
            }
        }

        /// <summary>
        /// Runs only when authentication is checked. A username or password that is blank after
        /// trimming throws PropertyException with a fixed English message.
        /// </summary>
        public override void ValidateProperties()
        {
            if (smtpUseAuthChk.Active)
            {
                if (smtpUsernameTxt.Text.Trim().Equals(string.Empty))
                {
                    throw new PropertyException("The username is required for authentication.");
                }

                if (smtpPasswordTxt.Text.Trim().Equals(string.Empty))
                {
                    throw new PropertyException("Please enter the password twice.");
                }
            }
        }

        private void BuildSmtpTable()
        {
            // Markup replaces the plain label text with a bold heading.
            var smtpTableLbl = new Gtk.Label("SMTP Server");
            smtpTableLbl.Markup = "<b>SMTP Server </b>";
            smtpTableLbl.UseMarkup = true;
            var ala = new Alignment(0f, 0f, 0f, 1f);
            ala.LeftPadding = 10;
            ala.TopPadding = 10;
            ala.BottomPadding = 0;
            ala.Add(smtpTableLbl);
            PackStart(ala, true, true, 0);

            smtpTable = new Table(2, 2, false)
            {
                ColumnSpacing = 5,
                RowSpacing = 5,
                BorderWidth = 0
            };
            // Labels are right-aligned and vertically centred so they line up against the entries
            // in the second column.
            var lbl = new Label(_("SmtpHostLabel") + " :")
            {
                Xalign = 1f,
                Yalign = 0.5f
            };
            smtpTable.Attach(lbl, 0, 1, 0, 1);
            // The Changed handler is attached only after the entry is created with its text.
            // testButton does not exist until BuildSmtpTable returns, so this handler must not run
            // while the form is being built.
            smtpHostTxt = new Entry(node.SmtpHost);
            smtpHostTxt.Changed += OnHostChanged;
            smtpTable.Attach(smtpHostTxt, 1, 2, 0, 1);
            lbl = new Label(_("SmtpPortLabel") + " :")
            {
                Xalign = 1f,
                Yalign = 0.5f
            };
            smtpTable.Attach(lbl, 0, 1, 1, 2);
            smtpPortTxt = new Entry(node.SmtpPort);
            smtpPortTxt.Changed += OnPortChanged;
            smtpTable.Attach(smtpPortTxt, 1, 2, 1, 2);

            var sa = new Alignment(0f, 0f, 0f, 1f);
            sa.LeftPadding = 20;
            sa.RightPadding = 0;
            sa.TopPadding = 0;
            sa.Add(smtpTable);
            PackStart(sa, true, true, 0);


            smtpUseSSLChk = new CheckButton(_("UseSSLLabel"));
            smtpUseSSLChk.Active = node.UseSSL;

            var sca = new Alignment(0f, 0f, 0f, 1f);
            sca.LeftPadding = 20;
            sca.TopPadding = 0;
           

            sca.Add(smtpUseSSLChk);
            PackStart(sca, true, true, 0);

            var sat = new Gtk.Label("Authentication");
            sat.Markup = "<b>Authentication </b>";
            sat.UseMarkup = true;
            var aa = new Alignment(0f, 0f, 0f, 1f);
            aa.LeftPadding = 10;
            aa.TopPadding = 15;
            aa.Add(sat);
            PackStart(aa, true, true, 0);

            smtpUseAuthChk = new CheckButton(_("AuthRequiredLabel"));
            if (node != null)
            {
                smtpUseAuthChk.Active = node.Authenticate;
            }

            smtpUseAuthChk.Toggled += OnUseAuthToggled;
            var uaa = new Alignment(0f, 0f, 0f, 1f);
            uaa.LeftPadding = 20;
            uaa.TopPadding = 0;

            uaa.Add(smtpUseAuthChk);
            PackStart(uaa, true, true, 0);

            // A second table holds the credentials, indented 45 pixels under the authentication
            // check box.
            Table t = new Table(2, 2, false)
            {
                ColumnSpacing = 5,
                RowSpacing = 5,
                BorderWidth = 0
            };

            var ta = new Alignment(0f, 0f, 0f, 1f);
            ta.LeftPadding = 45;
            ta.RightPadding = 0;
            ta.TopPadding = 0;
            ta.BottomPadding = 10;
            ta.Add(t);

            PackStart(ta, true, true, 0);
            smtpUsernameLbl = new Label(_("SmtpUsernameLabel") + " :")
            {
                Xalign = 1f,
                Yalign = 0.5f
            };
            t.Attach(smtpUsernameLbl, 0, 1, 0, 1);
            smtpUsernameTxt = new Entry(node.Username);
            t.Attach(smtpUsernameTxt, 1, 2, 0, 1);
            smtpPasswordLbl = new Label(_("SmtpPasswordLabel") + " :")
            {
                Xalign = 1f,
                Yalign = 0.5f
            };
            t.Attach(smtpPasswordLbl, 0, 1, 1, 2);
            // Visibility false masks the typed password.
            smtpPasswordTxt = new Entry(node.Password)
            {
                Visibility = false
            };
            t.Attach(smtpPasswordTxt, 1, 2, 1, 2);
            PackStart(t, true, true, 0);

            OnUseAuthToggled(null, null);
        }

        /// <summary>
        /// All four credential controls follow the check box together.
        /// </summary>
        private void OnUseAuthToggled(object sender, EventArgs e)
        {
            smtpUsernameLbl.Sensitive = smtpUseAuthChk.Active;
            smtpPasswordLbl.Sensitive = smtpUseAuthChk.Active;
            smtpUsernameTxt.Sensitive = smtpUseAuthChk.Active;
            smtpPasswordTxt.Sensitive = smtpUseAuthChk.Active;
        }

        private void OnTestButtonClicked(object sender, EventArgs args)
        {
            // Testing stops if the page's validation fails.
            if (!ValidatePageProperties())
            {
                return;
            }


            // Edits that differ from the node must be saved before testing; answering No cancels
            // the test.
            var info = InfoHasChanged();
            if (info)
            {
                ResponseType rch = DialogUtils.ShowDialog((Window) Toplevel,
                    MessageType.Question,
                    ButtonsType.YesNo,
                    _("ReportSettingsChangedLabel"), false);
                if (rch != ResponseType.Yes)
                {
                    return;
                }

                // This copies the form into the node, possibly after the blank host/port warning;
                // false cancels the test.
                if (!parent.SaveProperties())
                {
                    return;
                }

                string msg;
                // If no save callback is set, the node is updated only in memory and the test
                // still runs. After a successful save, Reset clears the dialog's change flag.
                if (parent.SaveSmtpSettingsEvent != null)
                {
                    var rsp = parent.SaveSmtpSettingsEvent(node, out msg);
                    if (rsp)
                    {
                        parent.Reset();
                    }
                    else
                    {
                        DialogUtils.ShowErrorDialog(parent, msg);
                        return;
                    }
                }
            }

            // The test callback receives no settings, which is why edits are saved beforehand. On
            // failure, its message is inserted into the localized failure text.
            if (parent.TestSmtpSettingsEvent != null)
            {
                var rsp = parent.TestSmtpSettingsEvent(out var msg);
                if (rsp)
                {
                    DialogUtils.ShowInfoDialog(parent, _("SmtpTestSuccessful"));
                }
                else
                {
                    DialogUtils.ShowErrorDialog(parent, string.Format(_("SmtpTestFailed"), msg));
                }
            }
        }

        /// <summary>
        /// Only the host is checked here, and the port handler sets the same flag from the port
        /// alone, so whichever field was edited last decides.
        /// </summary>
        private void OnHostChanged(object sender, EventArgs e)
        {
            testButton.Sensitive = !smtpHostTxt.Text.Trim().Equals(string.Empty);
        }

        private void OnPortChanged(object sender, EventArgs e)
        {
            testButton.Sensitive = !smtpPortTxt.Text.Trim().Equals(string.Empty);
        }

        /// <summary>
        /// Uses the same trimmed comparisons as SmtpPropertiesDialog.SaveProperties but writes
        /// nothing; both must stay in step for the save prompt to be accurate.
        /// </summary>
        private bool InfoHasChanged()
        {
            var host = smtpHostTxt.Text.Trim();
            var port = smtpPortTxt.Text.Trim();
            var infoChanged = false;

            if (!host.Equals(node.SmtpHost))
            {
                infoChanged = true;
            }

            if (!port.Equals(node.SmtpPort))
            {
                infoChanged = true;
            }

            var useSsl = smtpUseSSLChk.Active;
            if (useSsl != node.UseSSL)
            {
                infoChanged = true;
            }

            var useAuth = smtpUseAuthChk.Active;
            if (useAuth != node.Authenticate)
            {
                infoChanged = true;
            }

            var username = smtpUsernameTxt.Text.Trim();
            if (!username.Equals(node.Username))
            {
                infoChanged = true;
            }

            var password = smtpPasswordTxt.Text.Trim();
            if (!password.Equals(node.Password))
            {
                infoChanged = true;
            }

            return infoChanged;
        }
    }
}
