using System;
using Gtk;

namespace com.garmevan.console.guiutil
{
    /// <summary>
    ///     Double purpose dialog:
    ///     1. Has "Select All" and "Invert Selection" buttons in the lower left corner
    ///     2. Has 'selection mode = multiple' enabled by default in treeview
    /// </summary>
    public class SelectObjectChecklistDialog : SelectObjectDialog
    {
        /// <summary>
        /// Either callback may be null; its button is then shown but does nothing.
        /// </summary>
        public SelectObjectChecklistDialog(string title, Window parent, TreeViewColumn[] columns,
            TreeModel model, EventHandler onSelectAll, EventHandler onInvertSelection)
            : base(title, parent, columns, model, null)
        {
            var actions = new HButtonBox
            {
                BorderWidth = 5,
                Spacing = 5,
                Layout = ButtonBoxStyle.Start
            };

            var btnSelectAllButton = new Button("Select _All");

            if (onSelectAll != null)
            {
                btnSelectAllButton.Clicked += onSelectAll;
            }

            var invertSelectionButton = new Button("_Invert Selection");

            if (onInvertSelection != null)
            {
                invertSelectionButton.Clicked += onInvertSelection;
            }

            actions.PackStart(btnSelectAllButton);
            actions.PackStart(invertSelectionButton);

            // Packed after the base dialog's header and tree, so the buttons sit below the list.
            VBox.PackStart(actions, false, false, 0);
        }
    }
}
