/*
 * Modal credentials prompt with a Connect button. Callers use one of the static Execute overloads;
 * each fills in defaults and forwards to the last one, which builds the dialog through the private
 * constructor, runs it, copies username, password and save flag back through the ref arguments
 * only when the answer is OK, and destroys the dialog. The constructor lays rows out in a
 * two-column table: an optional banner row with an image, heading and server line, then a spacer
 * row, an optional username row and the password row. Connect stays disabled while the password
 * entry is empty.
 */
using System;
using System.Drawing;
using System.IO;
using com.garmevan.console.common;
using Gdk;
using Gtk;
using Rectangle = Gdk.Rectangle;
using Label = Gtk.Label;
using Window = Gtk.Window;

namespace com.garmevan.console.guiutil
{
    public class AuthDialog : SaveLayoutDialog
    {
        private readonly Entry _passwordEntry;
        private readonly Entry _userEntry;
        private readonly CheckButton savePasswordChk;

        public string Username
        {
            get
            {
                if (_userEntry != null)
                {
                    return _userEntry.Text;
                }
                return null;
            }
        }

        public string Password
        {
            get { return _passwordEntry.Text; }
        }

        public bool SavePassword
        {
            get
            {
                // Without a check box the getter reports false and the setter is ignored, so
                // Execute then hands false back through savePassword.
                if (savePasswordChk == null)
                {
                    return false;
                }
                return savePasswordChk.Active;
            }
            set
            {
                if (savePasswordChk != null)
                {
                    savePasswordChk.Active = value;
                }
            }
        }

        private AuthDialog(string title, string banner, string userNameLabel, string passwdLabel, string userNameVal, string passwordVal, bool canSavePassword, Window parent, bool mirrorServer, string serverName = null, string serverType = null, bool editUsername = true) : base(title, parent, new object[]
        {
            Stock.Connect,
            ResponseType.Ok
        })
        {
            var hbox = new HBox(false, 8);
            hbox.BorderWidth = 10u;

            var table = new Table(4u, 2u, false)
            {
                RowSpacing = 4u,
                ColumnSpacing = 4u
            };
            hbox.PackStart(table, false, false, 0u);
            // num and num2 are the top and bottom of the row being filled; both advance together
            // after each row, so rows never overlap.
            uint num = 0u;
            uint num2 = 1u;
            Label label;

            if (!string.IsNullOrEmpty(banner))
            {
                var filename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images", "password.png");
                // The image is read from images/password.png beside the application at 108 by 102
                // pixels; a missing file throws and the dialog is not built.
                var pix = new Pixbuf(File.ReadAllBytes(filename), 108, 102);
                var image = new Gtk.Image
                {
                    Pixbuf = pix
                };
                image.SetPadding(20, 0);
                table.Attach(image, 0u, 1u, num, num2);

                var vbox = new VBox();
                var headerLabel = new Label(Environment.NewLine + "<b><big>Provide a secure password</big></b>")
                {
                    Xalign = 0f,
                    UseMarkup = true
                };
                vbox.PackStart(headerLabel, false, false, 0u);

                label = new EscapedMnuemonicLabel(banner)
                {
                    Xalign = 0f,
                    UseMarkup = true
                };
                vbox.Add(label);
                // The server line shows only with a banner and a server name; without a type the
                // name stands alone in bold, otherwise it follows the type as markup.
                if (!string.IsNullOrEmpty(serverName))
                {
                    if (string.IsNullOrEmpty(serverType))
                    {
                        label = new EscapedMnuemonicLabel(serverName)
                        {
                            Xalign = 0f
                        };
                        label.ModifyFont(Pango.FontDescription.FromString("bold"));
                        vbox.Add(label);
                    }
                    else
                    {
                        // Any type naming the Platform node type collapses to "Platform:"; other
                        // types, which Execute already ends with a colon, show as given, so "X:"
                        // appears before the name in bold.
                        string text = serverType.Contains(NodeType.Platform.ToString()) ? "Platform:" : serverType;
                        label = new EscapedMnuemonicLabel(text + " <b>" + serverName + "</b>")
                        {
                            Xalign = 0f,
                            UseMarkup = true
                        };
                        vbox.PackStart(label, false, false, 0u);
                    }
                }
                table.Attach(vbox, 1u, 2u, num, num2);

                num += 1u;
                num2 += 1u;
                // A 10-pixel-high, 237-wide empty Fixed is packed into the dialog's own VBox, so
                // it sits above the table row box that is added there last.
                var fixedWidget = new Fixed();
                fixedWidget.HeightRequest = 10;
                fixedWidget.WidthRequest = 237;
                VBox.PackStart(fixedWidget);
            }
            table.Attach(new Label(" "), 0u, 1u, num, num2);

            num += 1u;
            num2 += 1u;
            // The username row exists only when a username value is passed and editing is allowed;
            // otherwise _userEntry stays null and later code checks for that.
            if (userNameVal != null & editUsername)
            {
                label = new EscapedMnuemonicLabel(userNameLabel);
                table.Attach(label, 0u, 1u, num, num2);
                _userEntry = new Entry
                {
                    Text = userNameVal,
                    ActivatesDefault = true
                };
                _userEntry.Sensitive = !mirrorServer;
                table.Attach(_userEntry, 1u, 2u, num, num2);
                label.MnemonicWidget = _userEntry;
                label.Justify = Justification.Right;
                label.SetAlignment(1f, 0.5f);
                num += 1u;
                num2 += 1u;
            }
            label = new EscapedMnuemonicLabel(passwdLabel);
            table.Attach(label, 0u, 1u, num, num2);
            _passwordEntry = new Entry();
            if (!string.IsNullOrEmpty(passwordVal))
            {
                _passwordEntry.Text = passwordVal;
            }
            _passwordEntry.ActivatesDefault = true;
            // Visibility false masks the typed characters.
            _passwordEntry.Visibility = false;
            _passwordEntry.Changed += _passwordEntry_Changed;

            table.Attach(_passwordEntry, 1u, 2u, num, num2);
            label.MnemonicWidget = _passwordEntry;
            label.Justify = Justification.Right;
            label.SetAlignment(1f, 0.5f);
            num += 1u;
            num2 += 1u;
            // Focus starts on the username when it is empty or a password is already filled in,
            // otherwise on the password: "bob" with no password focuses the password field.
            if (_userEntry != null && (string.IsNullOrEmpty(userNameVal) || !string.IsNullOrEmpty(passwordVal)))
            {
                FocusChild = _userEntry;
            }
            else
            {
                FocusChild = _passwordEntry;
            }
            VBox.Add(hbox);
            DefaultResponse = ResponseType.Ok;
            Resizable = false;
        }

        public static bool Execute(string title, string banner, ref string userName, ref string password, Window parent)
        {
            var savePasswordLocal = false;
            // Without save support a throwaway local receives the save flag, so nothing reaches
            // the caller.
            return Execute(title, banner, ref userName, ref password, false, ref savePasswordLocal, parent);
        }

        public static bool Execute(string title, string banner, ref string userName, ref string password, ref bool savePassword, Window parent, ServerInfo serverInfo = null)
        {
            // This overload turns save support on and, through the next one, uses "_Password:" as
            // the password label.
            return Execute(title, banner, ref userName, ref password, true, ref savePassword, parent, serverInfo);
        }

        public static bool Execute(string title, string banner, ref string userName, ref string password, ref bool savePassword, Window parent, bool mirrorServer)
        {
            return Execute(title, banner, ref userName, ref password, true, ref savePassword, parent, "_Password:", mirrorServer);
        }

        public static bool Execute(string title, string banner, ref string userName, ref string password, bool canSavePassword, ref bool savePassword, Window parent, ServerInfo serverInfo = null)
        {
            return Execute(title, banner, ref userName, ref password, canSavePassword, ref savePassword, parent, "_Password:", false, serverInfo);
        }

        public static bool Execute(string title, string banner, ref string userName, ref string password, bool canSavePassword, ref bool savePassword, Window parent, string passwdLabel, bool mirrorServer, ServerInfo serverInfo = null, string userNameLabel = null, bool editUsername = true)
        {
            // Server name and type text are only built when a server is given; the type is trimmed
            // of spaces and given a trailing colon, and a null name hides the server line.
            string serverDisplayName = serverInfo != null ? Utils.GetServerDisplayName(serverInfo, ServerPrependStyle.Bold) : null;
            string text = serverInfo != null ? Utils.GetServerType(serverInfo, ServerPrependStyle.Normal).Trim(new char[]
            {
                ' '
            }) + ":" : null;

            ResponseType result;
            // A null or whitespace userNameLabel falls back to "_Username:".
            using (var authDialog = new AuthDialog(title, banner, string.IsNullOrWhiteSpace(userNameLabel) ? "_Username:" : userNameLabel, passwdLabel, userName, password, canSavePassword, parent, mirrorServer, serverDisplayName, text, editUsername))
            {
                try
                {
                    if (authDialog._userEntry != null)
                    {
                        authDialog._userEntry.IsEditable = editUsername;
                        authDialog._userEntry.Sensitive = editUsername;
                    }
                    authDialog.SavePassword = savePassword;

                    // Connect starts enabled only if a password was passed in;
                    // _passwordEntry_Changed keeps it in step with typing afterwards.
                    authDialog.SetResponseSensitive(ResponseType.Ok, !string.IsNullOrEmpty(password));
                    // Turning updatePlugins off before Run keeps BaseDialog from starting its
                    // plugin polling timer.
                    authDialog.updatePlugins = false;

                    result = (ResponseType) authDialog.Run();
                    // Cancel or closing the window leaves every ref argument untouched. On OK with
                    // no username row, Username is null, so userName becomes null when
                    // editUsername is true.
                    if (result == ResponseType.Ok)
                    {
                        if (editUsername)
                        {
                            userName = authDialog.Username;
                        }
                        password = authDialog.Password;
                        savePassword = authDialog.SavePassword;
                    }
                }
                finally
                {
                    // Destroy re-enables and presents the parent that BaseDialog.Run disabled; the
                    // using block then disposes the dialog.
                    authDialog.Destroy();
                }
            }
            return result == ResponseType.Ok;
        }

        private void _passwordEntry_Changed(object sender, EventArgs e)
        {
            // Any non-empty text, even spaces, enables Connect.
            SetResponseSensitive(ResponseType.Ok, (_passwordEntry.Text.Length > 0));
        }
    }
}
