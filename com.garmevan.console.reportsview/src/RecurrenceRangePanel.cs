/*
 * An empty, non-homogeneous vertical box with zero spacing and no children.
 */
using Gtk;

namespace com.garmevan.console.reportsview
{
    public class RecurrenceRangePanel : VBox
    {
        public RecurrenceRangePanel() : base(false, 0)
        {
        }
    }
}
