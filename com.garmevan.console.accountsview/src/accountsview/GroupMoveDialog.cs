namespace com.garmevan.console.accountsview
{
    using System;
    using System.Linq;
    using Gtk;
    using guiutil;
    using common;

    internal class GroupMoveDialog : SaveLayoutDialog
    {
        public ComboBoxEntry cmbGroup;
        public Label lblSourceGroup;

        public GroupMoveDialog(string groupType, Window parent, string[] groupList, string selectGroup)
            : base("Move " + groupType, parent, Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel)
        {
            DefaultResponse = ResponseType.Cancel;

            var hbox = new HBox(false, 8) { BorderWidth = 8 };
            VBox.PackStart(hbox, false, false, 5);

            var image = new Image(ImageStock.GroupMove.Name, IconSize.Dialog);
            hbox.PackStart(image, false, false, 5);

            var table = new Table(5, 2, false) { RowSpacing = 10, ColumnSpacing = 10 };
            hbox.PackStart(table, true, true, 0);

            var label = new Label("Source " + groupType + ":") { Xalign = 0, Yalign = 1 };
            table.Attach(label, 0, 1, 0, 1);

            lblSourceGroup = new Label() { Xalign = 0, Yalign = 1 };
            table.Attach(lblSourceGroup, 1, 2, 0, 1);

            label = new Label("Target Collection:") { Xalign = 0, Yalign = 1 };
            table.Attach(label, 0, 1, 1, 2);

            cmbGroup = new ComboBoxEntry(groupList);

            // Read-only, so the only values that can be chosen are list items.
            cmbGroup.Entry.IsEditable = false;

            // Assign dialog default button here, since the combobox will appear
            // at the top of tab index. Apologise to Gnome: The Gtk way is awkward,
            // but don't rush to change it, as you will see the problem on 
            // default focus. Not even alwaysShowOK is working for us.
            cmbGroup.Entry.ActivatesDefault = true;

            table.Attach(cmbGroup, 1, 2, 1, 2);
            SetInitialValue(groupList, selectGroup);
            // Attached after the preselection, so setting the initial value does not raise
            // ComboChanged.
            cmbGroup.Changed += new EventHandler(ComboChanged);
            // Just in case the group name is too long...
            cmbGroup.SetSizeRequest(200, 20);

            var noLicenceMigrateLabel = new WrapLabel("Note: All licences allocated to this " + groupType + " will be moved to the target Collection.") { Xalign = 0, Yalign = 1 };
            table.Attach(noLicenceMigrateLabel, 0, 2, 2, 3);
        }

        private void SetInitialValue(string[] groupList, string selectGroup)
        {
            // An empty list leaves nothing active, and ComboChanged never runs.
            if(groupList.Length == 0) {
                return;
            }

            // Picks the last entry after the first whose name sorts before selectGroup, ignoring
            // case. The first entry is never considered here. For list {A, B, D} and selectGroup
            // C, the candidates are B and D; only B sorts before C, so B is chosen. A null result
            // falls through to the first entry below.
            string firstGroup = groupList.Skip(1).LastOrDefault(group => string.Compare(group, selectGroup, StringComparison.OrdinalIgnoreCase) < 0);
            TreeIter iter;

            if(firstGroup != null) {
                if(cmbGroup.Model.GetIterFirst(out iter)) {
                    do {
                        var value = cmbGroup.Model.GetValue(iter, 0);
                        // Matches by exact text, so the first entry with that string becomes
                        // active.
                        if(firstGroup == value.ToString()) {
                            cmbGroup.SetActiveIter(iter);
                            return;
                        }
                    } while(cmbGroup.Model.IterNext(ref iter));
                }
            }

            // If the group doesn't match in the optimal match case, select the first one
            if(cmbGroup.Model.GetIterFirst(out iter)) {
                cmbGroup.SetActiveIter(iter);
            }            
        }

        private void ComboChanged(object sender, EventArgs e)
        {
            // Active is -1 while no list item is chosen. OK is enabled only after a real target
            // has been picked.
            SetResponseSensitive(ResponseType.Ok, cmbGroup.Active > -1);
        }
    }
}
