/*
 * Shows a modal warning dialog with a message on top, a framed three-column table of differences
 * and a message below. It returns the ResponseType from whichever of the confirm or decline
 * buttons the user picks.
 */
using Gtk;
using System;
using System.Collections.Generic;

namespace accountsview
{
    public class UiUtilities
    {
        public static ResponseType ShowGroupDifferences(
            Dictionary<string, string> differences,
            Window parent,
            string topMessage,
            string bottomMessage,
            string columnOneHeading,
            string columnTwoHeading,
            string columnThreeHeading,
            string confirmButton,
            string declineButton)
        {
            var diffVbox = new VBox();
            var diffFrame = new Frame();
            var diffInnerBox = new VBox();

            diffVbox.PackStart(new com.garmevan.console.guiutil.WrapLabel(topMessage));

            // Row 0 holds the headings and row 1 a separator, then each difference gets its own
            // row from row 2 onward, which is why the count is Count + 2. There are four
            // homogeneous columns so that the first heading and each key can span two of them.
            var table = new Table(
                (uint)(differences.Count + 2),
                4,
                true)
            {
                BorderWidth = 3,
                RowSpacing = 3,
                ColumnSpacing = 10
            };

            table.Attach(new com.garmevan.console.guiutil.WrapLabel("<b>" + columnOneHeading + "</b>"), 0, 2, 0, 1);
            table.Attach(new com.garmevan.console.guiutil.WrapLabel("<b>" + columnTwoHeading + "</b>"), 2, 3, 0, 1);
            table.Attach(new com.garmevan.console.guiutil.WrapLabel("<b>" + columnThreeHeading + "</b>"), 3, 4, 0, 1);

            table.Attach(new HSeparator(), 0, 4, 1, 2);

            var row = 2U;
            foreach (var difference in differences)
            {
                // Each value must contain at least one ';'. For example, "10;20" shows "10" in
                // column two and "20" in column three. Any text after a second ';' is not
                // displayed, and a value with no ';' makes parts[1] throw.
                var parts = difference.Value.Split(';');
                table.Attach(new com.garmevan.console.guiutil.WrapLabel(difference.Key), 0, 2, row, row + 1);
                table.Attach(new com.garmevan.console.guiutil.WrapLabel(parts[0]), 2, 3, row, row + 1);
                table.Attach(new com.garmevan.console.guiutil.WrapLabel(parts[1]), 3, 4, row, row + 1);
                row++;
            }
            diffInnerBox.Add(table);
            diffFrame.Add(diffInnerBox);
            diffVbox.Add(diffFrame);
            diffVbox.Add(new com.garmevan.console.guiutil.WrapLabel(bottomMessage));

            // The confirm button is passed before the decline button, and the dialog is shown with
            // the Warning message type.
            return com.garmevan.console.guiutil.DialogUtils.ShowDialog(
                parent,
                "Warning",
                MessageType.Warning,
                new [] { confirmButton, declineButton},
                diffVbox,
                550,
                false);
        }
    }
}
