using System;
using System.Collections;
using System.Linq;

using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

using System.Collections.Generic;

namespace com.garmevan.console.storageview
{

    /// <summary>
    /// Represents the IP Bindings page, which allows changing of the server IP bindings.
    /// </summary>
    public class FileServerBindingsPage : FileServerPropertiesPage
    {
        readonly string[] ipList;
        readonly ListStore ipStore;


        /// <summary>
        /// Initializes a new instance of the <see cref="FileServerBindingsPage"/> class.
        /// </summary>
        /// <param name="info">StorageServerInfo to get the bindings from.</param>
        public FileServerBindingsPage(StorageServerInfo info) : base(info)
        {
            VBox vbox = new VBox(false, 5);
           
            ipList = info.IpList;

            Label l = new WrapLabel ("Any changes made to the bindings will only be applied when the service restarts.");
            vbox.PackStart(l, false, false, 0);

            ipStore = new ListStore(typeof(bool), typeof(string));
            bool empty = false;
            // With one address or none no rows are added and the view is disabled with a note.
            if (info.IpList.Length <= 1)
            {
                empty = true;
            }
            else
            {
                foreach(string name in ipList)
                {
                    // The check box starts from the saved bindings, so an unchanged list saves as
                    // it was loaded.
                    ipStore.AppendValues(Array.IndexOf(info.Bindings, name) > -1, name);
                }

            }

            var ipView = new A5TreeView(ipStore)
            {
                EnableSearch = false
            };


            CellRendererToggle bindCellRenderer = new CellRendererToggle();
            bindCellRenderer.Toggled += ItemToggled;
            TreeViewColumn bindColumn = new TreeViewColumn("Bind", bindCellRenderer, "active", 0); 
            bindCellRenderer.Active = true;
            bindCellRenderer.Activatable = true;
            bindCellRenderer.Visible = true;
            ipView.AppendColumn (bindColumn);

            CellRendererText fqdnAttCellRenderer = new CellRendererText();
            TreeViewColumn fqdnAttColumn = new TreeViewColumn ("IP Address", fqdnAttCellRenderer, "text", 1) { SortColumnId = 1 };
            ipView.AppendColumn (fqdnAttColumn);

            ScrolledWindow sw = new ScrolledWindow ();
            sw.SetPolicy (PolicyType.Automatic, PolicyType.Automatic);
            sw.ShadowType = ShadowType.EtchedIn;
            sw.Add (ipView);
            vbox.PackStart (sw, true, true, 0);

            if (empty)
            {
                ipView.Sensitive = false;
                sw.Sensitive = false;
                Label warn = new WrapLabel("The list above is empty as there is only one IP available for binding.");
                vbox.PackEnd(warn, false, false, 0);
            }

            PackStart(vbox, true, true, 0);
        }


        /// <summary>
        /// Validates the status of properties on this page.
        /// </summary>
        /// <remarks>
        /// Throws an exception if an invalid property is found.
        /// </remarks>
        public override void ValidateProperties ()	{ }


        void ItemToggled (object o, ToggledArgs args)
        {
            logger.Debug("ItemToggled called()");
            TreeIter iter;
            // args.Path is the row path in the store, which matches the store row while the view
            // is unsorted.
            if (ipStore.GetIterFromString(out iter, args.Path))
            {
                bool enabled = (bool)ipStore.GetValue(iter, 0);
                logger.Info("toggled {0} with value {1}", args.Path, enabled);
                ipStore.SetValue(iter, 0, !enabled);
            }
        }


        /// <summary>
        /// Applies changes on this tab to the save queue.
        /// </summary>
        public override void UpdateChanges(IList<string> changedKeys, bool test) {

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
                    if (Array.IndexOf(info.Bindings, ipname) < 0) {
                        ipBindingsChanged = true;

                    }
                    newBindings.Add(ipname);

                }
            }

            // check for changes the other way, IP has been deleted
            foreach (string ipname in info.Bindings)
            {
                if (!newBindings.Contains (ipname))
                {
                    ipBindingsChanged = true;

                }
            }

            if (ipBindingsChanged)
            {
                if (!test) {
                    // The new bindings keep the order of the store rows.
                    String[] toArray = new string[newBindings.Count];
                    newBindings.CopyTo(toArray);
                    info.Bindings = toArray;
                }
                changedKeys.Add("Bindings");
            }
        }

    }
}
