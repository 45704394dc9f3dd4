/*
 * A dialog that edits the SMTP settings of a ReportsNode through an embedded SmtpPropertiesPage.
 * OK calls SaveProperties, which copies the page's values into the node and records in infoChanged
 * whether any value differed. The dialog closes only if saving succeeds. The page's Test button
 * calls back into SaveProperties, Reset and the two handler fields the caller sets. The Help
 * toggle either opens a local HTML file in a browser or docks an ActionPanel next to the content
 * and widens the window; closing that panel restores the size. Run saves the layout only when no
 * help panel is showing.
 */
using System;
using System.IO;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview
{
    public class SmtpPropertiesDialog : BaseDialog
    {
        public static int TestSmptSettings = 1;
        private readonly SmtpPropertiesPage smtpPage;

        private readonly ReportsNode node;
        protected bool infoChanged = false;
        public SaveSmtpSettingsHandler SaveSmtpSettingsEvent;
        public TestSmtpSettingsHandler TestSmtpSettingsEvent;

        #region GUI Variables
        protected Button cancelBtn;
        protected ToggleButton helpBtn;
        protected Button okBtn;

        private readonly HBox _mainHBox;
        private ActionPanel _actPanel;
        private bool _helpVisible;
        private int _oldHeight;
        private int _oldWidth;
        #endregion

        public SmtpPropertiesDialog(string title, Window owner, ReportsNode node) : base(title, owner)
        {
            // The dialog's content box, which holds the action area, is taken out and placed in a
            // horizontal box so that a help panel can later be packed beside it. It must be
            // removed first because a widget can have only one parent.
            Widget parent = ActionArea.Parent;
            Remove(parent);

            _mainHBox = new HBox();
            _mainHBox.PackStart(parent, true, true, 0);
            Add(_mainHBox);

            TransientFor = owner;
            okBtn = new Button(Stock.Ok);
            okBtn.CanDefault = true;
            cancelBtn = new Button(Stock.Cancel);

            helpBtn = new ToggleButton("Help");

            okBtn.Clicked += OnOkButtonClicked;
            cancelBtn.Clicked += OnCancelButtonClicked;
            helpBtn.Clicked += OnHelpButtonClicked;

            ActionArea.PackStart(helpBtn);
            ActionArea.PackEnd(okBtn);
            ActionArea.PackEnd(cancelBtn);
            // OK is both the default response and the default widget, so activating the default
            // triggers okBtn.
            DefaultResponse = ResponseType.Ok;
            Default = okBtn;

            this.node = node;
            // The page receives the dialog so its Test button can call SaveProperties, Reset and
            // the callback fields.
            smtpPage = new SmtpPropertiesPage(this, node);
            smtpPage.BorderWidth = 5;
            VBox.PackStart(smtpPage);
            VBox.Show();

            SetDefaultSize(210, 250);

            ShowAll();
        }

        private static string _(string key)
        {
            return ResMan.GetString(key);
        }

        public bool InfoChanged => infoChanged;

        /// <summary>
        /// Clears the change flag. The page calls this after a successful save from Test, so
        /// InfoChanged then covers only edits made after that save.
        /// </summary>
        public void Reset()
        {
            infoChanged = false;
        }

        /// <summary>
        /// This hides the base Run, so it takes effect only through a reference of this type. The
        /// layout is not saved while help is docked, so the widened size is not stored.
        /// </summary>
        public new int Run()
        {
            int rsp = base.Run();
            if (!_helpVisible)
            {
                AppSettings.SaveLayout(this);
            }

            return rsp;
        }

        protected virtual void OnOkButtonClicked(object sender, EventArgs e)
        {
            // If the user declines the blank host/port warning, the dialog stays open.
            if (!SaveProperties())
            {
                return;
            }

            Respond(ResponseType.Ok);
        }

        protected virtual void OnCancelButtonClicked(object sender, EventArgs e)
        {
            Respond(ResponseType.Cancel);
        }

        protected virtual void OnHelpButtonClicked(object sender, EventArgs e)
        {
            try
            {
                // In this mode help opens in a browser and the docked panel is never shown.
                if (Utils.DepEnabled)
                {
                    Utils.OpenInBrowser(GetLocalHelpFile());

                    return;
                }

                // Pressing the toggle in docks the panel; pressing it out closes it through the
                // same routine as the panel's own close button.
                if (((ToggleButton) sender).Active)
                {
                    ShowSelectedHelp();
                }
                else
                {
                   // helpBtn is passed as the sender, so the close routine does not try to reset
                   // the toggle that was just pressed.
                   actPanel_OnIconifyButtonPressed(sender, new EventArgs());
                }
            }
            catch (Exception exc)
            {
                DialogUtils.ShowErrorDialog(this, exc.Message);
            }
        }

        public virtual void ShowSelectedHelp()
        {
            if (!_helpVisible)
            {
                ((Window) _mainHBox.Parent).GetSize(out _oldWidth, out _oldHeight);

                _actPanel = new ActionPanel(string.Empty);
                _actPanel.OnIconifyButtonPressed += actPanel_OnIconifyButtonPressed;
                _actPanel.WidthRequest = 200;
                _mainHBox.PackEnd(_actPanel, true, true, 0);
                _actPanel.ShowAll();
                _helpVisible = true;

                // The window is widened by 260 pixels, for example from 210 to 470, although the
                // panel itself requests 200.
                _mainHBox.Parent.WidthRequest = _oldWidth + 260;

                ((Window) _mainHBox.Parent).Resize(_mainHBox.Parent.WidthRequest, _mainHBox.Parent.HeightRequest);

                // Pending GUI events are processed before the help page is loaded into the panel.
                Utils.ProccesPendingsEvents();

                ChangeHelp();
            }
        }

        private string GetLocalHelpFile()
        {
            // The help file is a fixed HTML file in the help folder under the application's base
            // directory.
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help");

            path = System.IO.Path.Combine(path, "com.garmevan.console.reportsview.GeneralPropertiesDialog.html");

            return path;
        }

        private string GetUriHelpFile()
        {
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help");
            path = System.IO.Path.Combine(path, "com.garmevan.console.reportsview.GeneralPropertiesDialog.html");

            // The same path, turned into a file URI string because the panel loads URLs.
            var builder = new UriBuilder(new Uri(path));

            return builder.ToString();
        }

        private void ChangeHelp()
        {
            if (_helpVisible)
            {
                _actPanel.LoadUrl(GetUriHelpFile());
            }
        }

       
        /// <summary>
        /// Removes and destroys the panel and restores the saved window size, so a later
        /// ShowSelectedHelp creates a new panel.
        /// </summary>
        private void actPanel_OnIconifyButtonPressed(object sender, EventArgs e)
        {
            _mainHBox.Remove(_actPanel);
            _actPanel.Destroy();
            _mainHBox.Parent.WidthRequest = _oldWidth;
            _mainHBox.Parent.HeightRequest = _oldHeight;
            ((Window) _mainHBox.Parent).Resize(_oldWidth, _oldHeight);
            _helpVisible = false;
            // When the panel's own close button is used, the toggle must be switched off. The
            // handler is detached first so that changing Active does not run OnHelpButtonClicked
            // again.
            if (sender != helpBtn)
            {
                helpBtn.Clicked -= OnHelpButtonClicked;
                helpBtn.Active = false;
                helpBtn.Clicked += OnHelpButtonClicked;
            }
        }

        /// <summary>
        /// Trimmed host, port, username and password and the two check boxes are each compared with
        /// the node. Only fields that differ are written, and each difference sets infoChanged. The
        /// method returns true even when nothing changed, and false only when the user declines the
        /// warning.
        /// </summary>
        public bool SaveProperties()
        {
            var host = smtpPage.smtpHostTxt.Text.Trim();
            var port = smtpPage.smtpPortTxt.Text.Trim();

            // A blank host or port is allowed if the user confirms with Yes.
            if (host.Equals(string.Empty) || port.Equals(string.Empty))
            {
                ResponseType rch = DialogUtils.ShowDialog(this,
                    MessageType.Warning,
                    ButtonsType.YesNo,
                    _("SmtpSettingsWarning"), false);
                if (rch != ResponseType.Yes)
                {
                    return false;
                }
            }

            if (!host.Equals(node.SmtpHost))
            {
                node.SmtpHost = host;
                infoChanged = true;
            }

            if (!port.Equals(node.SmtpPort))
            {
                node.SmtpPort = port;
                infoChanged = true;
            }

      
            var useSsl = smtpPage.smtpUseSSLChk.Active;
            if (useSsl != node.UseSSL)
            {
                node.UseSSL = useSsl;
                infoChanged = true;
            }
            var useAuth = smtpPage.smtpUseAuthChk.Active;
            if (useAuth != node.Authenticate)
            {
                node.Authenticate = useAuth;
                infoChanged = true;
            }

            var username = smtpPage.smtpUsernameTxt.Text.Trim();
            if (!username.Equals(node.Username))
            {
                node.Username = username;
                infoChanged = true;
            }

            var password = smtpPage.smtpPasswordTxt.Text.Trim();
            if (!password.Equals(node.Password))
            {
                node.Password = password;
                infoChanged = true;
            }

            return true;
        }
    }
}
