/*
 * Modal dialog showing the source group and a read-only combo of target collections taken from a
 * three-column model, with Cancel as the default response. The OK button is enabled only while the
 * selected row differs from the parent index given at construction. It is rechecked on every combo
 * change.
 */
using System;
using Gtk;
using Object = System.Object;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;

namespace com.garmevan.console.accountsview.Moves
{
    /// <summary>
    /// Column indexes into the model handed to the dialog. The combo displays Name.
    /// </summary>
    enum GroupMoveModelColumns
    {
        Id,
        Name,
        Path,
    }
    class GroupMoveDialog : SaveLayoutDialog
    {
        private readonly Int32 parentIndex;

        public ComboBoxEntry cmbGroup;
        public Label lblSourceGroup;

        public GroupMoveDialog(String groupType, Window parent, TreeModel groups, Int32 parentIndex)
            : base("Move " + groupType, parent, new object[] { Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel })
        {
            this.parentIndex = parentIndex;
            base.DefaultResponse = ResponseType.Cancel;

            HBox hbox = new HBox(false, 8);
            hbox.BorderWidth = 8;

            base.VBox.PackStart(hbox, false, false, 5);

            Gtk.Image img = new Gtk.Image(ImageStock.GroupMove.Name, Gtk.IconSize.Dialog);
            hbox.PackStart(img, false, false, 5);
            
            Table table = new Table(5, 4, false);
            table.RowSpacing = 10;
            table.ColumnSpacing = 10;
            hbox.PackStart(table, true, true, 0);

            Label lbl;

            lbl = new Label("Source " + groupType + ":");
            lbl.SetAlignment(0F, 1F);
            table.Attach(lbl, 0, 1, 0, 1);
            this.lblSourceGroup = new Label();
            lblSourceGroup.SetAlignment(0F, 1F);
            table.Attach(lblSourceGroup, 1, 4, 0, 1);

            lbl = new Label("Target Collection:");
            lbl.SetAlignment(0F, 1F);
            table.Attach(lbl, 0, 1, 1, 2);
            this.cmbGroup = new ComboBoxEntry(groups, (Int32)GroupMoveModelColumns.Name);
            // The entry cannot be edited, so only list rows can be chosen. Pressing Enter in it
            // triggers the default response, which is Cancel.
            this.cmbGroup.Entry.IsEditable = false;
            this.cmbGroup.Entry.ActivatesDefault = true;
            table.Attach(cmbGroup, 1, 4, 1, 2);

            var lbl2 = new WrapLabel("Note: All licences allocated to this " + groupType + " will be moved to the target Collection.");
            lbl2.SetAlignment(0F, 1F);
            table.Attach(lbl2, 0U, 4U, 2U, 3U);

            // The preselection happens before the Changed handler is attached, so OK's sensitivity
            // comes from the explicit call that follows.
            this.cmbGroup.Active = parentIndex;
            this.SetOkButtonSensitive();
            // Handle Events
            this.cmbGroup.Changed += new EventHandler(ComboChanged);
            this.cmbGroup.SetSizeRequest(200, 20);
        }

        private void ComboChanged(Object sender, EventArgs e)
        {
            this.SetOkButtonSensitive();
        }

        private void SetOkButtonSensitive()
        {
            // For example, with parentIndex 2, row 2 or no selection (-1) disables OK, while row 0
            // enables it.
            this.SetResponseSensitive(ResponseType.Ok, (cmbGroup.Active > -1 && !(cmbGroup.Active == this.parentIndex)));
        }
    }
}
