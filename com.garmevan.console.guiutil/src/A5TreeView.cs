/*
 * A Gtk tree view with type-ahead search turned off. It saves and restores the order and
 * visibility of its columns through a TreeSettings list, and it keeps the current selection when
 * the user right-clicks a row that is already selected. A column is matched to a setting when the
 * column's SortColumnId equals the integer value of the enum member named in that setting.
 */
using System;
using System.Collections.Generic;
using Gtk;
using Gdk;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
    public class A5TreeView: TreeView
    {
        public A5TreeView():base()
        {
            EnableSearch = false;
        }
        public A5TreeView(TreeModel model):base(model)
        {
            EnableSearch = false;
        }

        /// <summary>
        /// Columns are placed in the order the settings list gives. Each matched column is moved
        /// just after the previous matched one; on the first match lastCol is null, which moves
        /// that column to the front. Settings whose id has no column are skipped.
        /// </summary>
        public void LoadColumnSettings(TreeSettings settings, Type enumType)
        {
            TreeViewColumn[] items = Columns;
            SortedList<int, TreeViewColumn> dict =
                new SortedList<int, TreeViewColumn>(items.Length);
            foreach (TreeViewColumn col in items)
            {
                // Add throws if two columns share a SortColumnId, so every column needs its own
                // id.
                dict.Add(col.SortColumnId, col);
            }
            TreeViewColumn lastCol = null;
            foreach (com.garmevan.console.common.TreeSetting setting in settings)
            {
                // Enum.Parse throws ArgumentException when ColName is not a member of enumType.
                int id = (int)Enum.Parse(enumType, setting.ColName);
                TreeViewColumn dictCol;
                if (dict.TryGetValue(id, out dictCol))
                {
                    MoveColumnAfter(dictCol, lastCol);
                    dictCol.Visible = setting.Visible;
                    lastCol = dictCol;
                }
            }
        }

        public void StoreColumnSettings(TreeSettings settings, Type enumType)
        {
            settings.Clear();
            // Columns gives the current display order, so the saved list records any reordering
            // the user has done.
            foreach (TreeViewColumn col in Columns)
            {
                settings.Add(new com.garmevan.console.common.TreeSetting(
                    Enum.GetName(enumType,
                        col.SortColumnId), col.Visible));
            }
        }

        public void RestoreDefaultColumnSettings(TreeSettings settings, Type enumType)
        {
            settings.Clear();
            // The cast to int[] only works for an int-based enum. The default order is the order
            // Enum.GetValues returns, with every column visible.
            int[] enumArr = (int[])Enum.GetValues(enumType);
            foreach (int i in enumArr)
            {
                settings.Add(new com.garmevan.console.common.TreeSetting(
                    Enum.GetName(enumType, i), true));
            }
        }

        protected override bool OnButtonPressEvent(EventButton evnt)
        {
            TreePath path;
            // A right-click on a row that is already selected consumes the event, so a multi-row
            // selection survives for a context menu. Every other press gets the default handling.
            if (evnt.Button == 3 && // right click
                GetPathAtPos((int)evnt.X, (int)evnt.Y, out path)
                && Selection.PathIsSelected(path))
            {
                // don't deselect anything if the right-clicked item is already selected
                return true;
            }
            else
                return base.OnButtonPressEvent(evnt);
        }
    }
}
