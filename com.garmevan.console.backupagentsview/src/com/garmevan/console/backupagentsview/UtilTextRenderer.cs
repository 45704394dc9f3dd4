/*
 * Gtk cell data functions that format model values as text: a size gets a "KB" suffix and a ticks
 * value becomes a date, with "--" for the -1 or 0 placeholder.
 */
using System;
using Gtk;
using CellRendererText = Gtk.CellRendererText;
using CellRenderer = Gtk.CellRenderer;
using NodeStore = Gtk.NodeStore;

namespace com.garmevan.console.backupagentsview {
	class UtilTextRenderer : CellRendererText {
		NodeStore Store {get;set;}
		public UtilTextRenderer (NodeStore store) {
			Store = store;
		}

		public void FileSizeDataFunc (Gtk.TreeViewColumn tree_column, CellRenderer cell, Gtk.TreeModel tree_model, Gtk.TreeIter iter) {
			// Reads the model column at this view column's SortColumnId, so that id must be set
			// and must index an int column, or the cast throws.
			int n = (int)tree_model.GetValue (iter, tree_column.SortColumnId);
			if (n == -1) {
				(cell as CellRendererText).Text = "--";
			} else {
				(cell as CellRendererText).Text = n.ToString () + "KB";
			}
		}

		public void DateDataFunc (Gtk.TreeViewColumn tree_column, CellRenderer cell, Gtk.TreeModel tree_model, Gtk.TreeIter iter) {
			// The long is taken as DateTime ticks.
			long n = (long)tree_model.GetValue (iter, tree_column.SortColumnId);
			(cell as CellRendererText).Text = n == 0 ? "--" : new System.DateTime (n).ToString ();
		}
	}
}
