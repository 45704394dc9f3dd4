/*
 * Sort and paint callbacks for Gtk list views: one compares rows on the store's current sort
 * column in natural order, the other shades every second row with the configured grid colour.
 */
using System;
using Gtk;

namespace com.garmevan.console.common {

    /// <summary>
    /// Helpers for sorting and painting tree views.
    /// </summary>
    public static class TreeModelHelpers {
        /// <summary>
        /// Captured once, when the class is first used, from a new default style.
        /// </summary>
        private static readonly Gdk.Color _NormalBackGroundColor = new Style().Base(StateType.Normal);

        /// <summary>
        /// Compares two rows on the current sort column in natural order; empty values sort last.
        /// </summary>
        public static int OnDefaultCompare(TreeModel model, TreeIter a, TreeIter b) {
            // The model must be a ListStore; the cast sits outside the try, so other models throw.
            // With no sort column set the id is negative and column 1 is used.
            int sortColumn;
            SortType sortType;
            ((ListStore) model).GetSortColumnId(out sortColumn, out sortType);
            if (sortColumn < 0) sortColumn = 1;

            try {
                object valueA = model.GetValue(a, sortColumn);
                // A null value goes last in either direction: ascending returns 1 for a null A,
                // descending -1; when both are null the A check decides. Non-null values compare
                // naturally, so "item2" sorts before "item10".
                if (valueA == null)
                    return sortType == SortType.Ascending ? 1 : -1;

                object valueB = model.GetValue(b, sortColumn);
                if (valueB == null)
                    return sortType == SortType.Ascending ? -1 : 1;

                return NaturalStringComparer.Compare(valueA.ToString(), valueB.ToString());
            } catch (Exception ex) {
                // Any failure reading or comparing is printed and the two rows count as equal.
                Console.WriteLine("Error: " + sortColumn.ToString() + ex.Message);
                return 0;
            }
        }

        public static void PaintAlternatingRows(CellRenderer cellRenderer, TreeModel treeModel, TreeIter iter) {
            // Row numbers count from 1, so the 2nd, 4th and later even rows get the grid colour.
            if (getTreeRowNo(treeModel, iter) % 2 == 0) {
                cellRenderer.CellBackground = AppSettings.Instance.gridLinesColor;
            } else {
                cellRenderer.CellBackgroundGdk = _NormalBackGroundColor;
            }
        }

        /// <summary>
        /// Walks from the first row, so cost grows with the row's position; an empty model gives 0,
        /// and an iterator never matched gives the row count.
        /// </summary>
        private static int getTreeRowNo(TreeModel store, TreeIter iter) {
            int rowNo = 0;
            TreeIter current;
            if (store.GetIterFirst(out current)) {
                rowNo++;
                if (!iter.Equals(current)) {
                    while (store.IterNext(ref current)) {
                        rowNo++;
                        if (iter.Equals(current)) {
                            break;
                        }
                    }
                }
            }
            return rowNo;
        }
    }
}
