/*
 * A dialog for moving to a storage pool other than the current one. The combo lists the names of
 * every pool whose id differs from selectedPool.PoolId. SelectedPoolId maps the chosen name back
 * to an id by comparing names. Save responds Ok and Cancel responds Cancel; Cancel is the default
 * button. An optional warning takes the first table row and pushes the pool picker down by one
 * row.
 */
using System;
using System.Collections.Generic;
using Gtk;
using Gdk;
using com.garmevan.console.common;
using com.garmevan.REST.Structs;

namespace com.garmevan.console.guiutil
{
	public class ChangeStoragePoolDialog: SaveLayoutDialog, IWindowLayout
	{
		protected const int padTotal = 20;
		protected System.EventHandler entryChanged;

		protected Gtk.Label lblName, lblSpaceManagement;
        List<REST.Structs.StoragePool> pools;
        StoragePoolInfo selectedPool;
        ComboBox combo;
        protected Gtk.Button saveBtn;

        public ChangeStoragePoolDialog(Gtk.Window owner, string[] buttonText, StoragePoolInfo selectedPool,
            List<REST.Structs.StoragePool> pools, string title = "Change Storage Pool", string warningMsg = "")
            : base(title, owner)
        {
            this.pools = pools;
            this.selectedPool = selectedPool;

            // buttonText needs at least two entries: the save label first, then the cancel label.
            saveBtn = new Button(buttonText[0]);
            saveBtn.Clicked += OnSaveBtnClicked;
            ActionArea.PackStart(saveBtn);
            Button cancelButton = new Button(buttonText[1]);
            cancelButton.Clicked += OnCancelBtnClicked;
            cancelButton.CanDefault = true;
            Default = cancelButton;
            ActionArea.PackStart(cancelButton);
            HBox hbox = new HBox(false, 8);
            hbox.BorderWidth = 8;
            VBox.PackStart(hbox, false, false, 0);
            Table tbl = new Table(3, 2, false);
            tbl.RowSpacing = 10;
            tbl.ColumnSpacing = 4;
            hbox.PackStart(tbl, true, true, 0);
            Label lbl;
            uint start = 0, end = 1;
            // The warning spans both columns of row 0, which moves the pool row from 0–1 to 1–2.
            if (warningMsg != string.Empty)
            {
                lbl = new Label(warningMsg);
                lbl.SetAlignment(1, 0.5f);
                tbl.Attach(lbl, 0, 2, 0, 1);
                start++;
                end++;
            }
            lbl = new Label("New Storage Pool:");
            lbl.SetAlignment(0, 0.5f);
            tbl.Attach(lbl, 0, 1, start, end);
            combo = ComboBox.NewText();
            combo.Changed += ComboSelectionChanged;
            foreach(var pool in pools)
			{
                // The current pool is left out, so it cannot be chosen as the new one.
                if (pool.Id != selectedPool.PoolId)
                    combo.AppendText(pool.Name);
			}
            // Preselects the first remaining pool in list order.
            combo.Active = 0;
            tbl.Attach(combo, 1, 2, start, end);

            TypeHint = WindowTypeHint.Menu;
            DefaultResponse = Gtk.ResponseType.Ok;
        }

        /// <summary>
        /// The first pool whose name matches wins, so pools with the same name resolve to the
        /// earliest one. It returns -1 when nothing matches, for example when no pool is active.
        /// </summary>
        public int SelectedPoolId
		{
            get
			{
                foreach (var pool in pools)
                {
                    if (combo.ActiveText == pool.Name)
                        return pool.Id;
                }
                return -1;
            }
        }

        public string GetWindowID()
		{
            // The window is identified by its title, so the default "Change Storage Pool" gives
            // the same id every time.
            return Title;
		}
		
        void ComboSelectionChanged(object sender, EventArgs e)
        {
            // Any change in the combo enables the save button.
            saveBtn.Sensitive = true;
        }
        void OnSaveBtnClicked(object sender, EventArgs e)
        {
            Respond(Gtk.ResponseType.Ok);
        }
        void OnCancelBtnClicked(object sender, EventArgs e)
        {
            Respond(Gtk.ResponseType.Cancel);
        }
    }
}
