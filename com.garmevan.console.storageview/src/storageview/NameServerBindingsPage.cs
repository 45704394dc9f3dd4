/*
 * Builds a page with two sections: a choice of where to back up AccountServer data, and a table of
 * check buttons that pick which IP addresses the service binds to. The backup choice pairs an
 * Automatic radio button with a StorageServer radio button and a combo box over the storageServers
 * model. In that model, column 0 holds the server id and column 2 holds the text that is shown.
 * Each check button carries the index of a row in ipStore, and ItemToggled flips that row's bool.
 * UpdateChanges then reads the radio buttons and combo box for DbBackupServer, and compares the
 * checked rows with info.Bindings in both directions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview {

    /// <summary>
    /// Represents the IP Bindings page, which allows changing of the server IP bindings.
    /// </summary>
	public class NameServerBindingsPage : NameServerPropertiesPage {
	
        readonly string[] ipList;
        ListStore ipStore;
        ComboBox cmbFSIP;
        /// <summary>
        /// Kept so UpdateChanges can read the id in column 0 of the selected combo row.
        /// </summary>
        TreeModel storageServerStore = null;
        RadioButton automatic, storageServer;

        /// <summary>
        /// Initializes a new instance of the NameServerBindingsPage class.
        /// </summary>
        /// <param name='info'>The AccountServerInfo for an AccountServer</param>
        public NameServerBindingsPage(AccountServerInfo info, TreeModel storageServers) : base(info) {    
            this.info = info;
            Label l = new Label("<b>AccountServer Backup</b>") { UseMarkup = true };
            l.SetAlignment(0, 0);

            storageServerStore = storageServers;
            VBox		y = new VBox ( false, 5) { BorderWidth = 10} , vpart1 = y;
            vpart1.PackStart (l, false, false, 5);
            vpart1.PackStart (new WrapLabel ("Back up AccountServer data to:"), false, false, 4);
            automatic = new RadioButton ( "Automatic");
            // Automatic is created first and starts active, which leaves the combo box off until
            // StorageServer is chosen.
            automatic.Toggled += automaticToggled;
            HBox vpart1aut = new HBox (false, 0);
            vpart1aut.PackStart (automatic, false, false, 0);
            vpart1.PackStart (vpart1aut, false, false, 0);
            // Passing automatic joins the two buttons in one group, so selecting one clears the
            // other.
            storageServer = new RadioButton ( automatic, "StorageServer:");
            HBox		 vpart1Server = new HBox (false, 0);
            vpart1Server.PackStart (storageServer, false, false, 0);
            cmbFSIP = new ComboBox (storageServers);
            CellRendererText ctexts = new CellRendererText();
            cmbFSIP.PackStart(ctexts, true);
            cmbFSIP.AddAttribute(ctexts, "text", 2);
            // For a saved server, rows are scanned for a matching id in column 0; if none matches,
            // no combo row is selected and Automatic stays on.
            if(info.DbBackupServer != String.Empty)
            {
                TreeIter iter;
                if(storageServers.GetIterFirst(out iter))
                {
                    do
                    {
                        string storageServer = (string)storageServers.GetValue(iter, 0);
                        if(info.DbBackupServer == storageServer)
                        {
                            cmbFSIP.SetActiveIter(iter);
                            // The local string shadows the field, hence this.storageServer.
                            // Activating it turns Automatic off, which fires automaticToggled and
                            // enables the combo box.
                            this.storageServer.Active = true;
                            break;
                        }
                    }
                    while(storageServers.IterNext(ref iter));
                }
            }
            else
            {
                TreeIter iter;
                if(storageServers.GetIterFirst(out iter))
                {
                    // The first server is preselected so switching to StorageServer starts with a
                    // value; the combo box stays disabled while Automatic is on.
                    cmbFSIP.SetActiveIter(iter);
                }
                cmbFSIP.Sensitive = false;
            }

            vpart1Server.PackStart (cmbFSIP, true, true, 5);
            vpart1.PackStart (vpart1Server, false, false, 0);
            HBox hpart1 = new HBox();
            hpart1.PackStart(vpart1, true, true, 0);
            PackStart(hpart1, false, false, 0);

            VBox part2 = new VBox(false, 5) { BorderWidth = 10} ;
            l = new Label ( "<b>IP Bindings</b>") { UseMarkup = true };
            l.SetAlignment(0, 0);
            part2.PackStart (null, false, false, 5);
            part2.PackStart (l, false, false, 5);
            ipList = info.IpList;
            Label l1 = new WrapLabel ("Any changes made to the bindings will only be applied when the service restarts.");
            part2.PackStart (l1, false, false, 5);


            // One table row per address plus row 0 for the column headings.
            Table t = new Table ((uint)(ipList.Count () + 1), 2, false) { RowSpacing = 5 };
            ScrolledWindow scrollList = new ScrolledWindow() { HeightRequest = 50 };
            scrollList.SetPolicy (PolicyType.Automatic, PolicyType.Automatic);
            scrollList.ShadowType = ShadowType.None;
            // Addresses start below the headings, so a button's index is row-1 and matches its
            // position in ipStore.
            uint row = 1;

            Label bind = new Label("<b>Bind</b>") { UseMarkup = true };
            bind.SetAlignment(0, 0);
            Label ip = new Label("<b>IP Address</b>") { UseMarkup = true };
            ip.SetAlignment(0, 0);
            t.Attach (bind, 0, 1, 0, 1, AttachOptions.Fill, AttachOptions.Shrink, 5, 2);
            t.Attach (ip, 1, 2, 0, 1, AttachOptions.Fill, AttachOptions.Shrink, 3, 2);

            ipStore = new ListStore(typeof(bool), typeof(string));
            bool empty = false;
            // With one address or none, no rows are built; the list is disabled and a warning is
            // shown instead.
            if (info.IpList.Length <= 1)
            {
                empty = true;
            }
            else
            {
                foreach(String name in ipList)
                {
                    // The store row starts false: a button that starts checked clicks itself once
                    // as it is built, and ItemToggled then sets the row from the saved bindings.
                    bool initialState = Array.IndexOf(info.Bindings, name) > -1;
                    ipStore.AppendValues(false, name);
                    IpCheckButton checkbtn = new IpCheckButton(row-1, name, initialState, ItemToggled);
                    t.Attach(checkbtn, 0, 1, row, row+1, AttachOptions.Fill, AttachOptions.Fill, 5, 0);           
                    Label iplbl = new Label(name);
                    iplbl.SetAlignment(0, 0.4F);
                    // row++ + 1 attaches the label to rows row..row+1 and then advances row. For
                    // example, the first address uses rows 1..2 and leaves row at 2.
                    t.Attach(iplbl, 1, 2, row, row++ + 1, AttachOptions.Fill, AttachOptions.Fill, 3, 0);

                }
            }

            // A Table cannot scroll by itself, so it is wrapped in a viewport.
            scrollList.AddWithViewport(t);

            if (empty)
            {
                scrollList.Sensitive = false;
                Label warn = new WrapLabel("The list above is empty as there is only one IP available for binding.");
                part2.PackEnd(warn, false, false, 5);
            }

            part2.PackStart (scrollList, true, true, 5);
            HBox hpart2 = new HBox();
            hpart2.PackStart(part2, true, true, 0);
            PackStart(hpart2, true, true, 0);

            // Read-only info disables the whole page, including the backup choice.
            Sensitive = !info.IsReadOnly;
        }
        /// <summary>
        /// Called when the automatic check box is toggled.
        /// </summary>
        /// <param name='sender'>Sender.</param>
        /// <param name='e'>E.</param>
        void automaticToggled (object sender, EventArgs e)
        {
            // The server list is usable only while the StorageServer button is selected.
            cmbFSIP.Sensitive = !automatic.Active;
        }
        /// <summary>
        /// Validates the status of properties on this page.
        /// </summary>
        /// <remarks>
        /// Throws an exception if an invalid property is found.
        /// </remarks>
        public override void ValidateProperties () {}

        /// <summary>
        /// Applies changes on this tab to the save queue.
        /// </summary>
        public override void UpdateChanges(IList<string> changedKeys, bool test) {
            // An empty string stands for the Automatic choice.
            string dbService = string.Empty;
            if(storageServer.Active)
            {
                TreeIter iter;
                cmbFSIP.GetActiveIter(out iter);
                dbService = (String)storageServerStore.GetValue(iter, 0);
            }
            // For example, a saved "" with StorageServer now chosen records the selected id and
            // the key "DbBackupServer".
            if(info.DbBackupServer != dbService)
            {
                // The backup server is only written when test is false, like the bindings below.
                if (!test)
                    info.DbBackupServer = dbService;
                changedKeys.Add("DbBackupServer");
            }

            // With one address or none the page never offers bindings, so they are left as saved.
            if (ipList.Length <= 1)
                return;

            ArrayList newBindings = new ArrayList(ipList.Length);

            bool ipBindingsChanged = false;

            // Go through the whole list
            foreach (object[] row in ipStore)
            {
                bool state = (bool)row[0];
                if (state)
                {
                    // item is enabled - add it to the list
                    string ipname = (string)row[1];
                    // Marks a change when an address is newly checked.
                    if (Array.IndexOf(info.Bindings, ipname) < 0) {
                        ipBindingsChanged = true;

                    }
                    newBindings.Add(ipname);

                }
            }

            // check for changes the other way, IP has been deleted
            foreach (string ipname in info.Bindings)
            {
                // Marks a change when a saved address is no longer checked. For example, saved
                // {A,B} with {B,C} checked: C is caught above and A is caught here, and the new
                // bindings become B,C in store order.
                if (!newBindings.Contains (ipname))
                {
                    ipBindingsChanged = true;

                }
            }

            if (ipBindingsChanged)
            {
                if (!test) {
                    String[] toArray = new string[newBindings.Count];
                    newBindings.CopyTo(toArray);
                    // The new bindings replace the saved array in table order, not in saved order.
                    info.Bindings = toArray;
                }
                changedKeys.Add("Bindings");
            }
        }


        private void ItemToggled (object o, EventArgs args)
        {
            logger.Debug("ItemToggled called()");
            var ipBtn = o as IpCheckButton;
            string ipname = ipBtn.Ip;
            TreeIter iter;
            // The button's Index, written as a path string, selects its store row; for example,
            // Index 2 gives "2", the third row.
            if (ipStore.GetIterFromString(out iter, $"{ipBtn.Index}"))
            {
                bool enabled = (bool)ipStore.GetValue(iter, 0);
                logger.Debug("toggled {0} with value {1}", ipname, enabled);
                // The store value is flipped rather than copied from the button, so each click
                // must fire exactly one toggle to keep the two in step.
                ipStore.SetValue(iter, 0, !enabled);
            }
        }

    }

}
