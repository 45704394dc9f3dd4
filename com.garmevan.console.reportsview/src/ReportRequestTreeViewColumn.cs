/*
 * A tree view column that remembers which ReportRequestColumn it shows, so saved column settings
 * can be keyed by that enum's name.
 */
using Gtk;
using ReportServerInterop;

namespace com.garmevan.console.reportsview
{
    public class ReportRequestTreeViewColumn : TreeViewColumn
    {
        private readonly ReportRequestColumn columnId;

        public ReportRequestTreeViewColumn(ReportRequestColumn columnId, string title, CellRenderer cell) : base(title, cell)
        {
            this.columnId = columnId;
        }

        public ReportRequestColumn ColumnId => columnId;
    }
}
