/*
 * Lets the user temporarily override the StorageServer address with an IP or DNS name and a port.
 * The two entries are enabled only while the override box is ticked, and unticking clears them. OK
 * is enabled when the override is off, or when both entries are filled. Execute runs the dialog
 * modally and writes the values back through its ref parameters only when OK is chosen.
 */
#region Using Directives

using System;
using Gtk;
using com.garmevan.console.guiutil;

#endregion Using Directives

namespace com.garmevan.console.accountsview
{
    /// <summary>
    /// A dialog for file server address
    /// </summary>
    public class FileServerAddressDialog : SaveLayoutDialog
    {
        private readonly CheckButton cbOverride;
        private readonly Entry      ipEntry;
        private readonly Entry      portEntry;

        #region Public Constructor

        /// <summary>
        /// Starts with empty address and port.
        /// </summary>
        public FileServerAddressDialog (string title, Window owner)
            : this(title, "", "", owner)
        {
        }

        public FileServerAddressDialog (string title, string oldIP, string oldPort, Window owner)
            : base(title, owner, new object[] {Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel})
        {
            var hbox = new HBox (false, 8)
            {
                BorderWidth = 8
                };
            VBox.PackStart (hbox, false, false, 0);
            Image image = new Image (Stock.DialogWarning, IconSize.Dialog);
            hbox.PackStart (image, false, false, 0);

            Table table = new Table (4, 2, false)
            {
                RowSpacing = 4, 
                ColumnSpacing = 4
                };
            hbox.PackStart (table, true, true, 0);

            Label label = new WrapLabel
            {
                Markup = "<b>Warning:\nIncorrect use of this function may corrupt the user database. Use only when instructed by Garmevan.</b>\n"
            };
            // Colors the warning text red.
            Gdk.Color color = new Gdk.Color(255, 0, 0);
            label.ModifyFg(StateType.Normal, color);

            label.Xalign = 0;
            table.Attach (label, 0, 2, 0, 1);

            cbOverride = new CheckButton ("Temporarily override StorageServer address");
            cbOverride.Toggled += OverrideToggled;
            table.Attach (cbOverride, 0, 2, 1, 2);

            label = new Label ("_IP Address or DNS Name:")
            {
                Xalign = 1
                };
            table.Attach (label, 0, 1, 2, 3);

            // Starts disabled even when oldIP is given, and stays so until the override is turned
            // on.
            ipEntry = new Entry
            {
                Sensitive = false,
                Text = oldIP,
                ActivatesDefault = true
            };
            table.Attach (ipEntry, 1, 2, 2, 3);
            label.MnemonicWidget = ipEntry;
            FocusChild = ipEntry;

            label = new Label ("_Port:")
            {
                Xalign = 1
                };
            table.Attach (label, 0, 1, 3, 4);

            portEntry = new Entry
            {
                Sensitive = false,
                ActivatesDefault = true,
                Text = oldPort
            };
            table.Attach (portEntry, 1, 2, 3, 4);
            label.MnemonicWidget = portEntry;

            ipEntry.Changed += OnEntryChanged;
            portEntry.Changed += OnEntryChanged;
            // Sets OK's initial state; with the box unticked, OK starts enabled.
            OnEntryChanged (this, null);
            
            TypeHint = Gdk.WindowTypeHint.Menu;
			DefaultResponse = ResponseType.Ok;
        }

        /// <summary>
        /// Unticking clears both entries, so the values of an earlier override are lost. OK's state
        /// is then rechecked.
        /// </summary>
        private void OverrideToggled (object sender, EventArgs e)
        {
            ipEntry.Sensitive = cbOverride.Active;
            portEntry.Sensitive = cbOverride.Active;
            if (!cbOverride.Active)
            {
                ipEntry.Text = "";
                portEntry.Text = "";
            }
            OnEntryChanged(sender, e);
        }

        public bool Override
        {
            get { return cbOverride.Active; }
            // The explicit call keeps the entries in step even when value equals the current state
            // and no Toggled signal fires. When the state does change, the handler runs twice with
            // the same result.
            set
            {
                cbOverride.Active = value;
                OverrideToggled(this, null);
            }
        }

        public string Ip
        {
            get { return ipEntry.Text; }
            set { ipEntry.Text = value; }
        }

        public string Port
        {
            get { return portEntry.Text; }
            set { portEntry.Text = value; }
        }

        #endregion Public Constructor

        #region Public Methods

        /// <summary>
        /// Create and run the dialog. The return value will be true if the input was
        /// confirmed.
        /// </summary>
        /// <returns></returns>
        public static bool Execute (string title, ref string ip, ref string port, ref bool ipOverride, Window owner)
        {
            // If ipOverride is false, setting Override clears the ip and port passed in.
            // Confirming then returns empty strings with ipOverride false.
            using (FileServerAddressDialog dlg = new FileServerAddressDialog (title, ip, port, owner))
            {
                try
                {
                    dlg.Override = ipOverride;
                    if (dlg.Run() == (int)ResponseType.Ok)
                    {
                        ip = dlg.Ip;
                        port = dlg.Port;
                        // Reads the check box directly, which gives the same value as the Override
                        // property.
                        ipOverride = dlg.cbOverride.Active;
                        return true;
                    }
                    return false;
                }
                finally
                {
                    // Destroys the dialog on every path, including when Run throws.
                    dlg.Destroy();
                }
            }
        }

        #endregion Public Methods

        private void OnEntryChanged (object sender, EventArgs e)
        {
            SetResponseSensitive (ResponseType.Ok, !cbOverride.Active || (ipEntry.Text != string.Empty && portEntry.Text != string.Empty));
        }
    }
}
