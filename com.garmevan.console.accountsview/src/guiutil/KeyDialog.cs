/*
 * Displays account names and keys in a sortable two-column list and can export it to a CSV file.
 * The Export button calls the instance exportTreeViewToCSV, which asks for a target path, creates
 * the file and hands the writer to the static overload. That overload walks the model row by row.
 * Afterwards the instance method offers to open the folder that holds the file.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
    public class KeyDialog : SaveLayoutDialog
    {
        private readonly Gtk.TreeView tree;

        public KeyDialog(string title, Gtk.Window parent, Gtk.TreeModel model)
            : base(title, parent, Gtk.Stock.Close, Gtk.ResponseType.Close)
        {
            DefaultResponse = Gtk.ResponseType.Close;
            tree = new A5TreeView(model) { EnableSearch = false };
            // SortColumnId is set to the model column index, and the CSV export relies on it to
            // find each column's data.
            tree.AppendColumn("Account Name", new Gtk.CellRendererText(), "text", 0)
                .SortColumnId = 0;
            tree.AppendColumn("Key", new Gtk.CellRendererText(), "text", 1)
                .SortColumnId = 1;

            var sw = new Gtk.ScrolledWindow { tree };
            VBox.PackStart(sw, true, true, 10);

            var btnExportPrecentView = new Gtk.Button("Export to CSV");
            btnExportPrecentView.Clicked += OnExportBtnClicked;
            ActionArea.PackEnd(btnExportPrecentView);
            // Reordering to index 0 places the export button first in the action area instead of
            // after the buttons already there.
            ActionArea.ReorderChild(btnExportPrecentView, 0);

            if (!AppSettings.IsLayoutStored(this))
                SetDefaultSize(300, 300);
        }


        private void OnExportBtnClicked(object sender, EventArgs e)
        {
            exportTreeViewToCSV(tree, "GroupKeys.csv");
        }

       public void exportTreeViewToCSV(Gtk.TreeView tv, string initialFilename)
        {
            var fileChooser = new Gtk.FileChooserDialog("Choose export location", this, Gtk.FileChooserAction.Save);
            try
            {
                fileChooser.AddButton(Gtk.Stock.Save, Gtk.ResponseType.Ok);
                fileChooser.AddButton(Gtk.Stock.Cancel, Gtk.ResponseType.Cancel);

                var csvFileFilter = new Gtk.FileFilter { Name = @"CSV files (*.csv)" };
                csvFileFilter.AddPattern("*.csv");
                fileChooser.AddFilter(csvFileFilter);

                fileChooser.CurrentName = initialFilename;

                if (fileChooser.Run() == (int)Gtk.ResponseType.Ok)
                {
                    // The writer is disposed before the message box appears, so the file is
                    // flushed and closed by the time the user may open its folder.
                    using (var streamWriter = File.CreateText(fileChooser.Filename)) exportTreeViewToCSV(tv, streamWriter);
                    if (DialogUtils.ShowDialog(this, Gtk.MessageType.Info, Gtk.ButtonsType.YesNo,
                        string.Format("The data has been exported to {0}. Do you want to open the folder now?", fileChooser.Filename))
                        == Gtk.ResponseType.Yes)
                    {
                        // The directory is wrapped in quotes so that a path containing spaces
                        // reaches xdg-open as a single argument.
                        var startInfo = new ProcessStartInfo
                        {
                            // The desktop's file manager opens the folder (explorer is Windows only).
                            FileName = "xdg-open",
                            Arguments = "\"" + System.IO.Path.GetDirectoryName(fileChooser.Filename) + "\"",
                            UseShellExecute = false
                        };

                        Process.Start(startInfo);
                    }
                }
            }
            finally
            {
                fileChooser.Destroy();
            }
        }

        /// <summary>
        /// Writes one header line of the visible, titled column names, then one line per model row
        /// with the values in the same order. An empty model gives a file that holds only the
        /// header.
        /// </summary>
        public static void exportTreeViewToCSV(Gtk.TreeView tv, StreamWriter csvWriter)
        {
            var cols = new ArrayList();
            var colModelIx = new ArrayList();

            foreach (var col in tv.Columns)
            {   // must have a title and be visible
                if (col.Visible && !String.IsNullOrEmpty(col.Title))
                {
                    cols.Add(col.Title);
                    // The column's SortColumnId serves as its model index, so a column that was
                    // never made sortable keeps -1 and is exported as N/A in every row.
                    colModelIx.Add(col.SortColumnId);
                }
            }
            csvWriter.WriteLine(Utils.CSVfromList(cols.ToArray()));
            Gtk.TreeIter iter;

            if (tv.Model.GetIterFirst(out iter))
            {
                do
                {
                    var values = new ArrayList(colModelIx.Count);

                    foreach (int ix in colModelIx)
                    {
                        if (ix == -1)
                            values.Add("N/A");
                        else
                        {
                            // For example, the Key column has SortColumnId 1, so GetValue(iter, 1)
                            // reads that row's key string.
                            var s = tv.Model.GetValue(iter, ix);
                            // values may be null
                            if (s == null)
                                values.Add("N/A");
                            else
                                values.Add(s);
                        }
                    }
                    csvWriter.WriteLine(Utils.CSVfromList(values.ToArray()));
                } while (tv.Model.IterNext(ref iter));
            }
        }

    }
}
